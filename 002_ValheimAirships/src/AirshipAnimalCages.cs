/*
 * Builds two animal cages onto an airship model and updates them every frame from the animal
 * transport's state. Create copies a native iron wall piece as a hidden template, tiles scaled
 * copies over four faces and a hinged gate per cage, adds a timber frame and two latch controls
 * per cage, then destroys the template. Update calls Apply each frame, which shows a cage when it
 * is occupied or when the config keeps empty cages shown, enables colliders only while the
 * transport is live, swings the gates and opens the well over the large cage. A shortcut pressed
 * at the helm, and the latch controls, both pass a cage slot to the transport's Request.
 */
using UnityEngine;

namespace ValheimAirships;

// Cage walls are native iron_wall_2x2 pieces scaled to fill each face, framed
// with timber posts and rails. The gate is a hinged leaf that swings open
// while its compartment is empty.
internal static class AirshipAnimalCageLayout
{
    /// <summary>
    /// Slot 0 is the large cage and slot 1 the small one, and every per-slot array here and in
    /// AirshipAnimalCages uses that order. Centers are floor centres, because the walls are raised
    /// by half the height. Sizes are width, height and depth.
    /// </summary>
    internal const int Count = 2;
    internal static readonly Vector3[] Centers = { new(0f, -1.2f, 3.5f), new(-2.7f, 0.14f, -2.3f) };
    internal static readonly Vector3[] Sizes = { new(5.8f, 4.9f, 8f), new(2f, 2f, 3.6f) };
    internal static readonly Vector3 HelmConsoleStanding = new(-0.65f, 0.08f, -3.95f);
    /// <summary>
    /// Places the latch just outside the starboard wall. For slot 0 that is (0, -1.2, 3.5) + (2.97,
    /// 2.25, 0) = (2.97, 1.05, 3.5).
    /// </summary>
    internal static Vector3 Handle(int slot) =>
        Centers[slot] + new Vector3(Sizes[slot].x * .5f + .07f, slot == 0 ? 2.25f : 1.05f, 0f);
    /// <summary>
    /// Bounds of the cage's inner space. For slot 0 the centre is (0, 1.25, 3.5) and the size is
    /// (5.6, 4.72, 7.8).
    /// </summary>
    internal static Bounds Interior(int slot) => new(
        Centers[slot] + Vector3.up * Sizes[slot].y * .5f,
        Sizes[slot] - new Vector3(.2f, .18f, .2f));
    // Console beside the helm, one latch per cage stacked vertically.
    internal static Vector3 HelmConsole(int slot) => new(-1.4f, 1.52f - slot * .42f, -4.64f);
}

internal sealed class AirshipAnimalCages : MonoBehaviour
{
    private readonly Transform[] cages = new Transform[AirshipAnimalCageLayout.Count];
    private readonly Transform[] gates = new Transform[AirshipAnimalCageLayout.Count];
    private readonly BoxCollider[] gateBoxes = new BoxCollider[AirshipAnimalCageLayout.Count];
    /// <summary>
    /// Every collider under each cage, taken once it is built, so Apply can switch all of them
    /// together.
    /// </summary>
    private readonly Collider[][] solids = new Collider[AirshipAnimalCageLayout.Count][];
    /// <summary>
    /// Two controls per cage: index slot*2 is the cage handle and slot*2+1 the helm console latch.
    /// </summary>
    private readonly Collider[] controls = new Collider[AirshipAnimalCageLayout.Count * 2];
    private AirshipAnimalTransport transport;
    private AirshipAnimalWellGeometry well;

    /// <summary>
    /// Counts the cages whose container is active, which Apply sets.
    /// </summary>
    internal int VisibleCount
    {
        get
        {
            var visible = 0;
            for (var i = 0; i < cages.Length; i++) if (IsVisible(i)) visible++;
            return visible;
        }
    }

    internal bool IsVisible(int slot) =>
        slot >= 0 && slot < cages.Length && cages[slot] && cages[slot].gameObject.activeSelf;

    /// <summary>
    /// Unlike IsVisible, this does no range check, so callers must pass 0 or 1.
    /// </summary>
    internal Transform Cage(int slot) => cages[slot];

