/*
 * Turns a borrowed boat prefab into an airship. PreparePrefab measures the hull, switches off the
 * native chairs, the inherited visuals and the solid colliders, and resizes the boarding
 * colliders. It then places the helm, fuel and cargo hatches, the ladder and the passenger points
 * in prefab-local space: large ships use CaravanLayout offsets and small ships use fixed numbers.
 * Small interactable components pass Use on to the bunker, a container or a helm area, and
 * AirshipHelmArea keeps a static registry that the hover patch searches. Harmony patches gate
 * every fuel-chest inventory change through AirshipFuelChest, and AirshipGui scales IMGUI until it
 * is disposed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimAirships;

internal static class AirshipGeometry
{
    internal static void PreparePrefab(GameObject prefab, AirshipDefinition definition)
    {
        // Assumes the prefab has a Ship. The hull bounds are measured against its float collider,
        // and every deck height below is derived from them.
        var ship = prefab.GetComponent<Ship>();
        var bounds = PrototypeVisuals.HullBounds(prefab.transform, ship.m_floatCollider);
        var material = PrototypeVisuals.FindHullMaterial(prefab.transform);
        // Fallback bow pose, used when no native chair has an animation other than "attach_chair".
        var bowAnimation = "attach_mast";

        foreach (var chair in prefab.GetComponentsInChildren<Chair>(true))
        {
            // When several chairs have non-chair animations, the one visited last wins.
            if (chair.m_attachAnimation != "attach_chair") bowAnimation = chair.m_attachAnimation;
            Plugin.Log.LogInfo($"Native passenger pose: {chair.name} / {chair.m_attachAnimation}");
            // Native chairs are disabled, and AddPassengers adds AirshipPassengerPoint seats in
            // their place.
            chair.enabled = false;
        }
        prefab.AddComponent<AirshipBunker>();
        prefab.AddComponent<AirshipCamera>();
        // The borrowed mesh is 2.4 x 7.55m with its deck at the ship origin. Keep that clean
        // boat proportion explicitly instead of inheriting whatever the source mesh measures.
        var deck = bounds.max.y - 2f;
        var width = definition.Large ? 8.75f : 2.4f;
        var length = definition.Large ? 28.7f : 7.55f;
        // Worked values: small ship 2.4/3.4 ≈ 0.71 and 7.55/11 ≈ 0.69; large ship 8.75/3.4 ≈ 2.57
        // and 28.7/11 ≈ 2.61.
        var scaleX = width / 3.4f;
        var scaleZ = length / 11f;
        // Hull centre in X and Z at deck height. It anchors every CaravanLayout offset and the
        // caravan collision.
        var origin = new Vector3(bounds.center.x, deck, bounds.center.z);
        // Both models carry legacy sail and anchor-proximity components. Their visual
        // renderers must be disabled and not merely hidden by LOD groups.
        HideInheritedVisuals(prefab);

        // Every collider except the float collider is visited: solid ones are switched off and
        // triggers stay on. Box triggers are centred 1.4 m above deck and made slightly larger
        // than the hull, for example 2.8 × 4 × 8.05 on the small ship. The point is mapped from
        // prefab space into the box's own transform because the box may sit on a child.
        foreach (var collider in prefab.GetComponentsInChildren<Collider>(true))
        {
            if (collider == ship.m_floatCollider) continue;
            if (!collider.isTrigger) collider.enabled = false;
            if (collider is BoxCollider box && box.isTrigger)
            {
                box.center = box.transform.InverseTransformPoint(prefab.transform.TransformPoint(new Vector3(definition.Large ? bounds.center.x : 0f, deck + 1.4f, bounds.center.z)));
                box.size = new Vector3(width + 0.4f, 4f, length + 0.5f);
            }
        }
        // The float collider becomes 2.4 × 1.2 × 7.55 (small) or 8.75 × 4.83 × 28.7 (large). It is
        // centred half its height below deck, so its top face is flush with the deck.
        var boardingHeight = definition.Large ? 4.83f : 1.2f;
        ship.m_floatCollider.size = new Vector3(width, boardingHeight, length);
        var boardingCenter = new Vector3(bounds.center.x, deck - boardingHeight * 0.5f, bounds.center.z);
        ship.m_floatCollider.center = ship.m_floatCollider.transform.InverseTransformPoint(prefab.transform.TransformPoint(boardingCenter));

        // Caravan collision is built around the deck origin; the small ship's collision is built 2
        // m above deck.
        if (definition.Large) AirshipCollision.Create(prefab.transform, origin, "caravan");
        else AirshipCollision.Create(prefab.transform, new Vector3(bounds.center.x, deck + 2f, bounds.center.z), "strannik");

        var controls = ship.m_shipControlls;
        // Caravan layout in dense nautical terms. Local X is port/starboard,
        // Z is bow/stern, and all Y values are above the replicated deck.
        var wheelPosition = definition.Large ? origin + CaravanLayout.Wheel : new Vector3(0.16f, deck + 0.97f, bounds.center.z - 1.68f);
        var helmPosition = definition.Large ? origin + CaravanLayout.HelmStanding : new Vector3(0.16f, deck + 0.1f, bounds.center.z - 2.35f);
        controls.transform.position = prefab.transform.TransformPoint(wheelPosition);
        controls.m_attachPoint.position = prefab.transform.TransformPoint(helmPosition);
        // The attach rotation matches the prefab, so the helmsman faces the ship's bow.
        controls.m_attachPoint.rotation = prefab.transform.rotation;
        controls.m_maxUseRange = 3f;
        controls.m_hoverText = "Управление дирижаблем";
        // The cube's initial placement is replaced at once: it sits at the wheel with a fixed thin
        // scale and becomes the visible Use target for the helm.
        var pedestal = Solid(prefab.transform, new Vector3(0.8f * scaleX, deck + 0.65f, bounds.center.z - 3.5f * scaleZ), new Vector3(0.85f * scaleX, 0.85f, 0.2f * scaleZ), material, "MA_HelmPedestal");
        pedestal.transform.localPosition = wheelPosition;
        pedestal.transform.localScale = new Vector3(0.22f, 0.95f, 0.18f);
        var hatch = pedestal.AddComponent<AirshipHelmHatch>();
        // Hatch and area reference each other and the controls. The hover patch swaps the hover
        // target to this hatch, and its Interact forwards to Area.Request.
        hatch.Helm = controls;
        var useArea = new GameObject("MA_HelmUseArea");
        useArea.transform.SetParent(prefab.transform, false);
        // The helm area sits 0.6 m above the helm attach point. The attach point is read back in
        // world space and converted to prefab-local space.
        useArea.transform.localPosition = prefab.transform.InverseTransformPoint(controls.m_attachPoint.position) + Vector3.up * 0.6f;
        var area = useArea.AddComponent<AirshipHelmArea>();
        area.Helm = controls;
        area.Hatch = hatch;
        hatch.Area = area;
        // The steering GUI anchor follows the wheel. The fuel hatch cube gets its final placement
        // in one of the branches below.
        ship.m_controlGuiPos.position = controls.transform.position;        var fuelHatch = Solid(prefab.transform, new Vector3(-0.85f * scaleX, deck + 0.065f, bounds.center.z - 2.8f * scaleZ), new Vector3(0.8f * scaleX, 0.13f, 0.85f * scaleZ), material, "MA_FuelHatch");
        fuelHatch.AddComponent<AirshipFuelHatch>();
        // On the caravan, an existing crate named MA_COL_CargoCrate1 also opens the bunker, if
        // that crate is present.
        if (definition.Large)
        {
            fuelHatch.transform.localPosition = origin + CaravanLayout.FuelHatch;
            fuelHatch.transform.localScale = CaravanLayout.FuelHatchSize;
            var fuelLid = prefab.transform.Find("MA_COL_CargoCrate1");
            if (fuelLid) fuelLid.gameObject.AddComponent<AirshipFuelHatch>();
        }
        else
        {
            fuelHatch.transform.localPosition = new Vector3(-0.355f, deck - 0.01f, bounds.center.z - 1.755f);
            fuelHatch.transform.localScale = new Vector3(0.784f, 0.1f, 0.68f);
        }

        // The large ship gets a cube hatch plus the optional crate MA_COL_CargoCrate0. The small
        // ship builds its hatch from the chest mesh, which already tags the chest body.
        GameObject cargoHatch;
        if (definition.Large)
        {
            cargoHatch = Solid(prefab.transform, origin + CaravanLayout.CargoHatch, CaravanLayout.CargoHatchSize, material, "MA_CargoHatch");
            var cargoLid = prefab.transform.Find("MA_COL_CargoCrate0");
            if (cargoLid) cargoLid.gameObject.AddComponent<AirshipCargoHatch>();
        }
        else
        {
            cargoHatch = AddSkitaletsCargoHatch(prefab.transform);
        }
        cargoHatch.AddComponent<AirshipCargoHatch>();

        // Assumes at least one Container exists. The first one found is moved onto the cargo hatch
        // unless it lives on the root itself.
        var cargo = prefab.GetComponentInChildren<Container>(true);
        if (cargo.transform != prefab.transform) cargo.transform.position = cargoHatch.transform.position;
        // The caravan ladder gets an explicit use box of 0.3 × 1.5 × 0.8 and a shifted bottom
        // point; the small ship uses AddLadder's default box.
        if (definition.Large)
        {
            AddLadder(prefab.transform,
                origin + CaravanLayout.LadderBottom + new Vector3(0f, 0.6f, -0.47f),
                origin + CaravanLayout.LadderTop,
                new Vector3(0.3f, 1.5f, 0.8f));
        }
        else
        {
            AddLadder(prefab.transform, new Vector3(-1.64f, deck - 0.6f, bounds.center.z - 0.3f), new Vector3(-0.83f, deck + 0.1f, bounds.center.z - 0.35f));
        }

        AddPassengers(prefab.transform, deck, bounds.center.x, bounds.center.z, definition.Large, bowAnimation);
        // The bow use surface is configured only after the caravan's passenger points exist.
        if (definition.Large) AirshipCollision.ConfigureBowUseSurface(prefab.transform);
    }

    /// <summary>
    /// Throws, and so aborts prefab preparation, when the chest body or its mesh is absent. Mesh
    /// bounds are in the chest's local space, so the top centre is mapped through world space into
    /// root space.
    /// </summary>
    private static GameObject AddSkitaletsCargoHatch(Transform root)
    {
        var body = root.Find("MA_COL_CargoChest_Body");
        var chest = body ? body.GetComponent<MeshCollider>() : null;
        if (!chest || !chest.sharedMesh) throw new InvalidOperationException("Skitalets cargo chest collision model is unavailable");

        var bounds = chest.sharedMesh.bounds;
        chest.gameObject.AddComponent<AirshipCargoHatch>();

        var hatch = new GameObject("MA_CargoHatch");
        hatch.transform.SetParent(root, false);
        var topCenter = new Vector3(bounds.center.x, bounds.max.y, bounds.center.z);
        hatch.transform.localPosition = root.InverseTransformPoint(chest.transform.TransformPoint(topCenter));
        // The piece_nonsolid layer with a 0.24 m box, centred 0.07 m above the chest top, gives a
        // flat use surface 0.2 m wider than the chest in X and Z.
        hatch.layer = LayerMask.NameToLayer("piece_nonsolid");
        var collider = hatch.AddComponent<BoxCollider>();
        collider.center = Vector3.up * 0.07f;
        collider.size = new Vector3(bounds.size.x + 0.2f, 0.24f, bounds.size.z + 0.2f);
        return hatch;
    }

    /// <summary>
    /// Disables LOD groups, line connectors and renderers outside any MA_-named subtree. Setting
    /// forceRenderingOff as well keeps a renderer dark independently of its enabled flag.
    /// </summary>
    internal static void HideInheritedVisuals(GameObject prefab)
    {
        foreach (var group in prefab.GetComponentsInChildren<LODGroup>(true))
        {
            if (IsInheritedVisual(group.transform, prefab.transform)) group.enabled = false;
        }
        foreach (var line in prefab.GetComponentsInChildren<LineConnect>(true))
        {
            if (IsInheritedVisual(line.transform, prefab.transform)) line.enabled = false;
        }
        // Tracing runs only when the process was started with -airships-smoke-test. It logs each
        // hidden renderer's path relative to the prefab.
        var trace = Array.IndexOf(Environment.GetCommandLineArgs(), "-airships-smoke-test") >= 0;
        foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true))
        {
            if (IsInheritedVisual(renderer.transform, prefab.transform))
            {
                renderer.enabled = false;
                renderer.forceRenderingOff = true;
                if (trace)
                {
                    var path = renderer.name;
                    for (var parent = renderer.transform.parent;
                         parent && parent != prefab.transform; parent = parent.parent) path = parent.name + "/" + path;
                    Plugin.Log.LogInfo($"LEGACY SAIL HIDDEN: {prefab.name}; path={path}; type={renderer.GetType().Name}; enabled={renderer.enabled}; forceRenderingOff={renderer.forceRenderingOff}");
                }
            }
        }
    }

    /// <summary>
    /// Walks from the node up to, but excluding, the root; any MA_-named node on the way marks it
    /// as added. For example, a renderer under MA_HelmPedestal returns false and stays visible. The
    /// root's own name is never checked.
    /// </summary>
    private static bool IsInheritedVisual(Transform node, Transform root)
    {
        for (var current = node; current && current != root; current = current.parent)
        {
            if (current.name.StartsWith("MA_", StringComparison.Ordinal)) return false;
        }
        return true;
    }

    /// <summary>
    /// Passenger indices are fixed: the benches are 0 and 1 and the bow hold is 2.
    /// </summary>
    private static void AddPassengers(Transform root, float deck, float cx, float cz, bool large, string bowAnimation)
    {
        if (!large)
        {
            for (var benchIndex = 0; benchIndex < 2; benchIndex++)
            {
                // Small-ship benches sit 0.75 m to one side and 0.45 m above deck, at cz − 1.0 and
                // cz − 0.4. They are yawed −90° so riders face sideways.
                AddPassenger(root, new Vector3(0.75f, deck + 0.45f, cz - 0.7f + (benchIndex == 0 ? -0.3f : 0.3f)), benchIndex,
                    false, "attach_chair", -90f);
            }
            // The small bow hold uses X 0 rather than the hull centre X.
            AddPassenger(root, new Vector3(0f, deck + 0.05f, cz + 3.15f), 2, true, bowAnimation);
            return;
        }

        var origin = new Vector3(cx, deck, cz);
        for (var benchIndex = 0; benchIndex < 2; benchIndex++)
        {
            var seat = benchIndex == 0 ? CaravanLayout.PassengerSeat : CaravanLayout.PassengerSeat2;
            var passenger = AddPassenger(root, origin + seat, benchIndex, false, "attach_chair", -90f);
            // Caravan seats replace AddPassenger's computed drop with a fixed attach point 0.45 m
            // below the seat.
            passenger.transform.Find($"{passenger.name}_Attach").localPosition = Vector3.down * 0.45f;
        }
        var bowProxy = AddPassenger(root, origin + CaravanLayout.BowStanding, 2, true, bowAnimation);
        var bowCollider = bowProxy.GetComponent<BoxCollider>();
        // The bow box is moved so it covers the grip point, measured relative to the standing
        // spot, as a thin 0.48 × 0.18 × 0.1 bar.
        bowCollider.center = CaravanLayout.BowGrip - CaravanLayout.BowStanding;
        bowCollider.size = new Vector3(0.48f, 0.18f, 0.1f);
    }

    /// <summary>
    /// Creates one seat or bow hold: a piece-layer object with a child attach point, a use box and
    /// an AirshipPassengerPoint describing the pose.
    /// </summary>
    private static GameObject AddPassenger(Transform root, Vector3 position, int index, bool bow,
        string animation, float yaw = 0f)
    {
        var passenger = new GameObject(bow ? "MA_BowHold" : "MA_BenchSeat" + index);
        passenger.transform.SetParent(root, false);
        passenger.transform.localPosition = position;
        passenger.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
        passenger.layer = LayerMask.NameToLayer("piece");
        var attach = new GameObject(passenger.name + "_Attach").transform;
        attach.SetParent(passenger.transform, false);
        // Bench attach points drop to 0.02 m above the hull top that deckHeight measures at this
        // moment. Attach world Y = position.y − (position.y − top − 0.02) = top + 0.02.
        if (!bow) attach.localPosition = Vector3.down * (position.y - deckHeight(root) - 0.02f);
        var collider = passenger.AddComponent<BoxCollider>();
        // Bow holds get an upright panel 0.45 m forward; benches get a thin slab just under the
        // seat origin.
        collider.center = bow ? new Vector3(0f, 0.4f, 0.45f) : new Vector3(0f, -0.035f, 0f);
        collider.size = bow ? new Vector3(0.6f, 0.65f, 0.14f) : new Vector3(0.72f, 0.07f, 0.38f);
        var point = passenger.AddComponent<AirshipPassengerPoint>();
        point.Point = attach;
        point.Index = index;
        point.Bow = bow;
        point.Animation = animation;
        return passenger;
    }

    /// <summary>
    /// Re-measures the hull bounds on every call, using the float collider as it is at that moment.
    /// Requires a Ship on the root.
    /// </summary>
    private static float deckHeight(Transform root)
    {
        var ship = root.GetComponent<Ship>();
        return PrototypeVisuals.HullBounds(root, ship.m_floatCollider).max.y;
    }

    /// <summary>
    /// The exit target is a separate root child turned 90° in yaw, and Ladder moves the user there.
    /// </summary>
    private static void AddLadder(Transform root, Vector3 position, Vector3 exit, Vector3? useSize = null)
    {
        var ladder = new GameObject("MA_BoardingLadder");
        ladder.transform.SetParent(root, false);
        ladder.transform.localPosition = position;
        ladder.layer = LayerMask.NameToLayer("piece");
        var target = new GameObject("MA_LadderExit").transform;
        target.SetParent(root, false);
        target.localPosition = exit;
        target.localRotation = Quaternion.Euler(0f, 90f, 0f);
        var collider = ladder.AddComponent<BoxCollider>();
        // The small ship's box spans its boarding height, keel to deck; reaching lower, it held the
        // hull off the ground.
        collider.size = useSize ?? new Vector3(0.18f, 1.2f, 0.84f);
        var useItem = ladder.AddComponent<Ladder>();
        useItem.m_name = "Посадочная лестница";
        useItem.m_targetPos = target;
        useItem.m_useDistance = 3f;
    }

    /// <summary>
    /// CreatePrimitive supplies a MeshRenderer and a BoxCollider, so the scale also sizes the
    /// collider. The material is applied only when a hull material was found.
    /// </summary>
    private static GameObject Solid(Transform parent, Vector3 position, Vector3 size, Material material, string name)
    {
        var part = GameObject.CreatePrimitive(PrimitiveType.Cube);
        part.name = name;
        part.transform.SetParent(parent, false);
        part.transform.localPosition = position;
        part.transform.localScale = size;
        part.layer = LayerMask.NameToLayer("piece");
        if (material) part.GetComponent<MeshRenderer>().sharedMaterial = material;
        return part;
    }
}

internal sealed class AirshipFuelHatch : MonoBehaviour, Hoverable, Interactable
{
    public string GetHoverName() => "Топливный бункер";
    public float GetHoverOffset() => 0f;
    public string GetHoverText() => Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>] Топливный бункер");
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Only a press, not a hold, by the local player asks the parent bunker to open. The method
        // returns false in every case.
        if (!hold && user == Player.m_localPlayer) GetComponentInParent<AirshipBunker>().RequestOpen();
        return false;
    }
}

internal sealed class AirshipCargoHatch : MonoBehaviour, Hoverable, Interactable
{
    public string GetHoverName() => "Грузовой сундук";
    public float GetHoverOffset() => 0f;
    public string GetHoverText() => Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>] Грузовой сундук");
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    /// <summary>
    /// Forwards to the first Container under the parent SkitaletsController and returns that
    /// container's result. Requires a controller among the parents.
    /// </summary>
    public bool Interact(Humanoid user, bool hold, bool alt) => GetComponentInParent<SkitaletsController>().GetComponentInChildren<Container>(true).Interact(user, hold, alt);
}

internal sealed class AirshipHelmHatch : MonoBehaviour, Hoverable, Interactable
{
    [SerializeField] internal ShipControlls Helm;
    [SerializeField] internal AirshipHelmArea Area;

    /// <summary>
    /// Falls back to a parent ShipControlls when Helm was not set.
    /// </summary>
    private ShipControlls Target => Helm ? Helm : GetComponentInParent<ShipControlls>();

    public string GetHoverName() => "Управление дирижаблем";
    public float GetHoverOffset() => 0f;
    public string GetHoverText() => Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>] Занять штурвал")
        + (Target && Target.m_ship && AirshipDefinition.For(Target.m_ship.gameObject).Large ? AirshipAnimalCages.HelmHint : "");
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Holds are ignored. A non-Player user arrives as null, which CanUse rejects.
        if (!hold && Area) Area.Request(user as Player);
        return false;
    }
}

internal sealed class AirshipHelmArea : MonoBehaviour
{
    /// <summary>
    /// One static registry is shared across all ships. It lists enabled areas only, through
    /// OnEnable and OnDisable, and Near scans it.
    /// </summary>
    private static readonly List<AirshipHelmArea> areas = new List<AirshipHelmArea>();
    [SerializeField] internal ShipControlls Helm;
    [SerializeField] internal AirshipHelmHatch Hatch;

    private void OnEnable() => areas.Add(this);
    private void OnDisable() => areas.Remove(this);

    internal bool CanUse(Player player)
    {
        // Rejects missing references, players already controlling something or attached, and ships
        // without a valid network view.
        if (!player || !Helm || !Hatch || !Helm.m_ship || !Helm.m_attachPoint || player.GetDoodadController() != null || player.IsAttached()) return false;
        var nview = Helm.m_ship.GetComponent<ZNetView>();
        if (!nview || !nview.IsValid()) return false;
        var localPlayer = Helm.m_ship.transform.InverseTransformPoint(player.transform.position);
        var localHelm = Helm.m_ship.transform.InverseTransformPoint(Helm.m_attachPoint.position);
        // Runs a box test in ship space around the helm attach point: ±1.5 m in X, ±1.6 m in Z,
        // and from 0.4 m below to 1.1 m above. A player 1 m aside and 0.5 m up passes; one 1.2 m
        // up fails.
        return Mathf.Abs(localPlayer.x - localHelm.x) <= 1.5f && Mathf.Abs(localPlayer.z - localHelm.z) <= 1.6f
            && localPlayer.y >= localHelm.y - 0.4f && localPlayer.y <= localHelm.y + 1.1f && OnPhysicalDeck(Helm.m_ship, player);
    }

    internal static bool OnPhysicalDeck(Ship ship, Player player)
    {
        var controller = ship.GetComponent<SkitaletsController>();
        // The controller's deck test must pass first. After that, the game's own standing-on-ship
        // check is enough.
        if (!controller || !player || !controller.IsOnDeck(player.transform.position)) return false;
        if (player.GetStandingOnShip() == ship) return true;
        // As a fallback, a ray starts 0.35 m above the feet and runs 0.8 m down, ignoring
        // triggers. It reaches 0.45 m below the feet and counts a hit on any collider attached to
        // the ship's rigidbody.
        foreach (var hit in Physics.RaycastAll(player.transform.position + Vector3.up * 0.35f,
                 Vector3.down, 0.8f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
        {
            if (hit.collider.attachedRigidbody == ship.GetComponent<Rigidbody>()) return true;
        }
        return false;
    }

    /// <summary>
    /// Returns the usable area whose helm attach point is nearest by squared distance, or null.
    /// Destroyed entries are skipped.
    /// </summary>
    internal static AirshipHelmArea Near(Player player)
    {
        AirshipHelmArea best = null;
        var bestDistance = float.MaxValue;
        foreach (var area in areas)
        {
            if (!area || !area.CanUse(player)) continue;
            var distance = (player.transform.position - area.Helm.m_attachPoint.position).sqrMagnitude;
            if (distance < bestDistance) { best = area; bestDistance = distance; }
        }
        return best;
    }

    internal void Request(Player player)
    {
        if (!CanUse(player)) return;
        if (player.IsEncumbered())
        {
            player.Message(MessageHud.MessageType.Center, "С перегрузом нельзя занять штурвал");
            return;
        }
        // Control is requested through the ship's RequestControl RPC with the player's ID.
        Helm.m_ship.GetComponent<ZNetView>().InvokeRPC("RequestControl", player.GetPlayerID());
    }
}

[HarmonyLib.HarmonyPatch(typeof(InventoryGrid), "DropItem")]
internal static class FuelChestGridDropPatch
{
    /// <summary>
    /// The arguments are the source inventory, the item, the amount and the target slot. A fuel
    /// chest on either side can veto the move; returning false skips the original method and
    /// reports failure.
    /// </summary>
    private static bool Prefix(InventoryGrid __instance, Inventory __0, ItemDrop.ItemData __1, int __2, Vector2i __3, ref bool __result)
    {
        var targetInventory = __instance.GetInventory();
        var target = AirshipFuelChest.For(targetInventory);
        var source = AirshipFuelChest.For(__0);
        var targetOpen = !target || target.Allows(__1, __2, true);
        var sourceOpen = !source || source.Bunker.CanMutate();
        var existing = targetInventory.GetItemAt(__3.x, __3.y);
        // A swap happens when the whole stack is dropped onto a different item that cannot merge:
        // a different name, a max stack of 1, or a quality mismatch when quality matters. The
        // displaced item then travels back to the source.
        var swapping = existing != null && existing != __1 && __1.m_stack == __2 &&
            (existing.m_shared.m_name != __1.m_shared.m_name || existing.m_shared.m_maxStackSize == 1 ||
            (__1.m_shared.m_maxQuality > 1 && existing.m_quality != __1.m_quality));
        // In a swap, a source fuel chest must also accept the displaced item at its full stack.
        if (targetOpen && sourceOpen && swapping && source) sourceOpen = source.Allows(existing, existing.m_stack, true);

        if (targetOpen && sourceOpen) return true;
        __result = false;
        return false;
    }
}

[HarmonyLib.HarmonyPatch(typeof(Player), "FindHoverObject")]
internal static class AirshipHelmHoverPatch
{
    /// <summary>
    /// The postfix runs after the other postfixes, so it sees their final hover choice.
    /// </summary>
    [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.Last)]
    private static void Postfix(Player __instance, ref GameObject __0)
    {
        // Applies only to the local player, and only while no inventory or bunker input is
        // blocking.
        if (__instance != Player.m_localPlayer || InventoryGui.IsVisible() || AirshipBunker.BlocksInput) return;
        var area = AirshipHelmArea.Near(__instance);
        if (!area) return;
        // A different interactable under the crosshair keeps priority. The helm hatch replaces
        // only nothing, the ship itself or a non-interactable object.
        if (__0 && __0 != area.Helm.m_ship.gameObject && __0.GetComponentInParent<Interactable>() != null) return;
        __0 = area.Hatch.gameObject;
    }
}

[HarmonyLib.HarmonyPatch(typeof(Ship), "IsPlayerInBoat", new Type[] { typeof(long) })]
internal static class AirshipHelmOccupancyPatch
{
    // Only adds aboard results, and only for airships. A player with that ID counts as aboard when
    // they are on the physical deck.
    private static void Postfix(Ship __instance, long __0, ref bool __result)
    {
        if (__result || !__instance.GetComponent<SkitaletsController>()) return;
        foreach (var player in Player.GetAllPlayers())
        {
            if (player.GetPlayerID() == __0 && AirshipHelmArea.OnPhysicalDeck(__instance, player)) { __result = true; return; }
        }
    }
}

[HarmonyLib.HarmonyPatch(typeof(Container), "SetInUse")]
internal static class FuelChestUsePatch
{
    /// <summary>
    /// The original method is always skipped for fuel chests. Marking the chest not in use closes
    /// its bunker.
    /// </summary>
    private static bool Prefix(Container __instance, bool __0)
    {
        var fuelChest = __instance.GetComponent<AirshipFuelChest>();
        if (!fuelChest) return true;
        if (!__0 && fuelChest.Bunker) fuelChest.Bunker.Close();
        return false;
    }
}

[HarmonyLib.HarmonyPatch(typeof(Container), "StackAll")]
internal static class FuelChestStackPatch
{
    private static bool Prefix(Container __instance)
    {
        var fuelChest = __instance.GetComponent<AirshipFuelChest>();
        if (!fuelChest) return true;
        // Stacks from the local player's inventory only while the bunker allows changes, and skips
        // the original method in every case.
        if (fuelChest.Bunker.CanMutate()) fuelChest.Inventory.StackAll(Player.m_localPlayer.GetInventory(), false);
        return false;
    }
}

[HarmonyLib.HarmonyPatch]
internal static class FuelChestItemAddPatch
{
    /// <summary>
    /// Targets every Inventory AddItem overload that returns bool and takes an ItemData first.
    /// </summary>
    private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        const System.Reflection.BindingFlags flags = System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic |
            System.Reflection.BindingFlags.Instance;
        foreach (var method in typeof(Inventory).GetMethods(flags))
        {
            var parameters = method.GetParameters();
            if (method.Name == "AddItem" && method.ReturnType == typeof(bool) && parameters.Length > 0 && parameters[0].ParameterType == typeof(ItemDrop.ItemData)) yield return method;
        }
    }

    private static bool Prefix(Inventory __instance, object[] __args, ref bool __result)
    {
        var fuelChest = AirshipFuelChest.For(__instance);
        if (!fuelChest) return true;
        var item = __args[0] as ItemDrop.ItemData;
        // The amount is the second argument when it is an int; otherwise it is the item's stack,
        // or 0 for a null item.
        var amount = __args.Length > 1 && __args[1] is int count ? count : (item == null ? 0 : item.m_stack);
        if (fuelChest.Allows(item, amount, true)) return true;
        __result = false;
        return false;
    }
}

[HarmonyLib.HarmonyPatch(typeof(Inventory), "CanAddItem", new Type[] { typeof(ItemDrop.ItemData), typeof(int) })]
internal static class FuelChestCanAddPatch
{
    private static bool Prefix(Inventory __instance, ItemDrop.ItemData __0, int __1, ref bool __result)
    {
        var fuelChest = AirshipFuelChest.For(__instance);
        if (!fuelChest) return true;
        // A negative amount is read as the whole stack of the item.
        if (fuelChest.Allows(__0, __1 < 0 && __0 != null ? __0.m_stack : __1, false)) return true;
        __result = false;
        return false;
    }
}

/// <summary>
/// Scales IMGUI to a 900-pixel-high reference, clamped between 1 and 1.8. At 1920 × 1080 the scale
/// is 1.2, which gives a virtual 1600 × 900 canvas. It is meant for a using block, so Dispose
/// restores the saved matrix.
/// </summary>
internal sealed class AirshipGui : System.IDisposable
{
    private readonly Matrix4x4 previous;
    internal readonly float Width, Height;
    internal AirshipGui()
    {
        previous = GUI.matrix;
        var scale = Mathf.Clamp(Screen.height / 900f, 1f, 1.8f);
        Width = Screen.width / scale;
        Height = Screen.height / scale;
        // The scale is multiplied in front of the saved matrix, so any outer GUI transform still
        // applies.
        GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f)) * previous;
    }
    public void Dispose() => GUI.matrix = previous;
}
