/*
 * Builds airship visuals from embedded .vamesh models and attaches them to a ship root. GetModel
 * reads and caches each model in the static models dictionary, and PreparePart turns each part
 * into a Unity mesh. A mesh has 16 submeshes, one per atlas slot, so each slot index matches an
 * entry in the native material palette. WarmCaravan spreads the caravan work over frames, while
 * Create uses Load to finish any parts still missing and then assembles the renderers, colliders,
 * LOD group, anchor rope, lights and large-ship extras. ReleaseCache destroys the meshes this
 * class owns and empties the cache, so the next Load reads the resources again.
 */
using System.Collections.Generic;
using BepInEx.Logging;
using Airships.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace ValheimAirships;

// Mesh geometry comes only from an embedded .vamesh; appearance comes from the
// native materials captured on the airship.
internal static class AirshipModels
{
    /// <summary>
    /// Keyed by model name ("caravan", "caravan_lod1" or "strannik"); each asset's Meshes array
    /// runs parallel to Data.Parts, and a null entry means that part has not been built yet.
    /// </summary>
    private static readonly Dictionary<string, ModelAsset> models = new();
    private sealed class ModelAsset { internal ModelData Data; internal Mesh[] Meshes; }

    /// <summary>
    /// Resource names are "ValheimAirships.Models." plus the file name; a missing resource throws
    /// instead of returning null, and the caller disposes the stream.
    /// </summary>
    private static System.IO.Stream Resource(string name)
    {
        var stream = typeof(Plugin).Assembly.GetManifestResourceStream("ValheimAirships.Models." + name);
        if (stream == null) throw new System.IO.FileNotFoundException("Embedded airship asset missing", name);
        return stream;
    }

    // GetManifestResourceStream and Mesh.new only occur on the main thread;
    // WarmCaravan primes these sequenced caches across frames.
    private static ModelAsset GetModel(string name)
    {
        // A cached asset is returned even if some of its meshes are still null. On a miss, only
        // the model data is read and Meshes is left empty; if Read throws, nothing is cached, so
        // the next call tries again.
        if (models.TryGetValue(name, out var asset)) return asset;
        ModelData data; using (var stream = Resource(name + ".vamesh")) data = ModelData.Read(stream);
        asset = new ModelAsset { Data = data, Meshes = new Mesh[data.Parts.Length] };
        models.Add(name, asset); return asset;
    }

    /// <summary>
    /// Builds every part that is still unprepared; parts already built by WarmCaravan or an earlier
    /// Load are skipped by PreparePart's own check.
    /// </summary>
    private static ModelAsset Load(string name)
    {
        var asset = GetModel(name);
        for (int i = 0; i < asset.Meshes.Length; i++) PreparePart(name, asset, i);
        return asset;
    }

    /// <summary>
    /// Coroutine that waits one frame before each model read and before each part, so at most one
    /// resource read or one mesh build happens per frame. On the first exception it logs and stops,
    /// keeping the meshes built so far; a later Load builds the rest, and hits the same exception
    /// if the cause remains. The success message is logged only when both models finish.
    /// </summary>
    internal static System.Collections.IEnumerator WarmCaravan()
    {
        foreach (var name in new[] { "caravan", "caravan_lod1" })
        {
            yield return null;
            ModelAsset asset;
            try { asset = GetModel(name); }
            catch (System.Exception exception)
            {
                Plugin.Log.LogWarning("Caravan model preparation failed: " + exception.Message);
                yield break;
            }
            for (int i = 0; i < asset.Meshes.Length; i++)
            {
                yield return null;
                try { PreparePart(name, asset, i); }
                catch (System.Exception exception)
                {
                    Plugin.Log.LogWarning("Caravan mesh preparation failed: " + exception.Message);
                    yield break;
                }
            }
        }
        Plugin.Log.LogInfo("Caravan shared meshes prepared across frames");
    }

