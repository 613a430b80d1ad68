/*
 * Builds lamp fixtures for an airship model and records, for each one, where it attaches, where it
 * hangs, where its light sits and which materials glow. Authored finds existing lantern glass
 * among a model part's vertices and puts a light at its center; Table and Native copy a game
 * prefab through AirshipNativeDecor.Copy and place the light at that prefab's own point-light
 * position. Each path adds an AirshipLampMount to the light or fixture object, fills its
 * model-space points and material list, then logs it. AirshipLighting later reads Lamp and
 * EmissiveMaterials to switch the lamps. Every missing input throws InvalidOperationException.
 */
using BepInEx.Logging;
using System;
using System.Collections.Generic;
using Airships.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace ValheimAirships
{
    /// <summary>
    /// Physical lamp support data.
    /// </summary>
    internal sealed class AirshipLampMount : MonoBehaviour
    {
        /// <summary>
        /// Stays -1 unless Table sets it to the deck slot it used.
        /// </summary>
        internal int TableIndex = -1;
        /// <summary>
        /// Model-space points indexed by Table's index, so valid indices are 0 to 7; any other
        /// value throws IndexOutOfRangeException in CaravanTableBase.
        /// </summary>
        internal static readonly Vector3[] CaravanDeckCenters =
        {
            new Vector3(-4.2525f, 0.91f, 9.8f),
            new Vector3(4.2525f, 0.91f, 9.8f),
            new Vector3(-4.27f, 0.91f, -0.175f),
            new Vector3(4.27f, 0.91f, -0.175f),
            new Vector3(-2.94f, 1.5575f, -4.6375f),
            new Vector3(2.94f, 1.5575f, -4.6375f),
            new Vector3(-3.85f, 0.91f, -11.2f),
            new Vector3(3.85f, 0.91f, -11.2f)
        };
        internal static readonly Vector3[] CaravanCabinCenters =
        {
            new Vector3(-2.1f, 1.8525f, -5.16f), new Vector3(2.1f, 1.8525f, -10.67f)
        };
        /// <summary>
        /// Model-space point under which Native hangs the bow pendant; SternAttachment plays the
        /// same role for the stern.
        /// </summary>
        internal static readonly Vector3 BowAttachment = new Vector3(0f, -0.80631f, 4.21f);
        internal static readonly Vector3 SternAttachment = new Vector3(0.4f, -1.8044797f, -4.2f);
        internal Light Lamp;
        internal Transform Fixture;
        internal Transform SourceGeometry;
        /// <summary>
        /// These three points and EmissiveBoundsInModel are expressed in the space of the model
        /// transform passed to the factory methods, not the fixture's own space, so logged values
        /// from different fixture kinds can be compared directly.
        /// </summary>
        internal Vector3 AttachmentInModel;
        internal Vector3 HookInModel;
        internal Vector3 BulbInModel;
        internal Bounds EmissiveBoundsInModel;
        internal Material[] EmissiveMaterials;
        internal string FixtureSource;
        internal string MountProof;
        internal string BulbOrigin;
        /// <summary>
        /// Set to true only by Authored; TabletopFixture is set only by Table, and Native sets
        /// neither.
        /// </summary>
        internal bool AuthoredFixture;
        internal bool TabletopFixture;
        /// <summary>
        /// Only Authored sets this count; native fixtures keep zero, which LogMount still prints.
        /// </summary>
        internal int AuthoredEmissiveVertices;
        internal const string NativeTablePrefab = "dvergrprops_lantern_standing";
        internal const float TableScale = 0.75f;
        internal const float TableBaseY = 0.021230457f;
        internal const float TableEmbed = 0.008f;
        /// <summary>
        /// Point on the pendant prefab in its unscaled root space; Native subtracts it, scaled by
        /// PendantScale, from the hook position so this point of the copy lands exactly on the
        /// hook.
        /// </summary>
        internal static readonly Vector3 NativeHangerTop = new Vector3(-0.00146f, 0.663551f, 0.02017715f);
        /// <summary>
        /// Lowers the deck center slightly; for index 0 the result is (-4.2525, 0.90625, 9.8).
        /// </summary>
        internal static Vector3 CaravanTableBase(int index)
        {
            return CaravanDeckCenters[index] + Vector3.up * -0.0037499964f;
        }
        internal const string NativePendantPrefab = "Lantern";
        internal const float PendantScale = 0.65f;
        internal const float PendantEmbed = 0.012f;

        /// <summary>
        /// Gathers slot 11 vertices of part that fall inside a box around expectedCenter, converts
        /// them from geometry space to model space, and needs at least 12 of them. The light goes
        /// at the center of their bounds, parented to geometry, and the cabin and deck variants
        /// differ only in box size, light parameters and the derived hook and attachment points.
        /// </summary>
        internal static Light Authored(
            Transform model, Transform geometry, ModelPart part,
            Vector3 expectedCenter, string name, Material glow, bool cabin)
        {
            // Bounds takes a full size, so the deck box reaches 0.19 either side of the center in
            // x and z and 0.28 in y; the cabin box is about half that.
            var search = new Bounds(expectedCenter, cabin
                ? new Vector3(0.20f, 0.28f, 0.20f)
                : new Vector3(0.38f, 0.56f, 0.38f));
            Bounds located = default;
            bool found = false;
            int vertices = 0;
            foreach (ModelVertex vertex in part.Vertices)
            {
                if (vertex.Slot != 11)
                {
                    continue;
                }
                // Vertex coordinates are local to geometry; going to world and then into model
                // space makes them comparable with expectedCenter and the search box.
                Vector3 local = model.InverseTransformPoint(geometry.TransformPoint(
                    new Vector3(vertex.X, vertex.Y, vertex.Z)));
                if (!search.Contains(local))
                {
                    continue;
                }
                // The first hit seeds a zero-size box; encapsulating into the default bounds would
                // drag the origin into the result.
                if (!found)
                {
                    located = new Bounds(local, Vector3.zero);
                    found = true;
                }
                else
                {
                    located.Encapsulate(local);
                }
                vertices++;
            }
            if (!found || vertices < 12)
            {
                throw new InvalidOperationException(
                    "Authored lantern glass is missing at " + expectedCenter + " in " + part.Name);
            }
            // Converted back into geometry space because the light is created under geometry.
            Vector3 bulb = geometry.InverseTransformPoint(model.TransformPoint(located.center));
            Light light = AirshipModels.AddLight(geometry, name, bulb, cabin ? 6.25f : 6.5f, cabin ? 2.8f : 2.1f);
            var mount = light.gameObject.AddComponent<AirshipLampMount>();
            mount.Lamp = light;
            mount.Fixture = geometry;
            mount.SourceGeometry = geometry;
            mount.BulbInModel = located.center;
            mount.EmissiveBoundsInModel = located;
            mount.AuthoredEmissiveVertices = vertices;
            mount.AuthoredFixture = true;
            mount.EmissiveMaterials = new[] { glow };
            mount.FixtureSource = cabin
                ? "INT_Cabin_Work_Lanterns/Lantern_glowing_core" : "Lighting/Lantern_amber_glass";
            mount.BulbOrigin = "Center of actual embedded slot11 Lantern_Amber vertices";
            // Cabin lanterns attach 0.13 further out along x, on the side given by the sign of x,
            // and 0.005 lower; a center at x -2.1 gives x -2.23. Unity's Mathf.Sign returns 1 for
            // zero, so a centered lantern would shift to +x. Deck lanterns attach at a fixed
            // height of 0.28.
            mount.AttachmentInModel = cabin
                ? new Vector3(located.center.x + Mathf.Sign(located.center.x) * 0.13f,
                              located.center.y - 0.005f, located.center.z)
                : new Vector3(located.center.x, 0.28f, located.center.z);
            // Hook sits 0.065 above the glass center for cabin lanterns and 0.385 above for deck
            // lanterns.
            mount.HookInModel = cabin
                ? new Vector3(located.center.x, located.center.y + 0.065f, located.center.z)
                : new Vector3(located.center.x, located.center.y + 0.385f, located.center.z);
            mount.MountProof = cabin
                ? "Existing authored wall backplate, connecting arm, cage and hanging loop; human-scale Interior unchanged"
                : "Existing authored Lantern_bracket from deck y=.28 to the cage/bail; no duplicate rendered lantern";
            LogMount(mount);
            return light;
        }

        /// <summary>
        /// Copies the standing prefab at TableScale onto a deck slot, takes the light position and
        /// color from the prefab's own point light, and records every material of the copy as
        /// glowing.
        /// </summary>
        internal static Light Table(Transform model, PrototypeVisualResources owner, int index)
        {
            Vector3 footOn4mPad = CaravanTableBase(index);
            Transform lamp = AirshipNativeDecor.Copy(
                model, owner, NativeTablePrefab, "MA_NativeDeckTableLantern" + index, footOn4mPad - Vector3.up * 0.023922842f, Quaternion.identity, TableScale);
            // Copy returns null rather than throwing when the prefab is not registered, so the
            // missing fixture is turned into an exception here.
            if (!lamp)
            {
                throw new InvalidOperationException("Native tabletop Dvergr lantern is unavailable");
            }
            var native = Jotunn.Managers.PrefabManager.Instance.GetPrefab(NativeTablePrefab);
            Transform nativeBulb = native.transform.Find("lantern/Point Light");
            Light sourceLight = nativeBulb ? nativeBulb.GetComponent<Light>() : null;
            if (!nativeBulb || !sourceLight)
            {
                throw new InvalidOperationException("Native tabletop lantern point light is unavailable");
            }
            // Measured relative to the prefab root, which the copy's root reproduces, so the light
            // sits at the same spot inside the copied lamp.
            Vector3 bulb = native.transform.InverseTransformPoint(nativeBulb.position);
            Light light = AirshipModels.AddLight(lamp, "MA_DeckTableLanternLight" + index, bulb, 6.5f, 2.1f);
            light.color = sourceLight.color;
            var mount = lamp.gameObject.AddComponent<AirshipLampMount>();
            mount.Lamp = light;
            mount.Fixture = lamp;
            mount.SourceGeometry = model.Find("MA_Rigging");
            mount.TabletopFixture = true;
            mount.TableIndex = index;
            mount.AttachmentInModel = footOn4mPad;
            mount.HookInModel = footOn4mPad;
            mount.BulbInModel = model.InverseTransformPoint(light.transform.position);
            // Passing false takes the bounds of every copied mesh, not just glowing ones, so this
            // box covers the whole lamp.
            mount.EmissiveBoundsInModel = BoundsRelativeTo(model, lamp.GetComponentsInChildren<MeshRenderer>(true), false);
            // The set removes materials shared between renderers and skips empty slots; all of
            // them become EmissiveMaterials, and AirshipLighting keeps only those with emission
            // color properties.
            var materials = new HashSet<Material>();
            foreach (var renderer in lamp.GetComponentsInChildren<MeshRenderer>(true))
            {
                foreach (var material in renderer.sharedMaterials)
                {
                    if (material)
                    {
                        materials.Add(material);
                    }
                }
            }
            mount.EmissiveMaterials = new List<Material>(materials).ToArray();
            mount.FixtureSource = NativeTablePrefab;
            mount.BulbOrigin = "Original native tabletop point light inside the standing Dvergr lantern";
            mount.MountProof = "Flat native base enters the retained circular iron pad by 8 mm at high LOD, covering the small native pad-height difference in both LODs; original round lamp body removed";
            LogMount(mount);
            return light;
        }
        /// <summary>
        /// Hangs a copied pendant prefab so its hanger top enters PendantEmbed above the bow or
        /// stern attachment. For the bow, hookMount y is -0.79431 and the root lands at about
        /// (0.00095, -1.22562, 4.19689), because 0.663551 × 0.65 ≈ 0.43131 is subtracted in y.
        /// </summary>
        internal static Light Native(Transform model, PrototypeVisualResources owner, bool bow)
        {
            Vector3 attachment = bow ? BowAttachment : SternAttachment;
            Vector3 hookMount = attachment + Vector3.up * PendantEmbed;
            Vector3 localPosition = hookMount - NativeHangerTop * PendantScale;
            Transform lamp = AirshipNativeDecor.Copy(model, owner, NativePendantPrefab, bow ? "MA_NativeBowLantern" : "MA_NativeSternLantern", localPosition, Quaternion.identity, PendantScale);
            if (!lamp)
            {
                throw new InvalidOperationException("Native standalone Dvergr lantern item is unavailable");
            }
            var native = Jotunn.Managers.PrefabManager.Instance.GetPrefab(NativePendantPrefab);
            // The copied renderers get the materials of the prefab's equipped-item renderer
            // instead of their own, so every copied renderer must have the same slot count as that
            // renderer.
            Transform equippedItem = native.transform.Find("attach/equiped/default");
            MeshRenderer sourceEmission = equippedItem ? equippedItem.GetComponent<MeshRenderer>() : null;
            Transform nativeBulb = native.transform.Find("default/Point Light");
            if (!sourceEmission || !nativeBulb)
            {
                throw new InvalidOperationException("Native equipped Dvergr lantern material or bulb is unavailable");
            }
            // One owned copy per source material, shared by all copied renderers, so the lighting
            // switch changes each glowing material once.
            var materialCopies = new Dictionary<Material, Material>();
            foreach (MeshRenderer renderer in lamp.GetComponentsInChildren<MeshRenderer>(true))
            {
                // Unity's sharedMaterials getter returns a new array, so overwriting entries below
                // leaves the prefab's renderer untouched.
                Material[] nativeSlots = sourceEmission.sharedMaterials;
                if (nativeSlots.Length != renderer.sharedMaterials.Length)
                {
                    throw new InvalidOperationException("Standalone lantern material slots differ from the equipped native item");
                }
                for (int slot = 0; slot < nativeSlots.Length; slot++)
                {
                    Material source = nativeSlots[slot];
                    if (!source)
                    {
                        throw new InvalidOperationException("Native standalone lantern material is missing");
                    }
                    if (!materialCopies.TryGetValue(source, out Material owned))
                    {
                        // Noise properties are zeroed only where the shader has them, while the
                        // vertex-noise keyword is disabled regardless.
                        owned = owner.Own(new Material(source));
                        owned.name = "MA_Decor_Pendant_" + source.name;
                        NativeAirshipMaterials.ConfigureMovingMaterial(owned);
                        if (owned.HasProperty("_ValueNoise"))
                        {
                            owned.SetFloat("_ValueNoise", 0f);
                        }
                        if (owned.HasProperty("_ValueNoiseVertex"))
                        {
                            owned.SetFloat("_ValueNoiseVertex", 0f);
                        }
                        owned.DisableKeyword("_VALUENOISEVERTEX_ON");
                        materialCopies.Add(source, owned);
                    }
                    nativeSlots[slot] = owned;
                }
                renderer.sharedMaterials = nativeSlots;
            }
            // Taken after the material swap and over all copied meshes, as with Table.
            Bounds emissive = BoundsRelativeTo(model, lamp.GetComponentsInChildren<MeshRenderer>(true), false);
            Vector3 bulb = native.transform.InverseTransformPoint(nativeBulb.position);
            Light light = AirshipModels.AddLight(lamp, bow ? "MA_BowLanternLight" : "MA_SternLanternLight", bulb, 6.5f, 2.2f);
            var mount = lamp.gameObject.AddComponent<AirshipLampMount>();
            mount.Lamp = light;
            mount.Fixture = lamp;
            mount.SourceGeometry = model.Find("MA_Static");
            mount.AttachmentInModel = attachment;
            // Recomputed through the copy's transform, so it reflects the scale and placement
            // actually applied.
            mount.HookInModel = model.InverseTransformPoint(lamp.TransformPoint(NativeHangerTop));
            mount.BulbInModel = model.InverseTransformPoint(light.transform.position);
            mount.EmissiveBoundsInModel = emissive;
            mount.EmissiveMaterials = new List<Material>(materialCopies.Values).ToArray();
            mount.FixtureSource = NativePendantPrefab;
            mount.BulbOrigin = "Original standalone native lantern bulb position, with owned equipped-item emission material";
            mount.MountProof = "Original upper handle directly enters the underside of an existing ship protrusion by 12 mm; no added support, wall plate or side bracket";
            LogMount(mount);
            return light;
        }

        /// <summary>
        /// Moves the eight corners of each mesh's local bounds into space and encloses them, giving
        /// an axis-aligned box in that space that still covers rotated meshes. Renderers without a
        /// mesh are skipped, and onlyEmission drops those HasEmission rejects; if nothing is left
        /// it throws.
        /// </summary>
        private static Bounds BoundsRelativeTo(Transform space, MeshRenderer[] renderers, bool onlyEmission)
        {
            Bounds result = default;
            bool found = false;
            foreach (var renderer in renderers)
            {
                if (onlyEmission && !HasEmission(renderer))
                {
                    continue;
                }
                var filter = renderer.GetComponent<MeshFilter>();
                if (!filter || !filter.sharedMesh)
                {
                    continue;
                }
                Bounds b = filter.sharedMesh.bounds;
                // Each loop yields -1 and +1, so the three together visit all eight corners of the
                // box.
                for (int xi = -1; xi <= 1; xi += 2)
                for (int yi = -1; yi <= 1; yi += 2)
                for (int zi = -1; zi <= 1; zi += 2)
                {
                    Vector3 local = space.InverseTransformPoint(renderer.transform.TransformPoint(
                        b.center + Vector3.Scale(b.extents, new Vector3(xi, yi, zi))));
                    if (!found)
                    {
                        result = new Bounds(local, Vector3.zero);
                        found = true;
                    }
                    else
                    {
                        result.Encapsulate(local);
                    }
                }
            }
            if (!found)
            {
                throw new InvalidOperationException("Native lantern has no copied renderable meshes");
            }
            return result;
        }

        /// <summary>
        /// A material counts as glowing if either emission color has a channel above 0.001 or it
        /// has an emission texture; empty slots are ignored and the first match ends the search.
        /// </summary>
        private static bool HasEmission(Renderer renderer)
        {
            foreach (Material material in renderer.sharedMaterials)
            {
                if (!material)
                {
                    continue;
                }
                foreach (string property in new[] { "_EmissionColor", "_EmissiveColor" })
                {
                    if (material.HasProperty(property)
                        && material.GetColor(property).maxColorComponent > 0.001f)
                    {
                        return true;
                    }
                }
                if (material.HasProperty("_EmissionMap") && material.GetTexture("_EmissionMap"))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Unlike BoundsRelativeTo this uses renderer.bounds, which are world-space boxes; when no
        /// renderer glows, found stays false and the default bounds are returned.
        /// </summary>
        private static Bounds EmissiveBounds(Transform fixture, out bool found)
        {
            found = false;
            Bounds result = default;
            var renderers = fixture.GetComponentsInChildren<MeshRenderer>(true);
            foreach (var renderer in renderers)
            {
                if (!HasEmission(renderer))
                {
                    continue;
                }
                if (!found)
                {
                    result = renderer.bounds;
                    found = true;
                }
                else
                {
                    result.Encapsulate(renderer.bounds);
                }
            }
            return result;
        }

        /// <summary>
        /// Reads mount.Lamp.name, so the mount must have its light assigned first, as all three
        /// factories do.
        /// </summary>
        private static void LogMount(AirshipLampMount mount)
        {
            Plugin.Log.LogInfo("Mounted airship lamp: " + mount.Lamp.name
                + "; source=" + mount.FixtureSource
                + "; attachment=" + mount.AttachmentInModel
                + "; hook=" + mount.HookInModel
                + "; bulb=" + mount.BulbInModel
                + "; authored glass vertices=" + mount.AuthoredEmissiveVertices
                + "; " + mount.BulbOrigin);
        }
    }

    internal static class AirshipNativeDecor
    {
        /// <summary>
        /// Rebuilds the visible mesh parts of a prefab under a new root at the given local pose and
        /// uniform scale, copying only enabled, active, high-detail renderers and giving each
        /// distinct material one owned copy. Returns null with a warning when the prefab is not
        /// registered.
        /// </summary>
        internal static Transform Copy(
            Transform parent, PrototypeVisualResources owner,
            string prefabName, string name, Vector3 position,
            Quaternion rotation, float scale = 1f)
        {
            GameObject prefab = Jotunn.Managers.PrefabManager.Instance.GetPrefab(prefabName);
            if (!prefab)
            {
                Plugin.Log.LogWarning("Native airship decoration unavailable: " + prefabName);
                return null;
            }
            Transform root = new GameObject(name).transform;
            root.SetParent(parent, false);
            root.localPosition = position;
            root.localRotation = rotation;
            root.localScale = Vector3.one * scale;
            var copies = new Dictionary<Transform, Transform>();
            copies[prefab.transform] = root;
            var materials = new Dictionary<Material, Material>();
            var skippedRenderers = new HashSet<Renderer>();
            // Renderers that appear in a lower LOD but not in LOD 0 are skipped, so only the
            // high-detail version is copied; renderers outside any LOD group are kept.
            foreach (LODGroup group in prefab.GetComponentsInChildren<LODGroup>(true))
            {
                var lods = group.GetLODs();
                if (lods.Length == 0)
                {
                    continue;
                }
                var highDetail = new HashSet<Renderer>(lods[0].renderers);
                for (int lod = 1; lod < lods.Length; lod++)
                {
                    foreach (Renderer renderer in lods[lod].renderers)
                    {
                        if (!highDetail.Contains(renderer))
                        {
                            skippedRenderers.Add(renderer);
                        }
                    }
                }
            }
            foreach (MeshRenderer source in prefab.GetComponentsInChildren<MeshRenderer>(true))
            {
                var sourceFilter = source.GetComponent<MeshFilter>();
                if (!sourceFilter || !sourceFilter.sharedMesh || !source.enabled
                    || skippedRenderers.Contains(source))
                {
                    continue;
                }
                bool activeHierarchy = true;
                // Walks up to, but not including, the prefab root, so a renderer under any
                // inactive ancestor is skipped while the root's own active flag is not checked.
                for (Transform active = source.transform; active != prefab.transform;
                     active = active.parent)
                {
                    if (!active || !active.gameObject.activeSelf)
                    {
                        activeHierarchy = false;
                        break;
                    }
                }
                if (!activeHierarchy)
                {
                    continue;
                }
                // Creates any missing intermediate parents, so the copy keeps the prefab's
                // hierarchy offsets.
                Transform copied = CopyTransform(source.transform, prefab.transform, copies);
                var filter = copied.gameObject.AddComponent<MeshFilter>();
                filter.sharedMesh = sourceFilter.sharedMesh;
                var renderer = copied.gameObject.AddComponent<MeshRenderer>();
                // Empty slots are left empty; each non-empty one is replaced by the shared owned
                // copy from the dictionary.
                Material[] slots = source.sharedMaterials;
                for (int slot = 0; slot < slots.Length; slot++)
                {
                    Material native = slots[slot];
                    if (!native)
                    {
                        continue;
                    }
                    if (!materials.TryGetValue(native, out Material owned))
                    {
                        owned = owner.Own(new Material(native));
                        owned.name = "MA_Decor_" + native.name;
                        NativeAirshipMaterials.ConfigureMovingMaterial(owned);
                        if (owned.HasProperty("_ValueNoise"))
                        {
                            owned.SetFloat("_ValueNoise", 0f);
                        }
                        if (owned.HasProperty("_ValueNoiseVertex"))
                        {
                            owned.SetFloat("_ValueNoiseVertex", 0f);
                        }
                        owned.DisableKeyword("_VALUENOISEVERTEX_ON");
                        materials.Add(native, owned);
                    }
                    slots[slot] = owned;
                }
                renderer.sharedMaterials = slots;
                renderer.shadowCastingMode = ShadowCastingMode.On;
                renderer.receiveShadows = true;
            }
            return root;
        }

        /// <summary>
        /// Recursively copies the chain from source up to sourceRoot, copying local position,
        /// rotation and scale. The dictionary is seeded with the prefab root mapped to the new
        /// root, which ends the recursion there, and it lets siblings reuse an already copied
        /// parent.
        /// </summary>
        private static Transform CopyTransform(
            Transform source, Transform sourceRoot,
            Dictionary<Transform, Transform> copies)
        {
            if (copies.TryGetValue(source, out Transform copy))
            {
                return copy;
            }
            Transform parent = CopyTransform(source.parent, sourceRoot, copies);
            copy = new GameObject(source.name).transform;
            copy.SetParent(parent, false);
            copy.localPosition = source.localPosition;
            copy.localRotation = source.localRotation;
            copy.localScale = source.localScale;
            copies.Add(source, copy);
            return copy;
        }
    }
}