    internal static AirshipAnimalCages Create(Transform model, Transform root,
        PrototypeVisualResources owner, Material[] palette,
        AirshipAnimalTransport transport, AirshipAnimalWellGeometry well)
    {
        var component = model.gameObject.AddComponent<AirshipAnimalCages>();
        component.transport = transport;
        component.well = well;
        Transform ironTemplate = null;
        try
        {
            // A single template supplies the iron mesh for every panel. The finally block destroys
            // it even when the build throws.
            ironTemplate = AirshipNativeDecor.Copy(model, owner, "iron_wall_2x2", "MA_CageIronTemplate",
                Vector3.zero, Quaternion.identity, 1f);
            if (!ironTemplate)
                throw new System.InvalidOperationException("Native iron_wall_2x2 cage grid unavailable");
            ironTemplate.gameObject.SetActive(false);
            // The template's mesh size sets the scale that makes each panel fill its grid cell.
            var ironBounds = LocalMeshBounds(ironTemplate);
            for (var i = 0; i < AirshipAnimalCageLayout.Count; i++)
            {
                var size = AirshipAnimalCageLayout.Sizes[i];
                var container = new GameObject($"MA_AnimalCage{i}").transform;
                container.SetParent(model, false);
                container.localPosition = AirshipAnimalCageLayout.Centers[i];
                component.cages[i] = container;

                // Half extents on x and z only; walls are raised by half the height instead.
                var half = new Vector3(size.x, 0f, size.z) * .5f;
                PanelWall(container, ironTemplate, ironBounds, "Port", new Vector3(-half.x, size.y * .5f, 0f),
                    Quaternion.Euler(0f, 90f, 0f), size.z, size.y);
                PanelWall(container, ironTemplate, ironBounds, "Starboard", new Vector3(half.x, size.y * .5f, 0f),
                    Quaternion.Euler(0f, 90f, 0f), size.z, size.y);
                PanelWall(container, ironTemplate, ironBounds, "Bow", new Vector3(0f, size.y * .5f, half.z),
                    Quaternion.identity, size.x, size.y);
                PanelWall(container, ironTemplate, ironBounds, "Roof", new Vector3(0f, size.y, 0f),
                    Quaternion.Euler(90f, 0f, 0f), size.x, size.z);

                // The gate pivot sits on the stern-port corner. The leaf is offset by half the
                // width, so at zero angle it spans the stern face, and turning the pivot swings it
                // open like a door.
                var gatePivot = new GameObject($"MA_AnimalCageGate{i}").transform;
                gatePivot.SetParent(container, false);
                gatePivot.localPosition = new Vector3(-half.x, 0f, -half.z);
                component.gates[i] = gatePivot;
                // The gate's box is kept apart so Apply can handle it on its own, separately from
                // the other walls.
                component.gateBoxes[i] = PanelWall(gatePivot, ironTemplate, ironBounds, "Gate", new Vector3(half.x, size.y * .5f, 0f),
                    Quaternion.identity, size.x, size.y);

                // Timber frame: corner posts plus bottom and top rails on every side.
                foreach (var x in new[] { -half.x, half.x })
                    foreach (var z in new[] { -half.z, half.z })
                        Block(container, "OakCorner", new Vector3(x, size.y * .5f, z),
                            new Vector3(.13f, size.y + .12f, .13f), palette[4]);
                // One bottom ring and one top ring of rails, at 0.04 and at the full height.
                foreach (var y in new[] { .04f, size.y })
                {
                    foreach (var z in new[] { -half.z, half.z })
                        Block(container, "OakCrossRail", new Vector3(0f, y, z),
                            new Vector3(size.x + .15f, .13f, .13f), palette[4]);
                    foreach (var x in new[] { -half.x, half.x })
                        Block(container, "OakSideRail", new Vector3(x, y, 0f),
                            new Vector3(.13f, .13f, size.z + .15f), palette[4]);
                }

                // The small cage gets its own timber floor; the large one sits over the well.
                if (i != 0)
                {
                    Block(container, "RaisedTimberFloor", new Vector3(0f, .025f, 0f), new Vector3(size.x, .05f, size.z), palette[4]);
                    // Only the small cage gets a floor collider, sized to match its timber floor.
                    var floor = container.gameObject.AddComponent<BoxCollider>();
                    floor.center = new Vector3(0f, .025f, 0f);
                    floor.size = new Vector3(size.x, .05f, size.z);
                }
                // Taken after every wall and floor collider exists. The cube colliders removed in
                // Block may still be listed, because Destroy is deferred, and Apply skips them
                // through its null check.
                component.solids[i] = container.GetComponentsInChildren<Collider>(true);

                // Controls are parented to the model, not the cage, so they stay active when the
                // cage is hidden.
                component.controls[i * 2] = CreateControl(model, transport, i, $"MA_AnimalCageHandle{i}",
                    AirshipAnimalCageLayout.Handle(i), palette);
                component.controls[i * 2 + 1] = CreateControl(model, transport, i, $"MA_AnimalHelmConsole{i}",
                    AirshipAnimalCageLayout.HelmConsole(i), palette);
                // Every cage starts hidden. The Apply call below sets the real visibility and
                // collider state.
                container.gameObject.SetActive(false);
            }
            component.Apply();
            return component;
        }
        finally
        {
            if (ironTemplate) Destroy(ironTemplate.gameObject);
        }
    }