    private static void PreparePart(string name, ModelAsset asset, int i)
    {
        // Unity's bool conversion treats a destroyed mesh like null, so a mesh destroyed elsewhere
        // is rebuilt here.
        if (asset.Meshes[i]) return;
        var model = asset.Data; var part = model.Parts[i];
        bool lod = name == "caravan_lod1";
        // For both caravan models, the Static, Rigging and Interior parts come from other geometry
        // classes instead of being built here; ReleaseCache skips these parts for that reason.
        if ((name == "caravan" || lod) && part.Name == "Static")
        { asset.Meshes[i] = AirshipAnimalWellGeometry.PrepareDeck(model, lod).Item1; return; }
        if ((name == "caravan" || lod) && part.Name == "Rigging")
        { asset.Meshes[i] = AirshipAnimalWellGeometry.PrepareRigging(model, lod); return; }
        if ((name == "caravan" || lod) && part.Name == "Interior")
        { asset.Meshes[i] = AirshipCabinComfort.PrepareInterior(model, lod); return; }
        Mesh mesh = null;
        try
        {
            var vertices = new Vector3[part.Vertices.Length];
            var normals = new Vector3[vertices.Length];
            var uv = new Vector2[vertices.Length];
            var color = new Color32[vertices.Length];
            for (int j = 0; j < vertices.Length; j++)
            {
                var vertex = part.Vertices[j];
                vertices[j] = new Vector3(vertex.X, vertex.Y, vertex.Z);
                normals[j] = new Vector3(vertex.NX, vertex.NY, vertex.NZ);
                // Without DirectUV, U and V point into a 4x4 atlas. Each coordinate keeps only its
                // position inside its cell, drops a 0.03 margin and is stretched by 1/0.94, so
                // 0.03..0.97 of the cell maps to 0..1. Example: U = 0.3 gives 1.2, fraction 0.2,
                // and (0.2 - 0.03) / 0.94 ≈ 0.181.
                uv[j] = model.DirectUV ? new Vector2(vertex.U, vertex.V) :
                    new Vector2((vertex.U * 4 - (int)(vertex.U * 4) - 0.03f) / 0.94f,
                        (vertex.V * 4 - (int)(vertex.V * 4) - 0.03f) / 0.94f);
                // Every vertex gets opaque white, so vertex colour leaves the materials' colours
                // unchanged.
                color[j] = new Color32(255, 255, 255, 255);
            }
            mesh = new Mesh { name = "MA_" + name + "_" + part.Name };
            // A 16-bit index buffer can address only 65536 vertices, so bigger parts switch to
            // 32-bit indices.
            if (vertices.Length > 65535) mesh.indexFormat = IndexFormat.UInt32;
            // Both position hooks run on the local array before it is assigned, so the mesh gets
            // the adjusted positions; normals and UVs are left as read.
            AirshipTableLampGeometry.ApplyPositions(name, part, vertices);
            CaravanDoorGeometry.ApplyPositions(name, part, vertices);
            mesh.vertices = vertices; mesh.normals = normals; mesh.uv = uv; mesh.colors32 = color;
            // One triangle list per atlas slot; a submesh's index is the palette index of the
            // material that draws it.
            var triangles = new List<int>[16];
            for (int s = 0; s < triangles.Length; s++) triangles[s] = new List<int>();
            // The crane hook supplies the index list first, and the lamp hook gets that result and
            // may change it further; the loop then expects a multiple of three indices.
            var indices = AirshipCraneGeometry.RenderIndices(name, part);
            indices = AirshipTableLampGeometry.RenderIndices(name, part, indices);
            for (int t = 0; t < indices.Length; t += 3)
            {
                var vertex = part.Vertices[indices[t]];
                // The whole triangle goes to the slot of its first vertex. Example with a 4x4
                // atlas: U = 0.6 and V = 0.3 give column 2 and row 1, so slot 2 + 4 × 1 = 6.
                int logicalSlot = AtlasSlot(model, vertex);
                for (int k = 0; k < 3; k++) triangles[logicalSlot].Add(indices[t + k]);
            }
            mesh.subMeshCount = 16;
            // Bounds are not computed for each submesh and are recalculated once afterwards;
            // tangents need the normals and UVs set above.
            for (int s = 0; s < 16; s++) mesh.SetTriangles(triangles[s], s, false);
            mesh.RecalculateBounds(); mesh.RecalculateTangents();
            // Only when the process runs with -airships-smoke-test do the caravan cabin door
            // meshes stay CPU-readable; every other mesh is marked no longer readable once its
            // data is uploaded, so scripts can't read its vertices back.
            bool doorSmoke = (part.Name == "CabinDoorBow" || part.Name == "CabinDoorAft") &&
                (name == "caravan" || name == "caravan_lod1") &&
                System.Array.IndexOf(System.Environment.GetCommandLineArgs(),
                    "-airships-smoke-test") >= 0;
            mesh.UploadMeshData(!doorSmoke);
            asset.Meshes[i] = mesh;
        }
        catch
        {
            // A partly built mesh is destroyed before the exception is rethrown, so this slot
            // stays null and the part is built again on the next attempt.
            if (mesh) Object.Destroy(mesh);
            throw;
        }
    }

