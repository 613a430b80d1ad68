/*
 * Runs in-game smoke checks on airship lamp fixtures and on the suppression of sail visuals
 * inherited from the Karve prefab. CheckMountedLamps checks mount counts and lamp ownership. For
 * small ships it passes each mount to ProbePendantContact, which splits the pendant mesh into
 * handle and body with a union-find (PendantRoot/PendantUnion) and tests both against the embedded
 * ship model using ray, segment and point-triangle helpers. The ship is then moved and tilted to
 * confirm lamps follow it, and its pose is restored in a finally block. CheckLegacySailRemoval
 * records per-boat state in legacySailStates, which CheckLegacySailRemovalAfterFlight reads later,
 * so the first must run before the second for the same boat.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Airships.Core;
using Jotunn.Managers;
using UnityEngine;

namespace ValheimAirships
{
    internal sealed partial class LocalSmokeChecks : MonoBehaviour
    {
        /// <summary>
        /// Coroutine that reports every result through Check rather than stopping early, so one
        /// failed condition still lets the later checks run and log.
        /// </summary>
        private IEnumerator CheckMountedLamps(GameObject boat, AirshipVisualRig rig, AirshipLighting lighting, AirshipDefinition definition)
        {
            AirshipLampMount[] mounts = rig.GetComponentsInChildren<AirshipLampMount>(true);
            // Large ships need exactly 10 mounts and others exactly 2; each mount must also have
            // its lamp, fixture and source geometry set.
            bool complete = mounts.Length == (definition.Large ? 10 : 2);
            complete = complete && mounts.All(m => m.Lamp && m.Fixture && m.SourceGeometry);
            // Distinct lamps plus each lighting lamp matched by exactly one mount makes the
            // mount-to-lamp mapping one-to-one, so no light exists without a visible fixture.
            complete = complete && mounts.Select(m => m.Lamp).Distinct().Count() == mounts.Length &&
                lighting.Lamps.All(l => mounts.Count(m => m.Lamp == l) == 1);
            // The single DeckLight reference must be the first entry of DeckLights rather than a
            // separate light of its own.
            complete = complete && rig.DeckLight == rig.DeckLights[0];
            Check(complete, definition.Name + " every work light belongs to exactly one visible fixture, with no invisible centre light");
            // The lamp position, taken into rig space, must lie within 1 cm of the mount's
            // recorded bulb point, and that point must sit inside the fixture's emissive bounds.
            Check(mounts.All(m => Vector3.Distance(
                              rig.transform.InverseTransformPoint(m.Lamp.transform.position), m.BulbInModel) < 0.01f &&
                      m.EmissiveBoundsInModel.Contains(m.BulbInModel)), definition.Name +
                  " actual light sources are inside the actual visible lantern enclosures");
            if (definition.Large)
            {
                // Of the ten large-ship mounts, 8 must be tabletop-only and 2 authored-only with
                // at least 12 emissive vertices, and no child named as a native cabin lantern may
                // remain under the rig.
                Check(mounts.Count(m => m.TabletopFixture && !m.AuthoredFixture) == 8 &&
                      mounts.Count(m => m.AuthoredFixture && !m.TabletopFixture && m.AuthoredEmissiveVertices >= 12) == 2 &&
                      rig.DeckLights.Length == 8 && rig.CabinLights.Length == 2 &&
                      !rig.transform.Find("MA_NativeCabinLantern0") && !rig.transform.Find("MA_NativeCabinLantern1"),
                    definition.Name + " eight native tabletop deck lamps and two authored cabin lamps have no duplicate fixtures");
                // The table lamp checks run as a nested step before the shared emission and
                // movement checks below.
                yield return this.CheckTableLamps(rig, definition);
            }
            else
            {
                bool meshesOk = true;
                bool bodiesClear = true;
                // Both LOD assets are read from embedded resources, and every mount is probed
                // against each one, so a pendant must fit in both detail levels.
                foreach (string file in new[] { "strannik.vamesh", "strannik_lod1.vamesh" })
                {
                    ModelData data;
                    using (Stream stream = typeof(Plugin).Assembly.GetManifestResourceStream(
                               "ValheimAirships.Models." + file)) data = ModelData.Read(stream);
                    // First throws if the model has no part named "Static", which would end this
                    // coroutine.
                    ModelPart source = data.Parts.First(p => p.Name == "Static");
                    foreach (AirshipLampMount mount in mounts)
                    {
                        bool clear;
                        // The probe call sits left of the && so it runs and logs for every mount
                        // even after an earlier mount has failed.
                        meshesOk = ProbePendantContact(mount, source, file, out clear) && meshesOk;
                        bodiesClear = clear && bodiesClear;
                    }
                }
                // Besides the probes passing, one attachment must be past z > 3 and another past z
                // < -3 in model space, so one pendant hangs at each end of the ship.
                Check(meshesOk && mounts.Any(m => m.AttachmentInModel.z > 3f) &&
                      mounts.Any(m => m.AttachmentInModel.z < -3f),
                    definition.Name + " actual native pendant handles enter existing bow and stern wood across 25 underside probes in each LOD");
                Check(bodiesClear, definition.Name + " complete pendant bodies including upper lids clear real ship surfaces in both LODs");
                // If the stock "Lantern" prefab is missing, an empty mesh array is used, so the
                // shared-mesh condition below fails instead of throwing.
                GameObject stock = PrefabManager.Instance.GetPrefab("Lantern");
                MeshFilter[] stockMeshes = stock ? stock.GetComponentsInChildren<MeshFilter>(true) : new MeshFilter[0];
                string[] oldParts = { "SaddleTop", "SaddleOuterSide", "SaddleInnerSide", "SaddleBottom",
                    "TimberLanternCarrier", "LanternBracketUpright", "LanternBracketArm", "LanternHangingHook",
                    "MA_BowLanternMount", "MA_SternLanternMount" };
                // Each fixture needs exactly one mesh, with 302 vertices and the very same shared
                // mesh as the stock lantern. None of the listed bracket or carrier names may
                // appear anywhere in the rig.
                Check(mounts.All(m => m.FixtureSource == "Lantern" && m.Fixture &&
                          m.Fixture.GetComponentsInChildren<MeshFilter>(true).Length == 1 &&
                          m.Fixture.GetComponentsInChildren<MeshFilter>(true).Any(mesh =>
                              mesh.sharedMesh && mesh.sharedMesh.vertexCount == 302 &&
                              stockMeshes.Any(native => native.sharedMesh == mesh.sharedMesh))) &&
                      !rig.GetComponentsInChildren<Transform>(true).Any(t => oldParts.Contains(t.name)), definition.Name +
                    " standalone native Dvergr pendant meshes have no wall brackets or added support posts");
            }
            // Emission must be driven through materials the lighting owns. Hull, wood and
            // engine-glow materials are excluded, so switching lamps cannot change those surfaces.
            Check(lighting.EmissionPropertyCount > 0 && lighting.EmissionsMatch(lighting.IsOn) &&
                lighting.ControlledMaterials.Length > 0 && !lighting.ControlledMaterials.Contains(rig.NativeHullMaterial) &&
                !lighting.ControlledMaterials.Contains(rig.NativeWoodMaterial) &&
                !lighting.ControlledMaterials.Intersect(rig.EngineGlowMaterials).Any(), definition.Name +
                " fixture emission uses exact owned materials separately from engines and native shared donors");

            // The pose of both the transform and the rigidbody is recorded so the move below can
            // be fully undone.
            Rigidbody body = boat.GetComponent<Rigidbody>();
            Vector3 originalBoatPosition = boat.transform.position;
            Vector3 originalBodyPosition = body.position;
            Quaternion originalBoatRotation = boat.transform.rotation;
            Quaternion originalBodyRotation = body.rotation;
            // Lamp and fixture positions are stored in boat-local space before the move, so they
            // can be projected back through the moved transform afterwards.
            Vector3[] localBulbs = mounts.Select(m => boat.transform.InverseTransformPoint(m.Lamp.transform.position)).ToArray();
            Vector3[] localFixtures = mounts.Select(m => boat.transform.InverseTransformPoint(m.Fixture.position)).ToArray();
            try
            {
                // Shifts the ship by (2, 1, -3) and tilts it by (8, 37, -6) degrees, applied on
                // top of its current rotation.
                boat.transform.SetPositionAndRotation(
                    originalBoatPosition + new Vector3(2f, 1f, -3f),
                    Quaternion.Euler(8f, 37f, -6f) * originalBoatRotation);
                // SyncTransforms pushes the transform change into physics before positions are
                // read back.
                Physics.SyncTransforms();
                // A lamp or fixture that is not carried by the ship would sit away from its
                // projected local point; each must stay within 2 mm.
                Check(mounts.Select((m, i) => Vector3.Distance(
                          boat.transform.TransformPoint(localBulbs[i]), m.Lamp.transform.position) < 0.002f &&
                      Vector3.Distance(boat.transform.TransformPoint(localFixtures[i]), m.Fixture.position) < 0.002f)
                          .All(v => v), definition.Name +
                    " all visible lanterns and light sources follow a translated and tilted ship together");
            }
            finally
            {
                // Body and transform are both restored inside finally, so the ship returns to its
                // pose even if a check throws.
                body.position = originalBodyPosition;
                body.rotation = originalBodyRotation;
                boat.transform.SetPositionAndRotation(originalBoatPosition, originalBoatRotation);
                Physics.SyncTransforms();
            }
        }

        /// <summary>
        /// Returns true when the pendant's 30-vertex handle enters wood at all 25 probes and
        /// matches the mount's hook point. The separate out flag reports whether the 272-vertex
        /// body stays clear of the ship surfaces.
        /// </summary>
        private static bool ProbePendantContact(AirshipLampMount mount, ModelPart source, string file, out bool clear)
        {
            // clear starts false so every early return also reports the body as not clear.
            clear = false;
            if (!mount.Fixture || !mount.SourceGeometry) return false;
            MeshFilter[] meshes = mount.Fixture.GetComponentsInChildren<MeshFilter>(true);
            // The mesh must be readable for its vertices and triangles to be copied out below.
            if (meshes.Length != 1 || !meshes[0].sharedMesh || !meshes[0].sharedMesh.isReadable) return false;
            MeshFilter meshFilter = meshes[0];
            Mesh mesh = meshFilter.sharedMesh;
            Vector3[] rigVertices = mesh.vertices;
            int[] rigTriangles = mesh.triangles;
            // 302 vertices matches the stock lantern mesh; any other mesh is rejected before
            // indexing assumptions are made.
            if (rigVertices.Length != 302) return false;
            Vector3[] geometry = new Vector3[rigVertices.Length];
            Vector3[] fixtureVertices = new Vector3[rigVertices.Length];
            int[] parent = new int[rigVertices.Length];
            int hook = 0;
            for (int i = 0; i < rigVertices.Length; i++)
            {
                parent[i] = i;
                // Each vertex goes to world space, then into SourceGeometry space (the frame the
                // model data uses) for probing, and into fixture space to find the top.
                Vector3 world = meshFilter.transform.TransformPoint(rigVertices[i]);
                geometry[i] = mount.SourceGeometry.InverseTransformPoint(world);
                fixtureVertices[i] = mount.Fixture.InverseTransformPoint(world);
                // The hook is the highest vertex in fixture space; on a tie the earliest index is
                // kept because the comparison is strict.
                if (fixtureVertices[i].y > fixtureVertices[hook].y) hook = i;
            }
            // Joining each triangle's three corners groups the vertices into connected mesh
            // pieces.
            for (int i = 0; i < rigTriangles.Length; i += 3)
            {
                PendantUnion(parent, rigTriangles[i], rigTriangles[i + 1]);
                PendantUnion(parent, rigTriangles[i], rigTriangles[i + 2]);
            }
            // Vertices at the same position are also joined, which welds seams split into
            // duplicate vertices. This compares every pair, about 45,000 pairs for 302 vertices.
            for (int i = 0; i < rigVertices.Length; i++)
                for (int j = 0; j < i; j++)
                    if ((rigVertices[i] - rigVertices[j]).sqrMagnitude < 1e-10f) PendantUnion(parent, i, j);
            int hookRoot = PendantRoot(parent, hook);
            int handleVertices = 0;
            for (int i = 0; i < rigVertices.Length; i++) if (PendantRoot(parent, i) == hookRoot) handleVertices++;
            // The piece that contains the hook is the handle and must have exactly 30 vertices;
            // otherwise the mesh is not the expected pendant.
            if (handleVertices != 30) return false;

            Vector3 hookProbe = geometry[hook];
            // The mount's recorded hook, taken from its parent's space into model space, must
            // match the mesh's hook point within 1 mm (see the final return).
            Vector3 anchorProbe = mount.SourceGeometry.InverseTransformPoint(
                mount.transform.parent.TransformPoint(mount.HookInModel));
            int hits = 0;
            float minimumEmbed = float.PositiveInfinity;
            float maximumEmbed = 0f;
            float minimumWoodDepth = float.PositiveInfinity;
            // A 5 by 5 grid at 1 mm spacing around the hook gives 25 rays, each starting 10 cm
            // below the hook and cast straight up.
            for (int dx = -2; dx <= 2; dx++)
            for (int dz = -2; dz <= 2; dz++)
            {
                Vector3 origin = hookProbe + new Vector3(dx * 0.001f, 0f, dz * 0.001f) - Vector3.up * 0.1f;
                List<float> distances = new List<float>();
                for (int f = 0; f < source.Indices.Length; f += 3)
                {
                    ModelVertex a = source.Vertices[source.Indices[f]];
                    ModelVertex b = source.Vertices[source.Indices[f + 1]];
                    ModelVertex c = source.Vertices[source.Indices[f + 2]];
                    float distance;
                    // Only triangles whose first vertex has slot 4 to 7 count as wood here, and
                    // hits beyond 0.5 are ignored.
                    if (a.Slot >= 4 && a.Slot <= 7 && LampTriangleHit(origin, Vector3.up,
                            LampVertex(a), LampVertex(b), LampVertex(c), out distance) && distance < 0.5f)
                        distances.Add(distance);
                }
                distances.Sort();
                // A ray with no hits is skipped without counting, so it alone makes hits fall
                // short of 25.
                if (distances.Count == 0) continue;
                float floorDistance = distances[0];
                // The ceiling is the first hit more than 1 mm past the floor. If there is none,
                // FirstOrDefault gives 0, the depth turns negative and the probe fails.
                float ceilingDistance = distances.FirstOrDefault(d => d > floorDistance + 0.001f);
                // underside is how far the hook reaches past the wood's lower face. For example, a
                // floor hit at 0.088 gives 0.012, inside the 0.007 to 0.017 window; with a ceiling
                // at 0.12 the depth is 0.032, which is at least 0.025 and more than 0.022, so the
                // probe counts.
                float underside = 0.1f - floorDistance;
                float depth = ceilingDistance - floorDistance;
                minimumEmbed = Mathf.Min(minimumEmbed, underside);
                maximumEmbed = Mathf.Max(maximumEmbed, underside);
                minimumWoodDepth = Mathf.Min(minimumWoodDepth, depth);
                if (underside >= 0.007f && underside <= 0.017f && depth >= 0.025f && depth > underside + 0.01f) hits++;
            }
            // Every vertex outside the handle piece is body; a 30-vertex handle leaves 272, so
            // body is never empty here.
            List<Vector3> body = new List<Vector3>();
            for (int i = 0; i < rigVertices.Length; i++)
                if (PendantRoot(parent, i) != hookRoot) body.Add(geometry[i]);
            Bounds search = new Bounds(body[0], Vector3.zero);
            foreach (Vector3 p in body) search.Encapsulate(p);
            // The 0.2 margin is far above the 0.015 clearance threshold, so triangles whose bounds
            // miss this box cannot set the minimum. This pass uses all Static triangles, not only
            // the wood slots.
            search.Expand(0.2f);
            List<Vector3[]> lampTriangles = new List<Vector3[]>();
            for (int f = 0; f < source.Indices.Length; f += 3)
            {
                Vector3 a = LampVertex(source.Vertices[source.Indices[f]]);
                Vector3 b = LampVertex(source.Vertices[source.Indices[f + 1]]);
                Vector3 c = LampVertex(source.Vertices[source.Indices[f + 2]]);
                Bounds triangle = new Bounds(a, Vector3.zero);
                triangle.Encapsulate(b);
                triangle.Encapsulate(c);
                if (search.Intersects(triangle)) lampTriangles.Add(new[] { a, b, c });
            }
            // If no triangle falls near the body, the minimum clearance stays infinite and passes
            // the threshold.
            float minimumClearance = float.PositiveInfinity;
            foreach (Vector3 point in body)
                foreach (Vector3[] triangle in lampTriangles)
                    minimumClearance = Mathf.Min(minimumClearance,
                        PendantPointTriangleDistance(point, triangle[0], triangle[1], triangle[2]));
            // Testing each edge of both triangles against the other catches surfaces that pass
            // through each other even when every vertex stays clear.
            bool crossesLampSurface = false;
            for (int i = 0; i < rigTriangles.Length && !crossesLampSurface; i += 3)
            {
                // Handle triangles are skipped because the handle is meant to enter the wood.
                // Checking the first corner is enough, since the union step put all three corners
                // in one piece.
                if (PendantRoot(parent, rigTriangles[i]) == hookRoot) continue;
                Vector3 a = geometry[rigTriangles[i]];
                Vector3 b = geometry[rigTriangles[i + 1]];
                Vector3 c = geometry[rigTriangles[i + 2]];
                foreach (Vector3[] triangle in lampTriangles)
                {
                    if (PendantSegmentTriangle(a, b, triangle[0], triangle[1], triangle[2]) ||
                        PendantSegmentTriangle(b, c, triangle[0], triangle[1], triangle[2]) ||
                        PendantSegmentTriangle(c, a, triangle[0], triangle[1], triangle[2]) ||
                        PendantSegmentTriangle(triangle[0], triangle[1], a, b, c) ||
                        PendantSegmentTriangle(triangle[1], triangle[2], a, b, c) ||
                        PendantSegmentTriangle(triangle[2], triangle[0], a, b, c))
                    {
                        crossesLampSurface = true;
                        break;
                    }
                }
            }
            // Body clearance needs all 272 body vertices, at least 1.5 cm from every nearby
            // surface, and no crossing.
            clear = body.Count == 272 && minimumClearance >= 0.015f && !crossesLampSurface;
            Plugin.Log.LogInfo("LOCAL QA PENDANT " + mount.Lamp.name + "; asset=" + file +
                               "; actualHandleVertices=" + handleVertices +
                               "; bodyVertices=" + body.Count +
                               "; undersideProbes=" + hits + "/25; woodEmbed=" + LampNumber(minimumEmbed) + ".." +
                               LampNumber(maximumEmbed) + "; minimumWoodDepth=" + LampNumber(minimumWoodDepth) +
                               "; minimumBodyVertexClearance=" + LampNumber(minimumClearance) +
                               "; bodySurfaceCrossing=" + crossesLampSurface);
            // The return value ignores clear; the caller collects clearance separately through the
            // out flag.
            return handleVertices == 30 && hits == 25 && Vector3.Distance(hookProbe, anchorProbe) < 0.001f;
        }
        /// <summary>
        /// Five fixed decimals with invariant culture keep the log numbers identical across
        /// locales.
        /// </summary>
        private static string LampNumber(float value) => value.ToString("F5", CultureInfo.InvariantCulture);

        private static Vector3 LampVertex(ModelVertex vertex) => new Vector3(vertex.X, vertex.Y, vertex.Z);

        /// <summary>
        /// Finds the root of a set and halves the path as it walks, pointing each visited entry at
        /// its grandparent.
        /// </summary>
        private static int PendantRoot(int[] roots, int i)
        {
            while (roots[i] != i) { roots[i] = roots[roots[i]]; i = roots[i]; }
            return i;
        }

        /// <summary>
        /// Joins two sets by placing b's root under a's root, without balancing by size.
        /// </summary>
        private static void PendantUnion(int[] roots, int a, int b)
        {
            int ra = PendantRoot(roots, a);
            int rb = PendantRoot(roots, b);
            roots[rb] = ra;
        }

        /// <summary>
        /// True only when the segment crosses the triangle strictly between its endpoints (0.00001
        /// tolerance), so a shared corner or touching endpoint does not count. Zero-length segments
        /// return false.
        /// </summary>
        private static bool PendantSegmentTriangle(Vector3 from, Vector3 to, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 delta = to - from;
            float distance = delta.magnitude;
            float hit;
            return distance > 0.000001f && LampTriangleHit(from, delta / distance, a, b, c, out hit) &&
                hit > 0.00001f && hit < distance - 0.00001f;
        }

        /// <summary>
        /// Distance from a point to a triangle: the smallest edge distance, or the perpendicular
        /// distance when the point's projection falls inside the triangle.
        /// </summary>
        private static float PendantPointTriangleDistance(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 e0 = b - a;
            Vector3 e1 = c - a;
            Vector3 normal = Vector3.Cross(e0, e1);
            float area = normal.sqrMagnitude;
            float edgeDistance = Mathf.Min(
                PendantPointSegmentDistance(p, a, b),
                Mathf.Min(PendantPointSegmentDistance(p, b, c), PendantPointSegmentDistance(p, c, a)));
            // A near-zero normal means a degenerate triangle, so only the edge distances apply.
            if (area < 1e-12f) return edgeDistance;
            // Dividing by the squared normal length means height times the normal's length, used
            // below, equals the true perpendicular distance.
            float signedHeight = Vector3.Dot(p - a, normal) / area;
            Vector3 projected = p - normal * signedHeight - a;
            float d00 = Vector3.Dot(e0, e0);
            float d01 = Vector3.Dot(e0, e1);
            float d11 = Vector3.Dot(e1, e1);
            float d20 = Vector3.Dot(projected, e0);
            float d21 = Vector3.Dot(projected, e1);
            float denominator = d00 * d11 - d01 * d01;
            if (Mathf.Abs(denominator) < 1e-12f) return edgeDistance;
            float beta = (d11 * d20 - d01 * d21) / denominator;
            float gamma = (d00 * d21 - d01 * d20) / denominator;
            // Negative barycentrics, or a sum above 1, put the projection outside the triangle,
            // where the nearest point lies on an edge.
            if (beta < 0f || gamma < 0f || beta + gamma > 1f) return edgeDistance;
            return Mathf.Min(edgeDistance, Mathf.Abs(signedHeight) * Mathf.Sqrt(area));
        }

        private static float PendantPointSegmentDistance(Vector3 point, Vector3 a, Vector3 b)
        {
            Vector3 edge = b - a;
            float length = edge.sqrMagnitude;
            // t is clamped to 0..1 so the nearest point stays on the segment; a degenerate segment
            // measures to a.
            float t = length > 1e-12f ? Mathf.Clamp01(Vector3.Dot(point - a, edge) / length) : 0f;
            return Vector3.Distance(point, a + edge * t);
        }

        /// <summary>
        /// Moller-Trumbore ray-triangle test. Near-parallel rays are rejected, barycentrics get
        /// 0.00001 slack so hits on shared edges are not lost, and only hits at or ahead of the
        /// origin count.
        /// </summary>
        private static bool LampTriangleHit(Vector3 origin, Vector3 direction, Vector3 a, Vector3 b, Vector3 c,
            out float distance)
        {
            distance = 0f;
            Vector3 edge1 = b - a;
            Vector3 edge2 = c - a;
            Vector3 pvec = Vector3.Cross(direction, edge2);
            float det = Vector3.Dot(edge1, pvec);
            if (Mathf.Abs(det) < 0.00000001f) return false;
            float inverse = 1f / det;
            Vector3 origin0 = origin - a;
            float u = Vector3.Dot(origin0, pvec) * inverse;
            if (u < -0.00001f || u > 1.00001f) return false;
            Vector3 qvec = Vector3.Cross(origin0, edge1);
            float v = Vector3.Dot(direction, qvec) * inverse;
            if (v < -0.00001f || u + v > 1.00001f) return false;
            distance = Vector3.Dot(edge2, qvec) * inverse;
            return distance >= 0f;
        }

        /// <summary>
        /// Pairs each renderer, LOD group and LineConnect on the Karve prefab with its copy on this
        /// boat, then checks the copies stay hidden while the prefab is unchanged.
        /// </summary>
        private IEnumerator CheckLegacySailRemoval(GameObject boat, AirshipVisualRig rig, AirshipDefinition definition)
        {
            var state = new LegacySailState { Source = PrefabManager.Instance.GetPrefab("Karve") };
            if (state.Source && boat)
            {
                List<Component> sources = new List<Component>();
                sources.AddRange(state.Source.GetComponentsInChildren<Renderer>(true));
                sources.AddRange(state.Source.GetComponentsInChildren<LODGroup>(true));
                sources.AddRange(state.Source.GetComponentsInChildren<LineConnect>(true));
                foreach (Component source in sources)
                {
                    string path;
                    Transform clone = LegacyCloneTransform(state.Source.transform, boat.transform, source.transform, out path);
                    Component cloneComponent = null;
                    if (clone)
                    {
                        // Components are matched by their index among same-type components on that
                        // transform, so a second renderer maps to the clone's second renderer.
                        Component[] sourceMatches = source.GetComponents<Component>()
                            .Where(c => c && c.GetType() == source.GetType()).ToArray();
                        int matchIndex = Array.IndexOf(sourceMatches, source);
                        Component[] cloneMatches = clone.GetComponents<Component>()
                            .Where(c => c && c.GetType() == source.GetType()).ToArray();
                        if (matchIndex >= 0 && matchIndex < cloneMatches.Length)
                            cloneComponent = cloneMatches[matchIndex];
                    }
                    var renderer = source as Renderer;
                    state.Entries.Add(new LegacySailEntry
                    {
                        Source = source,
                        Clone = cloneComponent,
                        Path = path,
                        SourceEnabled = LegacyComponentEnabled(source),
                        SourceForcedHidden = renderer && renderer.forceRenderingOff
                    });
                }
                // Stored per boat for the after-flight check. With no prefab or boat nothing is
                // stored, and the state stays without entries, so the checks below fail.
                legacySailStates[boat] = state;
            }
            // Two frames pass before checking, so hiding must survive live updates and not only
            // the setup.
            yield return null;
            yield return null;
            LogLegacySailState(state, definition.Name, "initial");
            Check(LegacyNativeHidden(state, boat), definition.Name +
                " inherited sail renderers, LOD groups and line connectors are separate clones and remain suppressed after live frames");
            Check(LegacySourceIntact(state) && LegacyOwnRigVisible(boat, rig, definition), definition.Name +
                " original Karve visual state is intact while authored meshes, anchor and crane ropes remain available");
        }

        private void CheckLegacySailRemovalAfterFlight(GameObject boat, AirshipVisualRig rig, AirshipDefinition definition)
        {
            LegacySailState state = null;
            bool hasState = boat && legacySailStates.TryGetValue(boat, out state);
            // A missed lookup leaves state null, and the checks below then fail.
            if (!hasState) state = null;
            LogLegacySailState(state, definition.Name, "after-flight");
            Check(hasState && LegacyNativeHidden(state, boat) && LegacySourceIntact(state) && LegacyOwnRigVisible(boat, rig, definition), definition.Name +
                " inherited sail ropes stay suppressed after LOD changes and powered flight without hiding authored rigging or changing original Karve");
        }

        private static bool LegacyNativeHidden(LegacySailState state, GameObject boat)
        {
            // Requires at least one renderer entry. Without one, an empty or incomplete capture
            // could pass without proving anything.
            if (state == null || !state.Source || !boat || !state.Entries.Any(e => e.Source is Renderer))
                return false;
            foreach (LegacySailEntry e in state.Entries)
            {
                // Each clone must be a distinct component on or under this boat and disabled; a
                // clone that is a renderer must also have forceRenderingOff set.
                if (!e.Source || !e.Clone || e.Source == e.Clone ||
                    (e.Clone.transform != boat.transform && !e.Clone.transform.IsChildOf(boat.transform)) ||
                    LegacyComponentEnabled(e.Clone)) return false;
                var renderer = e.Clone as Renderer;
                if (renderer && !renderer.forceRenderingOff) return false;
            }
            return true;
        }
    }
}