    // Fills a face with native iron grid panels. A solid face gets a 0.1 m box
    // collider that starts disabled and is switched on at runtime.
    private static BoxCollider PanelWall(Transform parent, Transform ironTemplate, Bounds ironBounds,
        string role, Vector3 center, Quaternion rotation, float width, float height, bool solid = true)
    {
        var wall = new GameObject("MA_Cage_" + role).transform;
        wall.SetParent(parent, false);
        wall.localPosition = center;
        wall.localRotation = rotation;
        // Each face is split into cells of at most 2 m. An 8 by 4.9 face gives 4 columns of 2 m
        // and 3 rows of about 1.63 m.
        var columns = Mathf.CeilToInt(width / 2f);
        var rows = Mathf.CeilToInt(height / 2f);
        var cellWidth = width / columns;
        var cellHeight = height / rows;
        for (var column = 0; column < columns; column++)
            for (var row = 0; row < rows; row++)
            {
                var cell = new GameObject("IronGrid").transform;
                cell.SetParent(wall, false);
                cell.localPosition = new Vector3(-width * .5f + (column + .5f) * cellWidth,
                    -height * .5f + (row + .5f) * cellHeight, 0f);
                var panel = Instantiate(ironTemplate.gameObject, cell, false).transform;
                panel.name = "NativeIronWall";
                // Offsetting by the mesh centre puts the panel's visual centre on the cell origin.
                panel.localPosition = -ironBounds.center;
                panel.localRotation = Quaternion.identity;
                panel.localScale = Vector3.one;
                panel.gameObject.SetActive(true);
                // Scaling the cell, not the panel, stretches one native panel to the cell's size.
                // The offset above scales with it.
                cell.localScale = new Vector3(cellWidth / ironBounds.size.x, cellHeight / ironBounds.size.y, 1f);
            }
        // Returns null when solid is false, so no collider exists for that face.
        if (!solid) return null;
        wall.gameObject.layer = LayerMask.NameToLayer("piece");
        var collider = wall.gameObject.AddComponent<BoxCollider>();
        collider.size = new Vector3(width, height, .1f);
        collider.enabled = false;
        return collider;
    }

    // Bounds of all meshes under root, expressed in root's local space.
    internal static Bounds LocalMeshBounds(Transform root)
    {
        var bounds = new Bounds();
        var first = true;
        foreach (var mesh in root.GetComponentsInChildren<MeshFilter>(true))
        {
            if (!mesh.sharedMesh) continue;
            var source = mesh.sharedMesh.bounds;
            // Maps each mesh's corners from its own space into root's space, so nested transforms
            // and scales are included.
            var transform = root.worldToLocalMatrix * mesh.transform.localToWorldMatrix;
            for (var x = -1; x <= 1; x += 2)
                for (var y = -1; y <= 1; y += 2)
                    for (var z = -1; z <= 1; z += 2)
                    {
                        var point = transform.MultiplyPoint3x4(source.center +
                            Vector3.Scale(source.extents, new Vector3(x, y, z)));
                        if (first) { bounds = new Bounds(point, Vector3.zero); first = false; }
                        else bounds.Encapsulate(point);
                    }
        }
        // Throws when there is no mesh, or when the bounds are under 1 cm on x or y, since later
        // scaling divides by those sizes.
        if (first || bounds.size.x < .01f || bounds.size.y < .01f)
            throw new System.InvalidOperationException("Native cage grid has no mesh");
        return bounds;
    }

