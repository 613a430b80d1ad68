/*
 * Runs in-game checks on an airship's lighting and on two rendering and physics optimizations,
 * logging each result and reporting it through Check. RequestCaptureLightState is a coroutine that
 * places the class's player on the ship deck near a lighting switch, waits one physics step, and
 * asks the switch for a target state, reporting through a callback. CaptureLightingPixels grabs
 * the screen, measures the mean luminance of a central region, records lamp data and whether
 * glowing fixtures or another surface could affect that region, and writes a PNG.
 * WriteLightingJson turns such records into JSON by reflection, and the two optimization checks
 * inspect cage tiles and the surface probe's hit buffer.
 */
using System.Linq;
using UnityEngine;

namespace ValheimAirships
{
    internal sealed partial class LocalSmokeChecks : MonoBehaviour
    {
        /// <summary>
        /// Tries up to four standing points near the switch in turn and calls completed exactly
        /// once: with null when a point both reaches the button and yields the wanted state,
        /// otherwise with the rejection details of the last point that found a deck.
        /// </summary>
        private System.Collections.IEnumerator RequestCaptureLightState(AirshipLighting lighting,
            AirshipVisualRig rig, Transform button, Ship ship, Rigidbody body, bool on,
            System.Action<string> completed)
        {
            Vector3 local = lighting.SwitchStandingInModel;
            // Offsets lean toward the centerline, away from the side the switch stands on.
            // Example: local.x = 1.2 gives homeSign = -0.4, so candidates sit at x 1.2, 0.8, 0.4,
            // and 0.8 moved 0.35 forward. Mathf.Sign(0) is 1, so a switch at x = 0 steps toward
            // negative x.
            float homeSign = -Mathf.Sign(local.x) * 0.4f;
            Vector3[] searchLocals = {
                local,
                local + Vector3.right * homeSign,
                local + Vector3.right * (homeSign * 2f),
                local + Vector3.right * homeSign + Vector3.forward * 0.35f,
            };
            // Kept only when no candidate finds a deck; each candidate that finds a floor but
            // fails overwrites it.
            string failure = "No solid ship deck found beneath the switch approach";
            foreach (Vector3 searchLocal in searchLocals)
            {
                Vector3 searchPoint = rig.transform.TransformPoint(searchLocal);
                RaycastHit floor = new RaycastHit();
                // The ray starts 0.6 above the point and runs 1.2 down, and this 0.6 limit keeps
                // only hits within 0.6 vertically. Of those, the closest one on the ship's own
                // rigidbody with a mostly upward normal (y at least 0.65) wins.
                float floorDistance = 0.6f;
                foreach (RaycastHit hit in Physics.RaycastAll(searchPoint + Vector3.up * 0.6f,
                             Vector3.down, 1.2f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
                {
                    float distance = Mathf.Abs(hit.point.y - searchPoint.y);
                    if (hit.collider.attachedRigidbody == body && hit.normal.y >= 0.65f &&
                        distance < floorDistance)
                    {
                        floor = hit;
                        floorDistance = distance;
                    }
                }
                // A default RaycastHit has no collider, so this skips candidates with no
                // qualifying deck hit.
                if (!floor.collider) continue;

                // Yaw only, so the player stands upright even when the ship is pitched or rolled.
                Quaternion shipYaw = Quaternion.Euler(0f,
                    ship.transform.eulerAngles.y, 0f);
                // Placed 0.05 above the hit so the feet do not start inside the deck collider.
                Position(floor.point + Vector3.up * 0.05f, shipYaw);
                // One fixed step lets physics apply the move before the deck and reach tests read
                // the player's position.
                yield return new WaitForFixedUpdate();
                bool onDeck = AirshipHelmArea.OnPhysicalDeck(ship, player);
                float reach = Vector3.Distance(
                    player.transform.position + Vector3.up, button.position);
                // Reach is measured from one unit above the feet to the button, with a 3 m limit.
                // Because of short-circuiting, Request is only called when the lamps are not
                // already in the wanted state.
                if (onDeck && reach <= 3f && (lighting.IsOn == on || lighting.Request(player)))
                {
                    // Empty failure means the real native Request path succeeded.
                    completed(null);
                    yield break;
                }
                failure = "Native switch rejected the QA operator: deck=" + onDeck +
                    ", reach=" + reach.ToString("F3", System.Globalization.CultureInfo.InvariantCulture) +
                    " m, floor=" + floor.collider.name +
                    ", local feet=" + rig.transform.InverseTransformPoint(player.transform.position);
                floor = new RaycastHit();
            }
            completed(failure);
        }

        /// <summary>
        /// Weighted sum of the byte channels with Rec. 709 luma weights, which add up to 1, giving
        /// 0 to 1. Example: white gives 1.0, pure green (0,255,0) gives 0.7152.
        /// </summary>
        private static float PixelLuminance(Color32 pixel)
        {
            return (0.2126f * pixel.r + 0.7152f * pixel.g + 0.0722f * pixel.b) / 255f;
        }

        /// <summary>
        /// Expects frame.file to be set. Any exception is caught and returned as text in error with
        /// false. The finally block restores the active render texture and destroys the temporary
        /// texture and render target on both paths.
        /// </summary>
        private static bool CaptureLightingPixels(Camera camera, AirshipVisualRig rig,
            LightingCaptureFrame frame, out string error)
        {
            error = null;
            RenderTexture render = null;
            RenderTexture previous = RenderTexture.active;
            Texture2D texture = null;
            try
            {
                frame.screenWidth = Screen.width;
                frame.screenHeight = Screen.height;
                // Window mode can reserve non-image pixels top/left. The center crop
                // keeps the ROIs in actual render space.
                frame.width = Mathf.Min(1280, Screen.width);
                // Example: 1920x1080 gives a 1280x720 crop at offset (320,180); a 1024x600 window
                // is used whole at (0,0).
                frame.height = Mathf.Min(720, Screen.height);
                frame.cropX = (Screen.width - frame.width) / 2;
                frame.cropY = (Screen.height - frame.height) / 2;
                // The screenshot fills a full-screen target. ReadPixels then copies from
                // RenderTexture.active, which is why the target is made active before reading.
                render = new RenderTexture(Screen.width, Screen.height, 0,
                    RenderTextureFormat.ARGB32);
                render.Create();
                ScreenCapture.CaptureScreenshotIntoRenderTexture(render);
                RenderTexture.active = render;
                // The texture is only crop-sized, and ReadPixels writes the crop rectangle to its
                // origin.
                texture = new Texture2D(frame.width, frame.height, TextureFormat.RGBA32, false);
                texture.ReadPixels(new Rect(frame.cropX, frame.cropY,
                    frame.width, frame.height), 0, 0);
                texture.Apply(false, false);
                frame.pixels = texture.GetPixels32();
                frame.gpuUvStartsAtTop = SystemInfo.graphicsUVStartsAtTop;
                // Where the graphics API puts UV origin at the top, the readback is upside down.
                // Rows are swapped in place over height/2 iterations, so an odd middle row stays
                // put; with height 720, row 0 swaps with 719. The result is uploaded again so the
                // PNG matches the corrected array.
                if (frame.gpuUvStartsAtTop)
                {
                    // Row order is not semantic after this transform; x/y below
                    // are always in product bottom-left texture coordinates.
                    for (int y = 0; y < frame.height / 2; y++)
                    {
                        for (int x = 0; x < frame.width; x++)
                        {
                            int a = y * frame.width + x;
                            int b = (frame.height - 1 - y) * frame.width + x;
                            Color32 c = frame.pixels[a];
                            frame.pixels[a] = frame.pixels[b];
                            frame.pixels[b] = c;
                        }
                    }
                    texture.SetPixels32(frame.pixels);
                    texture.Apply(false, false);
                    frame.readbackRowsFlipped = true;
                }
                frame.pixelCoordinates = "Corrected pixel array and roiX/roiY use bottom-left origin; roiPngX/roiPngY use PNG top-left origin; 1:1 native screen pixels";
                // ROI is in corrected texture/array coordinates. PNG Y starts at top.
                frame.roiWidth = Mathf.Min(120, frame.width / 4);
                frame.roiHeight = Mathf.Min(96, frame.height / 4);
                frame.roiX = (frame.width - frame.roiWidth) / 2;
                frame.roiY = (frame.height - frame.roiHeight) / 2;
                frame.roiPngX = frame.roiX;
                frame.roiPngY = frame.height - frame.roiY - frame.roiHeight;
                // Snapshots every lamp still alive at capture time; destroyed or null entries are
                // skipped.
                var lamps = new System.Collections.Generic.List<LightingCaptureLamp>();
                var lighting = rig.GetComponent<AirshipLighting>();
                if (lighting && lighting.Lamps != null)
                {
                    foreach (Light light in lighting.Lamps)
                    {
                        if (!light) continue;
                        lamps.Add(new LightingCaptureLamp
                        {
                            name = light.name,
                            position = light.transform.position,
                            enabled = light.enabled,
                            intensity = light.intensity,
                            range = light.range,
                            renderMode = light.renderMode.ToString(),
                            shadows = light.shadows.ToString()
                        });
                    }
                }
                frame.lamps = lamps.ToArray();
                // Prove that no visible model fixture projects into the
                // comparison ROI.
                frame.roiExcludesEmissiveFixtures = true;
                // Adding the crop offset puts the region in full-screen pixel space, the space
                // WorldToScreenPoint returns.
                Rect roiRect = new Rect(frame.cropX + frame.roiX, frame.cropY + frame.roiY,
                    frame.roiWidth, frame.roiHeight);
                var fixtureBounds = new System.Collections.Generic.List<Bounds>();
                // Model-space emissive bounds become a world axis-aligned box by transforming all
                // eight corners and enclosing them, so rig rotation and scale are covered.
                foreach (AirshipLampMount mount in rig.GetComponentsInChildren<AirshipLampMount>(true))
                {
                    Bounds localFixture = mount.EmissiveBoundsInModel;
                    Bounds worldFixture = new Bounds();
                    bool first = true;
                    for (int sx = -1; sx <= 1; sx += 2)
                    {
                        for (int sy = -1; sy <= 1; sy += 2)
                        {
                            for (int sz = -1; sz <= 1; sz += 2)
                            {
                                Vector3 corner = rig.transform.TransformPoint(
                                    localFixture.center + Vector3.Scale(localFixture.extents,
                                    new Vector3(sx, sy, sz)));
                                if (first)
                                {
                                    worldFixture = new Bounds(corner, Vector3.zero);
                                    first = false;
                                }
                                else
                                {
                                    worldFixture.Encapsulate(corner);
                                }
                            }
                        }
                    }
                    fixtureBounds.Add(worldFixture);
                }
                // Also counts enabled, active renderers with a decor material, judged by name
                // prefix or a "Glow" substring, whose emission color has any channel above 0.01.
                // Their world bounds join the list.
                foreach (MeshRenderer renderer in rig.GetComponentsInChildren<MeshRenderer>(true))
                {
                    if (!renderer.enabled || !renderer.gameObject.activeInHierarchy) continue;
                    bool emissive = false;
                    foreach (Material material in renderer.sharedMaterials)
                    {
                        if (!material) continue;
                        bool decor = material.name.StartsWith("MA_Decor_",
                            System.StringComparison.Ordinal) ||
                            material.name.IndexOf("Glow", System.StringComparison.OrdinalIgnoreCase) >= 0;
                        if (decor && ((material.HasProperty("_EmissionColor") &&
                            material.GetColor("_EmissionColor").maxColorComponent > 0.01f) ||
                            (material.HasProperty("_EmissiveColor") &&
                            material.GetColor("_EmissiveColor").maxColorComponent > 0.01f)))
                        {
                            emissive = true;
                        }
                    }
                    if (emissive) fixtureBounds.Add(renderer.bounds);
                }
                // Each box is projected by its eight corners. Corners at or behind the camera
                // plane are dropped, so a box entirely behind the camera cannot clear the flag.
                foreach (Bounds bounds in fixtureBounds)
                {
                    Rect projected = new Rect();
                    bool any = false;
                    float minX = float.PositiveInfinity, maxX = float.NegativeInfinity;
                    float minY = float.PositiveInfinity, maxY = float.NegativeInfinity;
                    for (int sx = -1; sx <= 1; sx += 2)
                    for (int sy = -1; sy <= 1; sy += 2)
                    for (int sz = -1; sz <= 1; sz += 2)
                    {
                        Vector3 corner = camera.WorldToScreenPoint(bounds.center +
                            Vector3.Scale(bounds.extents, new Vector3(sx, sy, sz)));
                        if (corner.z <= 0f) continue;
                        any = true;
                        minX = Mathf.Min(minX, corner.x); maxX = Mathf.Max(maxX, corner.x);
                        minY = Mathf.Min(minY, corner.y); maxY = Mathf.Max(maxY, corner.y);
                    }
                    if (any)
                    {
                        projected = Rect.MinMaxRect(minX, minY, maxX, maxY);
                        if (projected.Overlaps(roiRect)) frame.roiExcludesEmissiveFixtures = false;
                    }
                }
                // Finds the nearest non-trigger hit within 30 m along the view center. The flag is
                // also cleared when nothing is hit or the hit belongs to a different Ship than the
                // rig's.
                Ray viewportRay = camera.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f));
                RaycastHit centerHit = new RaycastHit();
                float centerDistance = 30f;
                foreach (RaycastHit hit in Physics.RaycastAll(viewportRay, 30f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
                {
                    if (hit.distance < centerDistance) { centerHit = hit; centerDistance = hit.distance; }
                }
                frame.centerSurface = centerHit.collider ? centerHit.collider.name : "no solid at center";
                if (!centerHit.collider || centerHit.collider.GetComponentInParent<Ship>() !=
                    rig.GetComponentInParent<Ship>()) frame.roiExcludesEmissiveFixtures = false;
                // Averages luminance over the region using the bottom-left row index y * width +
                // x, accumulated in double. The 120x96 case sums 11520 pixels.
                double sum = 0.0;
                for (int y = frame.roiY; y < frame.roiY + frame.roiHeight; y++)
                {
                    for (int x = frame.roiX; x < frame.roiX + frame.roiWidth; x++)
                    {
                        sum += PixelLuminance(frame.pixels[y * frame.width + x]);
                    }
                }
                frame.roiMeanRgbLuminance = (float)(sum / (frame.roiWidth * frame.roiHeight));
                // The PNG is encoded after the flip, so its top-left origin matches
                // roiPngX/roiPngY.
                System.IO.File.WriteAllBytes(frame.file, texture.EncodeToPNG());
                return true;
            }
            catch (System.Exception exception)
            {
                error = exception.ToString();
                return false;
            }
            finally
            {
                RenderTexture.active = previous;
                if (texture) UnityEngine.Object.Destroy(texture);
                if (render) { render.Release(); UnityEngine.Object.Destroy(render); }
            }
        }
        /// <summary>
        /// Serializes a value and everything it contains into a JSON string.
        /// </summary>
        private static string LightingEvidenceJson(object value)
        {
            var output = new System.Text.StringBuilder();
            WriteLightingJson(output, value);
            return output.ToString();
        }

        private static void WriteLightingJson(System.Text.StringBuilder output, object value)
        {
            // Recursive writer: null, quoted text, bools, numbers, arrays for enumerables, and
            // objects built from public instance fields.
            if (value == null)
            {
                output.Append("null");
                return;
            }
            if (value is string || value is char || value.GetType().IsEnum)
            {
                output.Append('"');
                string text = System.Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
                foreach (char c in text)
                {
                    switch (c)
                    {
                        case '"': output.Append("\\\""); break;
                        case '\\': output.Append("\\\\"); break;
                        case '\b': output.Append("\\b"); break;
                        case '\f': output.Append("\\f"); break;
                        case '\n': output.Append("\\n"); break;
                        case '\r': output.Append("\\r"); break;
                        case '\t': output.Append("\\t"); break;
                        default:
                            if (c < 32) output.Append("\\u").Append(((int)c).ToString("x4", System.Globalization.CultureInfo.InvariantCulture));
                            else output.Append(c);
                            break;
                    }
                }
                output.Append('"');
            }
            else if (value is bool)
            {
                output.Append((bool)value ? "true" : "false");
            }
            else if (value is float)
            {
                float number = (float)value;
                // JSON has no NaN or infinity literals, so those become null. "R" keeps enough
                // digits to read the same float back.
                output.Append(float.IsNaN(number) || float.IsInfinity(number) ? "null" : number.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
            }
            else if (value is double)
            {
                double number = (double)value;
                output.Append(double.IsNaN(number) || double.IsInfinity(number) ? "null" : number.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
            }
            else if (value.GetType().IsPrimitive || value is decimal)
            {
                output.Append(System.Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
            }
            else if (value is System.Collections.IEnumerable enumerable)
            {
                output.Append('[');
                bool first = true;
                foreach (object item in enumerable)
                {
                    if (!first) output.Append(',');
                    first = false;
                    WriteLightingJson(output, item);
                }
                output.Append(']');
            }
            else
            {
                // Only public instance fields are written, in the order GetFields returns them.
                // Properties are ignored and fields marked NonSerialized are skipped.
                output.Append('{');
                bool first = true;
                foreach (System.Reflection.FieldInfo field in value.GetType().GetFields(
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
                {
                    if (field.IsNotSerialized) continue;
                    if (!first) output.Append(',');
                    first = false;
                    WriteLightingJson(output, field.Name);
                    output.Append(':');
                    WriteLightingJson(output, field.GetValue(value));
                }
                output.Append('}');
            }
        }

        /// <summary>
        /// Applies to large definitions only. It passes when there are 62 IronGrid tiles, each with
        /// one renderer, sharing exactly one mesh and one material. That mesh must be one of the
        /// iron_wall_2x2 prefab meshes and keep TexCoord0, the material must not be one of the
        /// prefab's own, and no MA_CageIronTemplate may remain.
        /// </summary>
        private void CheckOptimizationRendering(GameObject boat, AirshipVisualRig rig,
            AirshipDefinition definition)
        {
            if (!definition.Large) return;
            Transform[] templates = rig.GetComponentsInChildren<Transform>(true)
                .Where(t => t.name == "IronGrid").ToArray();
            var rendererBatch = new System.Collections.Generic.List<MeshRenderer>();
            var meshBatch = new System.Collections.Generic.HashSet<Mesh>();
            var materialBatch = new System.Collections.Generic.HashSet<Material>();
            var templateMeshes = new System.Collections.Generic.HashSet<Mesh>();
            var templateMaterials = new System.Collections.Generic.HashSet<Material>();
            GameObject wall = Jotunn.Managers.PrefabManager.Instance
                .GetPrefab("iron_wall_2x2");
            // Without the prefab this set is empty, so any tile mesh fails uvRetained, and the
            // wall != null term fails the check as well.
            System.Collections.Generic.HashSet<Mesh> nativeMeshes = wall
                ? new System.Collections.Generic.HashSet<Mesh>(wall
                    .GetComponentsInChildren<MeshFilter>(true)
                    .Where(f => f.sharedMesh).Select(f => f.sharedMesh))
                : new System.Collections.Generic.HashSet<Mesh>();
            System.Collections.Generic.HashSet<Material> nativeMaterials = wall
                ? new System.Collections.Generic.HashSet<Material>(wall
                    .GetComponentsInChildren<MeshRenderer>(true)
                    .SelectMany(r => r.sharedMaterials).Where(m => m))
                : new System.Collections.Generic.HashSet<Material>();
            bool uvRetained = true;
            foreach (Transform tile in templates)
            {
                Transform native = tile.Find("NativeIronWall");
                // A tile without its NativeIronWall child fails the UV condition but still counts
                // toward the tile total.
                if (!native) { uvRetained = false; continue; }
                rendererBatch.AddRange(native.GetComponentsInChildren<MeshRenderer>(true));
                foreach (MeshFilter filter in native.GetComponentsInChildren<MeshFilter>(true))
                {
                    Mesh mesh = filter.sharedMesh;
                    // One bad mesh clears the flag for good, since it is only ever ANDed.
                    uvRetained &= mesh && nativeMeshes.Contains(mesh) &&
                        mesh.HasVertexAttribute(UnityEngine.Rendering.VertexAttribute.TexCoord0);
                    if (mesh) templateMeshes.Add(mesh);
                }
            }
            foreach (MeshRenderer renderer in rendererBatch)
            {
                foreach (Material material in renderer.sharedMaterials)
                {
                    if (material) templateMaterials.Add(material);
                }
            }
            // True when any tile material is the prefab's own instance; the check requires a
            // separate, ship-owned material.
            bool nativeMaterialRetained = templateMaterials.Any(m => nativeMaterials.Contains(m));
            bool originalRemains = rig.GetComponentsInChildren<Transform>(true).Any(t =>
                t.name == "MA_CageIronTemplate");
            Plugin.Log.LogInfo("LOCAL QA OPT CAGES; tiles=" + templates.Length +
                "; renderers=" + rendererBatch.Count + "; materials=" + templateMaterials.Count +
                "; meshes=" + templateMeshes.Count + "; template=" + originalRemains +
                "; nativeMaterial=" + nativeMaterialRetained + "; uvRetained=" + uvRetained);
            Check(wall != null && templates.Length == 62 && rendererBatch.Count == 62 && templateMaterials.Count == 1 &&
                templateMeshes.Count == 1 && !originalRemains && !nativeMaterialRetained &&
                uvRetained, definition.Name +
                " cage tiles share one ship-owned native material and retain the original native mesh UVs");
        }
        /// <summary>
        /// Reaches the controller's private hit buffer and ProbeSurface method by reflection and
        /// builds two fixtures. The boat-owned one puts 8 boxes under each of 5 probe points, and a
        /// wide slab lies 3 m below the lowest probe. The buffer is shrunk to 2 slots so the query
        /// overflows. The check passes when the buffer grew, ProbeSurface reported the slab and not
        /// water, the geometry gave the expected hits, and the original buffer came back.
        /// </summary>
        private void CheckOptimizationSurface(GameObject boat, SkitaletsController controller,
            AirshipDefinition definition)
        {
            System.Reflection.FieldInfo hitsField = HarmonyLib.AccessTools.Field(
                typeof(SkitaletsController), "surfaceHits");
            System.Reflection.MethodInfo probe = HarmonyLib.AccessTools.Method(typeof(SkitaletsController),
                "ProbeSurface", new System.Type[] { typeof(Vector3).MakeByRefType(),
                typeof(bool).MakeByRefType() });
            // Captured before the try so the finally block can put the same array back.
            RaycastHit[] originalHits = hitsField != null ?
                hitsField.GetValue(controller) as RaycastHit[] : null;
            GameObject own = null, world = null;
            bool grew = false, distanceIgnoresOwned = false, restored = false;
            bool coverageOk = false;
            int minimumHits = 0;
            int capacity = 0;
            float distanceError = 0f;
            float heightError = 0f;
            try
            {
                // Missing reflection targets take the catch path; every pass condition then stays
                // false.
                if (hitsField == null || probe == null || originalHits == null) throw new System.MissingMemberException("Surface query QA adapter is missing");
                Bounds hull = GameAccess.Read<Bounds>(controller, "hullLocal");
                // Probe points are the hull center and four points at 65% of the half-extents, 0.3
                // above the hull bottom, converted to world space.
                Vector2[] flatProbes = new Vector2[] { Vector2.zero, new Vector2(-1f, -1f),
                    new Vector2(-1f, 1f), new Vector2(1f, -1f), new Vector2(1f, 1f) };
                Vector3[] probes = flatProbes.Select(p => boat.transform.TransformPoint(
                    new Vector3(hull.center.x + p.x * hull.extents.x * 0.65f,
                        hull.min.y + 0.3f, hull.center.z + p.y * hull.extents.z * 0.65f))).ToArray();
                float minimumProbeY = probes.Min(p => p.y), worldHeight = minimumProbeY - 3f;
                int pieceLayer = LayerMask.NameToLayer("piece");
                if (pieceLayer < 0) throw new System.InvalidOperationException("Native piece layer is missing");
                own = OptimizationOwnedFixture(boat, "MA_QA_OptSurfaceOwn");
                temporary.Add(own);
                // Boxes sit 0.45 to 1.99 m below each probe in 0.22 m steps, all on the piece
                // layer so ordinary raycasts see them.
                for (int i = 0; i < 5; i++)
                for (int j = 0; j < 8; j++)
                    OptimizationBox(own.transform, "MA_QA_OptSurfaceHit",
                        probes[i] - Vector3.up * (0.45f + j * 0.22f),
                        new Vector3(0.14f, 0.08f, 0.14f), pieceLayer);
                float minimumX = probes.Min(p => p.x), maximumX = probes.Max(p => p.x);
                float minimumZ = probes.Min(p => p.z), maximumZ = probes.Max(p => p.z);
                // The slab is centered under the probes and extends 4 m past their spread in x and
                // z, so every probe's ray reaches it.
                world = OptimizationBox(null, "MA_QA_OptSurfaceWorld",
                    new Vector3((minimumX + maximumX) * 0.5f, worldHeight - 0.1f,
                    (minimumZ + maximumZ) * 0.5f),
                    new Vector3(maximumX - minimumX + 4f, 0.2f, maximumZ - minimumZ + 4f), pieceLayer);
                temporary.Add(world);
                Collider worldCollider = world.GetComponent<Collider>();
                // Two slots are fewer than the nine or more hits each probe gets, which forces the
                // overflow path.
                hitsField.SetValue(controller, new RaycastHit[2]);
                // Newly created colliders are only visible to queries after transforms are synced.
                Physics.SyncTransforms();
                minimumHits = int.MaxValue;
                coverageOk = true;
                // Checks the fixture itself, independent of the controller: each 8.3 m ray must
                // hit exactly 8 owned boxes and the slab.
                foreach (Vector3 sample in probes)
                {
                    RaycastHit[] hits = Physics.RaycastAll(sample, Vector3.down, 8.3f,
                        Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
                    minimumHits = Mathf.Min(minimumHits, hits.Length);
                    coverageOk &= hits.Count(h => h.collider && h.collider.transform.IsChildOf(own.transform)) == 8 &&
                        hits.Any(h => h.collider == worldCollider);
                }
                object[] arguments = new object[] { Vector3.zero, false };
                // The method fills the arguments array with the two out values, read back below.
                float distance = (float)probe.Invoke(controller, arguments);
                Vector3 nearest = (Vector3)arguments[0];
                bool water = (bool)arguments[1];
                RaycastHit[] queryAfterGrowth = (RaycastHit[])hitsField.GetValue(controller);
                capacity = queryAfterGrowth.Length;
                grew = capacity > 2;
                // The expected distance is the probe-to-slab gap minus 0.3, floored at 0. With the
                // 3 m gap used here it is 2.7; both errors must stay under 0.002.
                distanceError = Mathf.Abs(distance - Mathf.Max(0f, minimumProbeY - worldHeight - 0.3f));
                heightError = Mathf.Abs(nearest.y - worldHeight);
                distanceIgnoresOwned = !water && distanceError < 0.002f && heightError < 0.002f;
            }
            catch (System.Exception exception)
            {
                Plugin.Log.LogWarning("LOCAL QA OPT SURFACE fixture error: " + exception);
            }
            finally
            {
                // Runs on success and failure, so the controller always gets its original buffer
                // back when it was read.
                if (hitsField != null && originalHits != null)
                    hitsField.SetValue(controller, originalHits);
                OptimizationDispose(own); OptimizationDispose(world);
                Physics.SyncTransforms();
                // Requires the field to hold the very same array object again and both fixtures to
                // be gone or inactive after disposal.
                restored = hitsField != null && hitsField.GetValue(controller) == originalHits &&
                    (own == null || !own.activeSelf) && (world == null || !world.activeSelf);
            }
            Plugin.Log.LogInfo("LOCAL QA OPT SURFACE prefab=" + definition.Prefab +
                "; probes=" + 5 + "; ownPerProbe=" + 8 +
                "; minHits=" + minimumHits + "; grew=" + grew + "; capacity=" + capacity +
                "; worldPlane=" + distanceIgnoresOwned +
                "; distanceError=" + OptimizationNumber(distanceError) +
                "; heightError=" + OptimizationNumber(heightError) +
                "; restored=" + restored);
            // Also requires more than 2 hits on every probe ray, so the 2-slot buffer really
            // overflowed.
            Check(coverageOk && minimumHits > 2 && grew && distanceIgnoresOwned && restored,
                definition.Name + " surface query overflow retains the real external ground and restores the original query buffer");
        }
    }
}