    /// <summary>
    /// Large definitions use the caravan model and others use strannik. The holder sits at the top
    /// centre of the hull bounds, 2 units higher for the small ship. Any part named below
    /// (Envelope, EngineN, PropellerN, GlowN, Rudder, Anchor, Winch, HelmWheel and others) must
    /// exist, or the dictionary lookup throws.
    /// </summary>
    internal static AirshipVisualRig Create(Transform root, Bounds hull, AirshipDefinition definition, Material source)
    {
        string name = definition.Large ? "caravan" : "strannik";
        var asset = Load(name);
        var holder = new GameObject("MA_PrototypeVisuals").transform;
        holder.SetParent(root, false);
        holder.localPosition = new Vector3(hull.center.x, hull.max.y + (definition.Large ? 0 : 2), hull.center.z);
        holder.localScale = Vector3.one;
        var owner = holder.gameObject.AddComponent<PrototypeVisualResources>();
        // The palette is indexed by atlas slot; materials created for this rig are handed to
        // owner, for example through Own.
        var materials = NativeAirshipMaterials.Palette(source, owner, name);
        var rig = holder.gameObject.AddComponent<AirshipVisualRig>();
        rig.NativeHullMaterial = source;
        rig.NativeWoodMaterial = NativeAirshipMaterials.WoodSource(source);
        var parts = new Dictionary<string, Transform>();
        int triangleCount = 0;
        for (int i = 0; i < asset.Data.Parts.Length; i++)
        {
            var part = asset.Data.Parts[i];
            var node = new GameObject("MA_" + part.Name).transform;
            // A parent is looked up by name, so it must come earlier in Parts than its children; a
            // repeated part name makes Add throw.
            node.SetParent(part.Parent.Length == 0 ? holder : parts[part.Parent], false);
            node.localPosition = new Vector3(part.X, part.Y, part.Z);
            parts.Add(part.Name, node);
            node.gameObject.AddComponent<MeshFilter>().sharedMesh = asset.Meshes[i];
            var renderer = node.gameObject.AddComponent<MeshRenderer>();
            renderer.sharedMaterials = materials; // the native material is part of the cargo vessel
            // The glass part gets a copy of the palette with slot 15 replaced by a glazing
            // material, so the shared palette array stays unchanged for the other renderers.
            bool glass = part.Name == "CabinGlass";
            if (glass)
            {
                var glazing = (Material[])materials.Clone();
                glazing[15] = CaravanGlazing.CreateMaterial(owner, materials[15]);
                renderer.sharedMaterials = glazing;
            }
            // A part with a nonzero Material gets its own copy of the slot 11 material, named
            // after the part. This array is cloned from the plain palette, so it replaces the
            // glazing array on any part that also matches the glass test.
            if (part.Material != 0)
            {
                var glow = (Material[])materials.Clone(); int fixture = 11;
                glow[fixture] = owner.Own(new Material(materials[fixture]) { name = "MA_" + part.Name + "_Glow" });
                renderer.sharedMaterials = glow;
            }
            // Glass neither casts nor receives shadows; the envelope, rudder and elevator parts
            // cast shadows from both faces, and all other parts cast normally.
            renderer.shadowCastingMode = glass ? ShadowCastingMode.Off :
                part.Name == "Envelope" || part.Name.StartsWith("Rudder") || part.Name.StartsWith("Elevator") ? ShadowCastingMode.TwoSided : ShadowCastingMode.On;
            renderer.receiveShadows = !glass;
            // Counts triangles across all 16 submeshes, for the log message at the end only.
            for (int s = 0; s < asset.Meshes[i].subMeshCount; s++) triangleCount += (int)asset.Meshes[i].GetIndexCount(s) / 3;
        }
        rig.Envelope = parts["Envelope"];
        // Starts as the whole mesh's bounds and is replaced by the bounds of the vertices in slots
        // 0-3, the first atlas row, when there are any; otherwise the mesh bounds remain.
        var envelopeBounds = rig.Envelope.GetComponent<MeshFilter>().sharedMesh.bounds;
        bool hasEnvelopeBounds = false;
        foreach (var vertex in System.Array.Find(asset.Data.Parts, p => p.Name == "Envelope").Vertices)
        {
            int slot = AtlasSlot(asset.Data, vertex);
            if (slot > 3) continue;
            var point = new Vector3(vertex.X, vertex.Y, vertex.Z);
            if (!hasEnvelopeBounds) { envelopeBounds = new Bounds(point, Vector3.zero); hasEnvelopeBounds = true; }
            else envelopeBounds.Encapsulate(point);
        }
        rig.CameraEnvelopeBounds = envelopeBounds;
        // The large envelope gets two capsule colliders, one per side of X = 0; vertices exactly
        // on the centre line are left out of both, and an empty side throws.
        if (definition.Large)
        {
            var gasBag = System.Array.Find(asset.Data.Parts, p => p.Name == "Envelope");
            foreach (int side in new[] { -1, 1 })
            {
                bool found = false; Bounds half = default;
                foreach (var vertex in gasBag.Vertices)
                {
                    // Only the gas-bag slots 0-3 on this side of the centre line count.
                    if (AtlasSlot(asset.Data, vertex) > 3 || vertex.X * side <= 0) continue;
                    var point = new Vector3(vertex.X, vertex.Y, vertex.Z);
                    if (!found) { half = new Bounds(point, Vector3.zero); found = true; }
                    else half.Encapsulate(point);
                }
                if (!found) throw new System.IO.InvalidDataException("Caravan gas-bag cloth is missing");
                AddEnvelopeCollider(rig.Envelope, half, true);
            }
        }
        else AddEnvelopeCollider(rig.Envelope, envelopeBounds);
        rig.Envelope.gameObject.layer = LayerMask.NameToLayer("piece");
        // Converted from the envelope's local space to the root's, as done for each engine below.
        rig.EnvelopeBounds = BoundsInRoot(root, rig.Envelope, envelopeBounds);
        // Every per-engine array is sized from Spec.Engines, and parts Engine0 through EngineN-1
        // with matching Propeller and Glow parts must exist.
        rig.Propellers = new Transform[definition.Spec.Engines];
        rig.Engines = new Transform[definition.Spec.Engines];
        rig.EngineLights = new Light[definition.Spec.Engines];
        rig.EngineBounds = new Bounds[definition.Spec.Engines];
        rig.EngineGlowMaterials = new Material[definition.Spec.Engines];
        rig.GlowColor = new Color(1, 0.45f, 0.12f);
        for (int i = 0; i < rig.Engines.Length; i++)
        {
            var engine = parts["Engine" + i]; rig.Engines[i] = engine; rig.Propellers[i] = parts["Propeller" + i];
            var bounds = engine.GetComponent<MeshFilter>().sharedMesh.bounds;
            var collider = engine.gameObject.AddComponent<BoxCollider>();
            collider.center = bounds.center; collider.size = bounds.size;
            // The part's bounds reach 0.025 beyond each side of the collider, so that a hit on its
            // face lands inside them.
            bounds.Expand(0.05f);
            engine.gameObject.layer = LayerMask.NameToLayer("piece");
            rig.EngineBounds[i] = BoundsInRoot(root, engine, bounds);
            var light = engine.gameObject.AddComponent<Light>();
            // A point light with intensity 0 starts dark, and its shadows are off.
            light.type = LightType.Point; light.range = 1.8f; light.intensity = 0;
            light.color = rig.GlowColor; light.shadows = LightShadows.None;
            rig.EngineLights[i] = light;
            // Slot 11 of the GlowN renderer; EnableKeyword changes that material instance itself,
            // so every renderer sharing the instance is affected too.
            var glow = parts["Glow" + i].GetComponent<MeshRenderer>().sharedMaterials[11];
            glow.EnableKeyword("_EMISSION");
            rig.EngineGlowMaterials[i] = glow;
        }
        rig.Rudder = parts["Rudder"]; rig.LowerRudder = parts["RudderLower"];
        if (definition.Large)
        {
            rig.Elevators = new[] { parts["Elevator0"], parts["Elevator1"] };
            // The large model's elevators deflect aeronautically opposite the
            // small airship (preview proof: root edges -10/+15 vs -15/+10).
            rig.ElevatorDisplaySign = -1;
        }
        // The second, coarse mesh in the same triangle order reduces only the
        // distant draw.  Both instances reference the same native materials and
        // remain part of the cargo vessel rather than a replacement assembly.
        var lod = Load(name + "_lod1");
        // LOD1 parts are matched to full-model nodes by name, so every LOD1 part name must exist
        // in the full model. Each far mesh hangs under its near node and copies its materials and
        // shadow settings.
        var nearRenderers = new List<Renderer>(); var farRenderers = new List<Renderer>();
        for (int i = 0; i < lod.Data.Parts.Length; i++)
        {
            string partName = lod.Data.Parts[i].Name;
            var node = parts[partName]; var renderer = node.GetComponent<MeshRenderer>();
            nearRenderers.Add(renderer);
            var clone = new GameObject("MA_LOD1_" + partName).transform; clone.SetParent(node, false);
            clone.gameObject.AddComponent<MeshFilter>().sharedMesh = lod.Meshes[i];
            var farRenderer = clone.gameObject.AddComponent<MeshRenderer>();
            // Preserve the exact native glazing as well as structural materials.
            farRenderer.sharedMaterials = renderer.sharedMaterials;
            farRenderer.shadowCastingMode = renderer.shadowCastingMode;
            farRenderer.receiveShadows = renderer.receiveShadows;
            farRenderers.Add(farRenderer);
        }
        var group = holder.gameObject.AddComponent<LODGroup>();
        // The near renderers draw until the group's screen height drops below 0.18, the far ones
        // down to 0.008, and below that nothing is drawn.
        group.SetLODs(new[] { new LOD(0.18f, nearRenderers.ToArray()), new LOD(0.008f, farRenderers.ToArray()) });
        group.RecalculateBounds();
        rig.AnchorMesh = parts["Anchor"];
        rig.Winch = parts["Winch"];
        if (definition.Large) CaravanMovingParts.Create(holder, root, parts);
        rig.WinchAxis = Vector3.right;
        rig.Wheel = parts["HelmWheel"];
        // The node stays inactive while its components are added and configured; Unity runs their
        // Awake and OnEnable only when the node is activated further down.
        var ropeNode = new GameObject("MA_AnchorLine"); ropeNode.SetActive(false); ropeNode.transform.SetParent(holder, false);
        rig.Anchor = ropeNode.AddComponent<LineRenderer>();
        // The native Harpoon's Line material supplies the red/blue dashed texture.
        var nativeRope = NativeAirshipMaterials.HarpoonRope();
        if (!nativeRope || !nativeRope.sharedMaterial)
            throw new System.IO.InvalidDataException("Native harpoon rope material is unavailable");
        rig.Anchor.sharedMaterial = nativeRope.sharedMaterial;
        rig.Anchor.textureMode = nativeRope.textureMode;
        rig.Anchor.useWorldSpace = false;
        rig.Anchor.startWidth = rig.Anchor.endWidth = 0.045f;
        // Sixteen line points in the node's local space, the first at its origin.
        rig.Anchor.positionCount = 16;
        rig.Anchor.SetPosition(0, Vector3.zero);
        rig.Anchor.enabled = false;
        rig.AnchorConnection = ropeNode.AddComponent<LineConnect>();
        rig.AnchorConnection.m_netViewPrefix = "ma_anchor_";
        rig.AnchorConnection.m_hideIfNoConnection = false;
        rig.AnchorConnection.m_dynamicThickness = false;
        rig.AnchorConnection.m_dynamicSlack = true;
        rig.AnchorConnection.m_slack = 0.02f;
        var netView = root.GetComponent<ZNetView>();
        // The connection is enabled only when the root has a ZNetView and it is valid.
        rig.AnchorConnection.enabled = netView && netView.IsValid();
        ropeNode.SetActive(true);
        if (definition.Large)
        {
            AirshipCrane.Create(holder, root, materials[4], materials[8], nativeRope);
            var animalWell = AirshipAnimalWellGeometry.Create(holder, root, owner, materials,
                asset.Data, Load("caravan_lod1").Data);
            var transport = AirshipAnimalTransport.Create(holder, root);
            AirshipAnimalCages.Create(holder, root, owner, materials, transport, animalWell);
            AirshipCargoIndicators.Create(holder, root, owner);
        }
        var lights = new List<Light>();
        if (definition.Large)
        {
            var deck = new List<Light>();
            for (int i = 0; i < AirshipLampMount.CaravanDeckCenters.Length; i++)
                deck.Add(AirshipLampMount.Table(holder, owner, i));
            rig.DeckLights = deck.ToArray();
            var cabin = new List<Light>();
            var interior = System.Array.Find(asset.Data.Parts, p => p.Name == "Interior");
            for (int i = 0; i < AirshipLampMount.CaravanCabinCenters.Length; i++)
                cabin.Add(AirshipLampMount.Authored(holder, parts["Interior"], interior,
                    AirshipLampMount.CaravanCabinCenters[i], "MA_AuthoredCabinLanternLight" + i,
                    materials[11], true));
            rig.CabinLights = cabin.ToArray();
            AirshipAuthoredLampSupports.Create(holder, asset.Data, parts, materials[4], materials[8]);
            lights.AddRange(deck); lights.AddRange(rig.CabinLights);
        }
        else
        {
            rig.DeckLights = new[] {
                AirshipLampMount.Native(holder, owner, true),
                AirshipLampMount.Native(holder, owner, false) };
            rig.CabinLights = new Light[0];
            lights.AddRange(rig.DeckLights);
        }
        rig.DeckLight = rig.DeckLights[0];
        // Lamp and second anchor positions differ per model; materials[8] is the palette's slot 8
        // material.
        AirshipLighting.Create(root, rig, lights.ToArray(),
            definition.Large ? new Vector3(1.55f, 1.25f, -4.64f) : new Vector3(0.8f, -0.6f, -2),
            materials[8],
            definition.Large ? new Vector3(1.55f, 0.08f, -3.95f) : new Vector3(0.8f, -1.52f, -2));
        if (definition.Large)
            AirshipCabinComfort.Create(holder, root, owner, asset.Data, Load("caravan_lod1").Data);
        Plugin.Log.LogInfo(name + " native harpoon rope: " + nativeRope.sharedMaterial.name);
        // The exact authored masts own their parts. These retired dummies were placed
        // by authored origin, not parented, and therefore would float away under flight.
        foreach (var helper in new[] { "MA_HelmPedestal", "MA_FuelHatch", "MA_CargoHatch" })
            foreach (var transform in root.GetComponentsInChildren<Transform>(true))
                if (transform.name == helper && transform.GetComponent<MeshRenderer>() is var helperRenderer && helperRenderer)
                    helperRenderer.enabled = false;
        // Searches the whole root, inactive children included, and matches the names without
        // regard to case.
        foreach (var transform in root.GetComponentsInChildren<Transform>(true))
        {
            string childName = transform.name.ToLowerInvariant();
            if (childName == "mast" || childName == "sail" || childName == "sails")
                transform.gameObject.SetActive(false);
        }
        Plugin.Log.LogInfo(definition.Name + " authored model ready: " + triangleCount + " triangles, " + rig.Engines.Length + " engines, native shader " + source.shader.name);
        return rig;
    }

