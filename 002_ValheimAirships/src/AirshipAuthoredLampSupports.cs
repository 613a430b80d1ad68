/*
 * Builds timber and metal support boxes under some lantern mounts of a ship model, and records
 * each support on its mount. Create scans every AirshipLampMount under the model. It keeps only
 * authored or tabletop fixtures that match one of three placements: a cabin wall mount, a mid-deck
 * pedestal or a stern outrigger. For each match it fills an AirshipAuthoredLampSupport on the
 * mount's own GameObject with points, normals and sizes. Box makes each visible part as a
 * collider-free cube parented to the model, so all coordinates here are model-local. The lantern's
 * bulb and glass positions are read and stored but never moved.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimAirships
{
    // Fixed wood support and metal hardware added beneath an authored lantern mount.
    internal sealed class AirshipAuthoredLampSupport : MonoBehaviour
    {
        /// <summary>
        /// Kind is one of "CabinWallSpacer", "MidDeckPedestal" or "SternOutrigger". WoodPart and
        /// FixturePart are keys into the node dictionary given to Create, and they are resolved
        /// into WoodGeometry and FixtureGeometry.
        /// </summary>
        internal string Kind;
        internal string WoodPart;
        internal string FixturePart;
        internal Transform ModelRoot;
        /// <summary>
        /// The timber cube, which is also the first entry of Hardware.
        /// </summary>
        internal Transform CoreBox;
        internal Transform WoodGeometry;
        internal Transform FixtureGeometry;
        /// <summary>
        /// These points and directions share the boxes' model-local space, since both are built
        /// from the mount's bulb position. Anchor, normal and wood-along describe the wood side of
        /// the timber; the Contact fields describe the fixture side.
        /// </summary>
        internal Vector3 AnchorInModel;
        internal Vector3 ContactInModel;
        internal Vector3 NormalInModel;
        internal Vector3 WoodAlongInModel;
        internal Vector3 ContactNormalInModel;
        internal Vector3 ContactAlongInModel;
        /// <summary>
        /// Defaults set in Create are 0.04 by 0.06, 0.03 by 0.03, 0.03 and 0.025; the cabin case
        /// overrides all but the wood embed depth.
        /// </summary>
        internal Vector2 WoodHalfSize;
        internal Vector2 ContactHalfSize;
        internal float WoodEmbedDepth;
        internal float ContactEmbedDepth;
        /// <summary>
        /// Bulb and glass centre as they were when the support was created.
        /// </summary>
        internal Vector3 OriginalBulbInModel;
        internal Vector3 OriginalGlassCenterInModel;
        internal AirshipLampMount Mount;
        /// <summary>
        /// Every box made for this support: the timber first, then any metal bands.
        /// </summary>
        internal Transform[] Hardware;
    }

    /// <summary>
    /// Create can safely run again on the same model, because mounts that already carry a support
    /// are skipped.
    /// </summary>
    internal static class AirshipAuthoredLampSupports
    {
        // Uses the Caravan's authored model nodes; only authored or tabletop fixtures get a support.
        internal static void Create(Transform model, Airships.Core.ModelData data,
            Dictionary<string, Transform> nodes, Material wood, Material metal)
        {
            // All four nodes are required because the support kinds look up their wood and fixture
            // parts by these keys. A missing one aborts the whole pass instead of producing a
            // partial set.
            if (data == null || !nodes.ContainsKey("Static") || !nodes.ContainsKey("Cabin")
                || !nodes.ContainsKey("Interior") || !nodes.ContainsKey("Rigging"))
                throw new InvalidOperationException("Authored Caravan support geometry is unavailable");
            // Inactive children are included, so mounts on disabled objects also get supports.
            AirshipLampMount[] mounts = model.GetComponentsInChildren<AirshipLampMount>(true);
            foreach (AirshipLampMount mount in mounts)
            {
                if (!mount.AuthoredFixture && !mount.TabletopFixture) continue;
                if (mount.GetComponent<AirshipAuthoredLampSupport>()) continue;
                Vector3 bulb = mount.BulbInModel;
                // Mathf.Sign returns 1 for zero, so a bulb exactly on the centreline is labelled
                // Starboard.
                float side = Mathf.Sign(bulb.x);
                // A cabin mount is recognised by reference: the mount's source geometry must be
                // the very Interior node.
                bool isCabinMount = mount.SourceGeometry == nodes["Interior"];
                // Outside the cabin, the bulb must lie within 0.02 of a fixed position mirrored in
                // x. For example, a bulb at (-2.95, y, -4.63) gives |2.95-2.94| = 0.01 and
                // |-4.63+4.6375| = 0.0075, so it becomes a port pedestal.
                bool isPedestalMount = !isCabinMount
                    && Mathf.Abs(Mathf.Abs(bulb.x) - 2.94f) < 0.02f
                    && Mathf.Abs(bulb.z + 4.6375f) < 0.02f;
                bool isSternOutriggerMount = !isCabinMount
                    && Mathf.Abs(Mathf.Abs(bulb.x) - 3.85f) < 0.02f
                    && Mathf.Abs(bulb.z + 11.2f) < 0.02f;
                // Any other mount, including a tabletop fixture elsewhere, gets no component at
                // all.
                if (!isCabinMount && !isPedestalMount && !isSternOutriggerMount) continue;
                AirshipAuthoredLampSupport support =
                    mount.gameObject.AddComponent<AirshipAuthoredLampSupport>();
                support.Mount = mount;
                support.ModelRoot = model;
                support.OriginalBulbInModel = bulb;
                support.OriginalGlassCenterInModel = mount.EmissiveBoundsInModel.center;
                support.ContactEmbedDepth = 0.025f;
                support.WoodEmbedDepth = 0.03f;
                support.WoodHalfSize = new Vector2(0.04f, 0.06f);
                support.ContactHalfSize = new Vector2(0.03f, 0.03f);
                List<Transform> hardware = new List<Transform>();

                Vector3 woodCenter;
                Vector3 woodSize;
                string sideLabel = side < 0f ? "Port" : "Starboard";
                if (isCabinMount)
                {
                    support.Kind = "CabinWallSpacer";
                    support.WoodPart = "Cabin";
                    support.FixturePart = "Interior";
                    // The spacer sits a fixed distance from the centreline on the bulb's side,
                    // 0.005 below the bulb. Its wood normal points toward the centreline, and its
                    // contact normal points back out toward the anchor at side * 2.3.
                    woodCenter = new Vector3(side * 2.2875f, bulb.y - 0.005f, bulb.z);
                    woodSize = new Vector3(0.125f, 0.3f, 0.18f);
                    support.AnchorInModel = new Vector3(side * 2.3f, woodCenter.y, bulb.z);
                    support.NormalInModel = Vector3.left * side;
                    support.WoodAlongInModel = Vector3.up;
                    support.ContactInModel = new Vector3(side * 2.2475f, woodCenter.y, bulb.z);
                    support.ContactNormalInModel = Vector3.right * side;
                    support.ContactAlongInModel = Vector3.up;
                    support.WoodHalfSize = new Vector2(0.05f, 0.09f);
                    support.ContactHalfSize = new Vector2(0.05f, 0.09f);
                    support.ContactEmbedDepth = 0.02f;
                }
                else if (isPedestalMount)
                {
                    support.Kind = "MidDeckPedestal";
                    support.WoodPart = "Static";
                    support.FixturePart = "Rigging";
                    // The post has centre y 0.15 and height 0.42, so it spans y -0.06 to 0.36
                    // under the bulb. Its anchor lies on the y = 0 plane, and its contact at 0.28
                    // faces down.
                    woodCenter = new Vector3(bulb.x, 0.15f, bulb.z);
                    woodSize = new Vector3(0.18f, 0.42f, 0.18f);
                    support.AnchorInModel = new Vector3(side * 2.9f, 0f, bulb.z);
                    support.NormalInModel = Vector3.up;
                    support.WoodAlongInModel = Vector3.forward;
                    support.ContactInModel = new Vector3(bulb.x, 0.28f, bulb.z);
                    support.ContactNormalInModel = Vector3.down;
                    support.ContactAlongInModel = Vector3.forward;
                }
                else
                {
                    support.Kind = "SternOutrigger";
                    support.WoodPart = "Static";
                    support.FixturePart = "Rigging";
                    // This timber runs along x: centre side * 3.69 with length 0.42 spans 3.48 to
                    // 3.90 from the centreline. Its anchor at side * 3.556113 faces outward.
                    woodCenter = new Vector3(side * 3.69f, 0.28f, bulb.z);
                    woodSize = new Vector3(0.42f, 0.16f, 0.18f);
                    support.AnchorInModel = new Vector3(side * 3.556113f, 0.28f, bulb.z);
                    support.NormalInModel = Vector3.right * side;
                    support.WoodAlongInModel = Vector3.up;
                    support.ContactInModel = new Vector3(bulb.x, 0.28f, bulb.z);
                    support.ContactNormalInModel = Vector3.down;
                    support.ContactAlongInModel = Vector3.forward;
                }
                support.WoodGeometry = nodes[support.WoodPart];
                support.FixtureGeometry = nodes[support.FixturePart];
                // Names combine kind and side, for example
                // "MA_AuthoredLantern_MidDeckPedestal_Port_Timber".
                string prefix = "MA_AuthoredLantern_" + support.Kind + "_" + sideLabel;
                support.CoreBox = Box(model, prefix + "_Timber",
                    woodCenter, woodSize, wood);
                hardware.Add(support.CoreBox);
                // The pedestal gets a metal band at its foot and another at its top.
                if (isPedestalMount)
                {
                    // Bands at y 0.025 and 0.315 lie within the post's span and are 0.015 wider
                    // than it on both horizontal axes, so they show around it.
                    foreach (float ringY in new[] { 0.025f, 0.315f })
                    {
                        hardware.Add(Box(model, prefix + "_Band",
                            new Vector3(bulb.x, ringY, bulb.z), new Vector3(0.195f, 0.035f, 0.195f),
                            metal));
                    }
                }
                // Two metal bands around the outrigger timber.
                if (isSternOutriggerMount)
                {
                    // Bands at 3.55 and 3.81 from the centreline fall inside the timber's 3.48 to
                    // 3.90 span and are slightly taller and deeper than it.
                    foreach (float center in new[] { 3.55f, 3.81f })
                    {
                        hardware.Add(Box(model, prefix + "_Band",
                            new Vector3(side * center, 0.28f, bulb.z),
                            new Vector3(0.035f, 0.175f, 0.195f), metal));
                    }
                }
                support.Hardware = hardware.ToArray();

                // The log line is written only when the process was started with the smoke-test
                // argument; the command line is searched again for each support.
                if (Array.IndexOf(Environment.GetCommandLineArgs(), "-airships-smoke-test") >= 0)
                    Plugin.Log.LogInfo("AUTHORED LAMP SUPPORT: " + support.Kind +
                        "; wood=" + support.WoodPart + "; anchor=" + support.AnchorInModel +
                        "; fixture=" + support.FixturePart + "; contact=" + support.ContactInModel +
                        "; timberCenter=" + woodCenter + "; timberSize=" + woodSize +
                        "; light/glass unchanged=" + bulb);
            }
        }

        /// <summary>
        /// Creates a unit cube scaled to size and placed at center in the parent's local space,
        /// sharing the given material.
        /// </summary>
        private static Transform Box(Transform parent, string name, Vector3 center, Vector3 size,
            Material material)
        {
            GameObject box = GameObject.CreatePrimitive(PrimitiveType.Cube);
            box.name = name;
            box.transform.SetParent(parent, false);
            box.transform.localPosition = center;
            box.transform.localScale = size;
            box.GetComponent<Renderer>().sharedMaterial = material;
            UnityEngine.Collider boxCollider = box.GetComponent<UnityEngine.Collider>();
            // Destroy only takes effect at the end of the frame, so the collider is disabled first
            // to keep it out of physics queries until then; these boxes are purely visual.
            boxCollider.enabled = false;
            UnityEngine.Object.Destroy(boxCollider);
            return box.transform;
        }
    }
}