    private static void Block(Transform parent, string name, Vector3 position, Vector3 size, Material material)
    {
        var cube = GameObject.CreatePrimitive(PrimitiveType.Cube);
        cube.name = name;
        cube.transform.SetParent(parent, false);
        cube.transform.localPosition = position;
        cube.transform.localScale = size;
        var collider = cube.GetComponent<Collider>();
        // Destroy only takes effect at the end of the frame. Disabling first keeps the cube from
        // colliding in the meantime.
        collider.enabled = false;
        Destroy(collider);
        cube.GetComponent<MeshRenderer>().sharedMaterial = material;
    }

    private static Collider CreateControl(Transform model, AirshipAnimalTransport transport, int slot,
        string name, Vector3 position, Material[] palette)
    {
        var control = new GameObject(name).transform;
        control.SetParent(model, false);
        control.localPosition = position;
        // The controls use the piece_nonsolid layer, so they can be hovered without blocking
        // movement.
        control.gameObject.layer = LayerMask.NameToLayer("piece_nonsolid");
        var collider = control.gameObject.AddComponent<BoxCollider>();
        collider.size = new Vector3(.32f, .28f, .16f);
        // Like every other cage collider, this is enabled only at runtime.
        collider.enabled = false;
        Block(control, "WoodPlate", Vector3.zero, new Vector3(.32f, .28f, .08f), palette[4]);
        Block(control, slot == 0 ? "LargeIronLatch" : "SmallIronLatch",
            new Vector3(0f, 0f, .065f), new Vector3(slot == 0 ? .2f : .12f, .075f, .05f), palette[8]);
        // This handle component is what makes the plate hoverable and usable.
        var hover = control.gameObject.AddComponent<AirshipAnimalCageHandle>();
        hover.Transport = transport;
        hover.Slot = slot;
        return collider;
    }

    private void Update()
    {
        // Visibility, colliders and the gate swing are refreshed before any input check, so they
        // update even when the shortcut is ignored.
        Apply();
        var player = Player.m_localPlayer;
        // The shortcut is ignored while the transport is not live or any menu, text field, console
        // or focused chat is taking input.
        if (!player || !transport || !transport.Live || InventoryGui.IsVisible()
            || AirshipBunker.BlocksInput
            || TextInput.IsVisible() || Menu.IsVisible() || Console.IsVisible()
            || Chat.instance && Chat.instance.HasFocus() || !ShortcutDown() || !AtHelm(player)) return;
        // Holding either Alt key picks the small cage (slot 1); otherwise the large one.
        var slot = UnityEngine.Input.GetKey(KeyCode.LeftAlt) || UnityEngine.Input.GetKey(KeyCode.RightAlt) ? 1 : 0;
        transport.Request(player, slot);
    }

    private bool AtHelm(Player player)
    {
        // The player must be on the physical deck and within 2.5 m of the wheel's attach point.
        var ship = transport.ShipRoot.GetComponent<Ship>();
        if (!ship || !ship.m_shipControlls
            || !AirshipHelmArea.OnPhysicalDeck(ship, player)) return false;
        var wheel = ship.m_shipControlls.m_attachPoint.position;
        if (Vector3.Distance(player.transform.position, wheel) > 2.5f) return false;
        // Standing at the helm counts when the player is steering, or is hovering over the helm
        // hatch or the ship controls.
        if (player.GetDoodadController() == ship.m_shipControlls) return true;
        var hover = GameAccess.Read<GameObject>(player, "m_hovering");
        return hover && (hover.GetComponentInParent<AirshipHelmHatch>()
            || hover.GetComponentInParent<ShipControlls>());
    }