    /// <summary>
    /// Adds a warm point light drawn per pixel and without shadows; the unchecked cast turns
    /// 0xFFFFFFFF into -1, so every bit of the culling mask is set and all layers are lit.
    /// </summary>
    internal static Light AddLight(Transform parent, string name, Vector3 localPosition, float range, float intensity)
    {
        var gameObject = new GameObject(name); gameObject.transform.SetParent(parent, false); gameObject.transform.localPosition = localPosition;
        var light = gameObject.AddComponent<Light>();
        light.type = LightType.Point; light.color = new Color(1, 0.68f, 0.35f);
        light.range = range; light.intensity = intensity;
        light.renderMode = LightRenderMode.ForcePixel;
        light.cullingMask = unchecked((int)0xFFFFFFFF);
        light.shadows = LightShadows.None; return light;
    }
    // A vertex's atlas slot: its stored Slot with DirectUV, else the atlas cell from U and V.
    private static int AtlasSlot(ModelData model, ModelVertex vertex) => model.DirectUV ? vertex.Slot :
        Mathf.Clamp((int)(vertex.U * 4), 0, 3) + 4 * Mathf.Clamp((int)(vertex.V * 4), 0, 3);
    /// <summary>
    /// The capsule runs along Z (direction 2). Its radius is the larger of the X and Y extents plus
    /// 0.03, and its height, caps included, is the Z size plus 0.06. Example: extents (2, 1.5, 6)
    /// give radius 2.03 and height 12.06.
    /// </summary>
    private static void AddEnvelopeCollider(Transform envelope, Bounds bounds, bool wide = false)
    {
        var collider = envelope.gameObject.AddComponent<CapsuleCollider>();
        collider.direction = 2; collider.radius = Mathf.Max(bounds.extents.x, bounds.extents.y) + 0.03f;
        collider.height = bounds.size.z + 0.06f; collider.center = bounds.center;
    }
    /// <summary>
    /// Moves all eight corners of the local box through the node into root space and encloses them;
    /// the result is axis-aligned in root space, so a rotated node yields a larger box.
    /// </summary>
    private static Bounds BoundsInRoot(Transform root, Transform node, Bounds local)
    {
        var bounds = new Bounds(root.InverseTransformPoint(node.TransformPoint(local.center)), Vector3.zero);
        for (int x = -1; x <= 1; x += 2) for (int y = -1; y <= 1; y += 2) for (int z = -1; z <= 1; z += 2)
            bounds.Encapsulate(root.InverseTransformPoint(node.TransformPoint(local.center +
                Vector3.Scale(local.extents, new Vector3(x, y, z)))));
        return bounds;
    }

    // Releases the cached meshes; the caravan's shared deck, rigging and interior
    // meshes are released by their own geometry caches.
    internal static void ReleaseCache()
    {
        // Meshes are destroyed per entry, but the caravan parts built by the deck, rigging and
        // interior classes are left to those classes.
        foreach (var entry in models)
        {
            var asset = entry.Value;
            for (int i = 0; i < asset.Meshes.Length; i++)
            {
                string partName = asset.Data.Parts[i].Name;
                bool caravan = entry.Key == "caravan" || entry.Key == "caravan_lod1";
                if (caravan && (partName == "Static" || partName == "Rigging" || partName == "Interior")) continue;
                if (asset.Meshes[i]) Object.Destroy(asset.Meshes[i]);
            }
        }
        // After this, a later Load or WarmCaravan reads every .vamesh again and builds all meshes
        // anew.
        models.Clear();
        AirshipAnimalWellGeometry.ReleaseCache();
        AirshipCabinComfort.ReleaseCache();
    }
}
