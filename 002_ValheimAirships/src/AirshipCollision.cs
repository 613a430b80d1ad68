/*
 * Loads collision meshes from an embedded binary resource, caches them by asset name, and attaches
 * each one as a convex MeshCollider child of a given root. Create parses and validates the stream
 * only on the first request for an asset, and adds it to the shared cache only after every check
 * passes; later calls reuse the cached meshes. ReleaseCache destroys and forgets all cached
 * meshes. ConfigureBowUseSurface separately moves an existing bow hold child onto the
 * piece_nonsolid layer, throwing if its parts are missing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Airships.Core;

namespace ValheimAirships
{
    internal static class AirshipCollision
    {
        /// <summary>
        /// A key is added only after a full successful parse, so a failed load leaves no entry and
        /// the next call tries again.
        /// </summary>
        private static readonly Dictionary<string, List<Mesh>> assets = new Dictionary<string, List<Mesh>>();

        internal static void Create(Transform root, Vector3 offset, string asset = "strannik")
        {
            if (!assets.TryGetValue(asset, out var meshes))
            {
                meshes = new List<Mesh>();
                try
                {
                    // For the default asset this resolves to
                    // "ValheimAirships.Models.strannik.vacoll".
                    using var s = typeof(Plugin).Assembly.GetManifestResourceStream("ValheimAirships.Models." + asset + ".vacoll");
                    if (s == null) throw new FileNotFoundException("Missing authored collision meshes");
                    using var r = new BinaryReader(s);
                    if (new string(r.ReadChars(4)) != "MAC1") throw new InvalidDataException("Invalid collision asset header");
                    // The checked block makes the uint-to-int casts throw OverflowException for
                    // values above int.MaxValue instead of wrapping to negatives, and the catch
                    // below then cleans up.
                    checked
                    {
                        var meshCount = (int)r.ReadUInt32();
                        // Any asset may hold 1 to 256 meshes, but "strannik" must hold exactly 80.
                        if (meshCount < 1 || meshCount > 256 || (asset == "strannik" && meshCount != 80)) throw new InvalidDataException("Invalid collision asset count");
                        var names = new HashSet<string>();
                        for (int m = 0; m < meshCount; m++)
                        {
                            var nameLength = (int)r.ReadUInt32();
                            if (nameLength < 1 || nameLength > 96) throw new InvalidDataException("Collision name length");
                            var meshName = new string(r.ReadChars(nameLength));
                            // Names must be unique within one asset, since each becomes the child
                            // object name "MA_" plus the name.
                            if (!names.Add(meshName)) throw new InvalidDataException("Duplicate collision name");
                            var vertexCount = (int)r.ReadUInt32();
                            var triangleIndexCount = (int)r.ReadUInt32();
                            // Each mesh needs 4 to 255 vertices and 12 to 1530 indices (4 to 510
                            // triangles), and the index count must be a multiple of 3.
                            if (vertexCount < 4 || vertexCount > 255 || triangleIndexCount < 12 || triangleIndexCount > 1530 || (triangleIndexCount % 3) != 0) throw new InvalidDataException("Collision complexity");
                            var vertices = new Vector3[vertexCount];
                            var triangles = new int[triangleIndexCount];
                            for (int i = 0; i < vertexCount; i++)
                            {
                                vertices[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                                // Rejects non-finite coordinates and any point more than 30 units
                                // from the mesh origin.
                                if (!Rules.Finite(vertices[i].x) || !Rules.Finite(vertices[i].y) || !Rules.Finite(vertices[i].z) || vertices[i].magnitude > 30f) throw new InvalidDataException("Collision position");
                            }

                            for (int i = 0; i < triangleIndexCount; i++)
                            {
                                triangles[i] = (int)r.ReadUInt32();
                                // The checked cast already rules out negative indices, so only the
                                // upper bound is tested.
                                if (triangles[i] >= vertexCount) throw new InvalidDataException("Collision index");
                            }

                            var mesh = new Mesh { name = "MA_" + meshName };
                            mesh.vertices = vertices;
                            mesh.triangles = triangles;
                            mesh.RecalculateBounds();
                            meshes.Add(mesh);
                        }

                        // The stream must be read to its exact end, so any trailing bytes reject
                        // the asset.
                        if (s.Position != s.Length) throw new InvalidDataException("Trailing collision data");
                    }
                    assets.Add(asset, meshes);
                }
                catch
                {
                    // Destroys the meshes built before the failure, then rethrows so the caller
                    // still sees the error.
                    foreach (var mesh in meshes) if (mesh) UnityEngine.Object.Destroy(mesh);
                    throw;
                }
            }

            for (int i = 0; i < meshes.Count; i++)
            {
                // Each child shares the same offset and uses the cached mesh itself, so no mesh
                // data is copied per root.
                var part = new GameObject(meshes[i].name);
                part.transform.SetParent(root, false);
                part.transform.localPosition = offset;
                part.layer = LayerMask.NameToLayer("piece");
                var collider = part.AddComponent<MeshCollider>();
                collider.sharedMesh = meshes[i];
                collider.convex = true;
            }
            Plugin.Log.LogInfo(asset + " collision: " + meshes.Count + " authored convex proxies");
        }

        internal static void ReleaseCache()
        {
            foreach (var meshes in assets.Values)
                foreach (var mesh in meshes) if (mesh) UnityEngine.Object.Destroy(mesh);
            assets.Clear();
        }

        internal static void ConfigureBowUseSurface(Transform root)
        {
            // Keep the native Pull Bow affordance while leaving the remainder
            // of the deck as a physical collision hull.
            var hold = root.Find("MA_BowHold");
            var point = hold ? hold.GetComponent<AirshipPassengerPoint>() : null;
            var trigger = hold ? hold.GetComponent<BoxCollider>() : null;
            int affordance = LayerMask.NameToLayer("piece_nonsolid");
            // NameToLayer returns -1 for an undefined layer name, which this check rejects along
            // with a missing hold, a hold without a Bow passenger point, or a hold without a
            // BoxCollider.
            if (!point || !point.Bow || !trigger || affordance < 0)
                throw new InvalidOperationException("Caravan bow interaction surface is unavailable");
            hold.gameObject.layer = affordance;
            // The diagnostic line is logged only when the process was started with the smoke-test
            // argument.
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-airships-smoke-test") >= 0)
                Plugin.Log.LogInfo("BOW USE SURFACE: " + root.name + "; layer=piece_nonsolid; enabled=" + trigger.enabled + "; trigger=" + trigger.isTrigger + "; characterIgnored=" + Physics.GetIgnoreLayerCollision(affordance, LayerMask.NameToLayer("character")) + "; native attachment and physical hull preserved");
        }
    }
}