    private void Apply()
    {
        var live = transport && transport.Live;
        for (var i = 0; i < cages.Length; i++)
        {
            if (!cages[i]) continue;
            var occupied = live && !transport.Occupant(i).IsNone();
            // When the HideEmptyCages setting is missing, an empty cage stays hidden. Only an
            // explicit false keeps empty cages shown.
            var visible = occupied || Plugin.HideEmptyCages != null && !Plugin.HideEmptyCages.Value;
            if (cages[i].gameObject.activeSelf != visible) cages[i].gameObject.SetActive(visible);
            var solid = live && visible;
            // Every collider except the gate box follows the solid state here. Null entries,
            // including destroyed cube colliders, are skipped.
            foreach (var collider in solids[i])
                if (collider && collider != gateBoxes[i] && collider.enabled != solid)
                    collider.enabled = solid;
            // The gate stays shut while the cage is occupied and swings open when it is empty.
            var targetAngle = occupied ? 0f : -90f;
            // Turns at 180 degrees per second, so a 90 degree swing takes about half a second.
            var angle = Mathf.MoveTowardsAngle(gates[i].localEulerAngles.y, targetAngle, 180f * Time.deltaTime);
            gates[i].localRotation = Quaternion.Euler(0f, angle, 0f);
            // The gate box becomes solid only once the leaf is at rest and no
            // player overlaps it.
            var gateCollider = live && visible && Mathf.Abs(Mathf.DeltaAngle(angle, targetAngle)) < .05f;
            // The player overlap test runs only when the box is about to switch on, so a player
            // inside is not pushed by a box that appears suddenly.
            if (gateCollider && !gateBoxes[i].enabled)
                foreach (var other in Player.GetAllPlayers())
                {
                    var capsule = other ? other.GetComponent<CapsuleCollider>() : null;
                    if (capsule && PhysicalBounds(gateBoxes[i]).Intersects(CaravanMovingParts.CapsuleBounds(capsule)))
                    {
                        gateCollider = false;
                        break;
                    }
                }
            if (gateBoxes[i].enabled != gateCollider) gateBoxes[i].enabled = gateCollider;
            // Turns on this cage's two controls only while the transport is live.
            for (var slot = i * 2; slot < i * 2 + 2; slot++)
                if (controls[slot] && controls[slot].enabled != live) controls[slot].enabled = live;
        }
        // The well follows only the large cage's occupant.
        if (well) well.SetOpen(live && !transport.Occupant(0).IsNone());
    }

    /// <summary>
    /// World-space axis-aligned bounds of the box's eight scaled and rotated corners, used for the
    /// overlap test against player capsules.
    /// </summary>
    private static Bounds PhysicalBounds(BoxCollider box)
    {
        var matrix = box.transform.localToWorldMatrix;
        var bounds = new Bounds(matrix.MultiplyPoint3x4(box.center), Vector3.zero);
        for (var x = -1; x <= 1; x += 2)
            for (var y = -1; y <= 1; y += 2)
                for (var z = -1; z <= 1; z += 2)
                    bounds.Encapsulate(matrix.MultiplyPoint3x4(box.center +
                        Vector3.Scale(box.size * .5f, new Vector3(x, y, z))));
        return bounds;
    }

    /// <summary>
    /// False when the key setting is missing or has no main key. Otherwise the main key must go
    /// down this frame while every modifier is held, so each press sends one request.
    /// </summary>
    private static bool ShortcutDown()
    {
        if (Plugin.AnimalTransportKey == null) return false;
        var shortcut = Plugin.AnimalTransportKey.Value;
        if (shortcut.MainKey == KeyCode.None || !UnityEngine.Input.GetKeyDown(shortcut.MainKey)) return false;
        foreach (var mod in shortcut.Modifiers) if (!UnityEngine.Input.GetKey(mod)) return false;
        return true;
    }

    /// <summary>
    /// Returns an empty hint when the key setting is missing. Otherwise it shows the configured key
    /// in yellow before the cage labels.
    /// </summary>
    internal static string HelmHint => Plugin.AnimalTransportKey == null ? ""
        : $"\n[<color=yellow>{Plugin.AnimalTransportKey.Value}</color>] Большая клетка · Alt — малая";
}

internal sealed class AirshipAnimalCageHandle : MonoBehaviour, Hoverable, Interactable
{
    internal AirshipAnimalTransport Transport;
    internal int Slot;

    public string GetHoverName() => Slot == 0 ? "Большая клетка" : "Малая клетка";
    /// <summary>
    /// Hover text comes from the transport for this slot. Without a transport it falls back to the
    /// cage name.
    /// </summary>
    public string GetHoverText() => !Transport ? GetHoverName() : Transport.Hover(Slot);
    public float GetHoverOffset() => 0f;
    /// <summary>
    /// Holding the use key does nothing; only a single press passes the user and slot to the
    /// transport.
    /// </summary>
    public bool Interact(Humanoid user, bool hold, bool alt) =>
        !hold && Transport && Transport.Request(user as Player, Slot);
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
