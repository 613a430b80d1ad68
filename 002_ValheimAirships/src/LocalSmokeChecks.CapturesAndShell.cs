/*
 * Runs smoke checks that capture real rendered output and probe airship collision geometry,
 * passing each pass or fail result to Check. CaptureHudPixels copies the composited screen, crops
 * it around a HUD panel, and writes a PNG with a JSON record. CaptureAccessOverview is a coroutine
 * that forces the game camera to a rig-relative pose for one rendered frame, confirms that pose
 * was really used, and only then asks CaptureLightingPixels for pixels. CheckPhysicalShell checks
 * the solid collider compound, sweeps player-sized capsules against named walls through
 * ShellSweep, and measures how closely the gas-bag capsules follow the authored envelope cloth.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Configuration;
using Airships.Core;
using HarmonyLib;
using Jotunn.Attributes;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimAirships
{
    internal sealed partial class LocalSmokeChecks : MonoBehaviour
    {
        /// <summary>
        /// Writes nothing and reports no check when there is no capture directory. Any exception
        /// during capture or file writing is reported as a failed check instead of propagating.
        /// </summary>
        private void CaptureHudPixels(
            GameObject boat,
            int side,
            float delta,
            float drift,
            Image arc,
            RectTransform panel)
        {
            var directory = AccessCaptureDirectory();
            if (directory == null) return;
            // ReadPixels reads from RenderTexture.active, so the caller's active target is saved
            // here and restored in finally.
            var previous = RenderTexture.active;
            RenderTexture render = null;
            Texture2D full = null;
            Texture2D crop = null;
            try
            {
                render = new RenderTexture(Screen.width, Screen.height, 0, RenderTextureFormat.ARGB32);
                render.Create();
                // Captures the final frame, including screen-space overlay UI, which a camera
                // render alone would not contain.
                ScreenCapture.CaptureScreenshotIntoRenderTexture(render);
                RenderTexture.active = render;
                full = new Texture2D(Screen.width, Screen.height, TextureFormat.RGBA32, false);
                full.ReadPixels(new Rect(0, 0, Screen.width, Screen.height), 0, 0);
                full.Apply(false, false);
                var pixels = full.GetPixels32();
                var graphicsUvWritesToTop = SystemInfo.graphicsUVStartsAtTop;
                // When the graphics API reports a top-origin UV, the readback is treated as
                // vertically flipped, and row y is swapped with row height-1-y. At a height of
                // 1080, rows 0..539 swap with 1079..540. With an odd height, the middle row stays
                // where it is.
                if (graphicsUvWritesToTop)
                {
                    for (var y = 0; y < Screen.height / 2; y++)
                    for (var x = 0; x < Screen.width; x++)
                    {
                        var low = y * Screen.width + x;
                        var high = (Screen.height - 1 - y) * Screen.width + x;
                        var swap = pixels[low];
                        pixels[low] = pixels[high];
                        pixels[high] = swap;
                    }
                }
                var canvas = panel.GetComponentInParent<Canvas>();
                // Overlay canvases map world corners to screen space with a null camera, while
                // camera or world canvases need their worldCamera.
                var uiCamera = canvas && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
                var corners = new Vector3[4];
                panel.GetWorldCorners(corners);
                var screenCorners = corners.Select(p => RectTransformUtility.WorldToScreenPoint(uiCamera, p)).ToArray();
                // The crop is the panel's screen bounds plus 16 px on each side, clamped to the
                // screen. Corners spanning x 100..300 and y 50..150 on 1920x1080 give left 84,
                // bottom 34, width 232 and height 132. The clamps keep the width and height at
                // least 1 and never past the right or top edge.
                var pad = 16;
                var left = Mathf.Clamp(Mathf.FloorToInt(screenCorners.Min(p => p.x)) - pad, 0, Screen.width - 1);
                var bottom = Mathf.Clamp(Mathf.FloorToInt(screenCorners.Min(p => p.y)) - pad, 0, Screen.height - 1);
                var cropWidth = Mathf.Clamp(Mathf.CeilToInt(screenCorners.Max(p => p.x)) + pad - left, 1, Screen.width - left);
                var cropHeight = Mathf.Clamp(Mathf.CeilToInt(screenCorners.Max(p => p.y)) + pad - bottom, 1, Screen.height - bottom);
                var cropPixels = new Color32[cropWidth * cropHeight];
                for (var row = 0; row < cropHeight; row++)
                    Array.Copy(pixels, (row + bottom) * Screen.width + left, cropPixels, row * cropWidth, cropWidth);
                crop = new Texture2D(cropWidth, cropHeight, TextureFormat.RGBA32, false);
                crop.SetPixels32(cropPixels);
                crop.Apply(false, false);
                // The sign of side picks the file name, so a later capture on the same side
                // overwrites the earlier PNG and JSON.
                var id = "MA_Caravan-hud-" + (side < 0 ? "left" : side > 0 ? "right" : "neutral");
                var file = Path.Combine(directory, id + ".png");
                File.WriteAllBytes(file, crop.EncodeToPNG());
                // The record stores the crop origin and size and the rudder and arc state, so each
                // PNG can be matched to the values that produced it.
                File.WriteAllText(Path.Combine(directory, id + ".json"), LightingEvidenceJson(new AccessHudFrame
                {
                    utc = DateTime.UtcNow.ToString("O"),
                    file = file,
                    side = side,
                    unityFrame = Time.frameCount,
                    screenWidth = Screen.width,
                    screenHeight = Screen.height,
                    width = cropWidth,
                    height = cropHeight,
                    cropX = left,
                    cropY = bottom,
                    wheelDelta = delta,
                    hubDrift = drift,
                    fill = arc.fillAmount,
                    clockwise = arc.fillClockwise,
                    arcVisible = arc.gameObject.activeSelf,
                    gpuUvStartsAtTop = graphicsUvWritesToTop,
                    readbackRowsFlipped = graphicsUvWritesToTop
                }));
                Check(true, "Караван native HUD " + (side < 0 ? "left" : side > 0 ? "right" : "neutral") + " crop records actual rendered UI pixels and rudder state");
            }
            catch (Exception exception)
            {
                Check(false, "Караван native HUD crop failed: " + exception.Message);
            }
            finally
            {
                // Runs on success and on failure, so no temporary texture or render target
                // outlives the call.
                RenderTexture.active = previous;
                if (full) Destroy(full);
                if (crop) Destroy(crop);
                if (render) { render.Release(); Destroy(render); }
            }
        }

        /// <summary>
        /// Coroutine, so it only does its work when iterated, for example by StartCoroutine. The
        /// camera pose is overridden only while its render hooks are subscribed.
        /// </summary>
        private IEnumerator CaptureAccessOverview(GameObject boat, AirshipVisualRig rig)
        {
            var directory = AccessCaptureDirectory();
            if (directory == null) yield break;
            var camera = GameCamera.instance ? GameCamera.instance.GetComponent<Camera>() : null;
            if (!camera) { Check(false, "Караван access overview has a native camera"); yield break; }
            var oldPosition = camera.transform.position;
            var oldRotation = camera.transform.rotation;
            // The target pose is given in rig-local coordinates: it looks at a second rig-local
            // point, with up taken from the rig. It therefore follows the ship wherever it is.
            var desired = rig.transform.TransformPoint(new Vector3(3.8f, 2.05f, -2.6f));
            var rotation = Quaternion.LookRotation(
                rig.transform.TransformPoint(new Vector3(0.7f, 1.15f, -4.65f)) - desired,
                rig.transform.up);
            // A frame of -1 means the camera has not yet rendered under the hooks, and the frame
            // check below then fails.
            var frame = -1;
            var actual = Vector3.zero;
            var actualRotation = Quaternion.identity;
            // Applied before culling on every frame, so this pose overrides whatever the game's
            // camera controller set earlier in that frame.
            void Pre(Camera c)
            {
                if (c == camera) c.transform.SetPositionAndRotation(desired, rotation);
            }
            // Records the pose at pre-render, after every pre-cull change, so the error checks
            // measure what the camera really rendered from.
            void Rendered(Camera c)
            {
                if (c != camera) return;
                frame = Time.frameCount;
                actual = c.transform.position;
                actualRotation = c.transform.rotation;
            }
            Camera.onPreCull += Pre;
            Camera.onPreRender += Rendered;
            try
            {
                // The short wait lets the pose settle. Ending at end of frame ensures this frame's
                // render, and therefore Rendered, has already run.
                yield return new WaitForSeconds(0.2f);
                yield return new WaitForEndOfFrame();
                var caravanCapture = new LightingCaptureFrame
                {
                    subject = "caravan-access",
                    viewRole = "door-and-wall-switch",
                    state = "native access overview",
                    utc = DateTime.UtcNow.ToString("O"),
                    unityFrame = frame,
                    cameraPosition = actual,
                    cameraRotation = actualRotation,
                    fov = camera.fieldOfView,
                    posePositionError = Vector3.Distance(actual, desired),
                    poseAngleError = Quaternion.Angle(actualRotation, rotation),
                    shipPosition = boat.transform.position,
                    shipRotation = boat.transform.rotation,
                    actualLightsOn = rig.GetComponent<AirshipLighting>().IsOn,
                    file = Path.Combine(directory, "MA_Caravan-access.png")
                };
                // Passes only if the camera rendered in the current frame and its pose is within 1
                // mm and 0.05 degrees of the target. CaptureLightingPixels is skipped by
                // short-circuit when the pose checks fail, and the JSON is written only when
                // everything passes.
                var ok = frame == Time.frameCount
                    && caravanCapture.posePositionError < 0.001f && caravanCapture.poseAngleError < 0.05f
                    && CaptureLightingPixels(camera, rig, caravanCapture, out var captureDetail);
                Check(ok, "Караван native cabin entrance overview records actual wall switch doors and raised lamps");
                if (ok)
                {
                    File.WriteAllText(
                        Path.Combine(directory, "MA_Caravan-access.json"),
                        LightingEvidenceJson(caravanCapture));
                }
            }
            finally
            {
                // Unhooks both handlers and puts the camera back where it was once the checks end,
                // including on exception.
                Camera.onPreCull -= Pre;
                Camera.onPreRender -= Rendered;
                if (camera) camera.transform.SetPositionAndRotation(oldPosition, oldRotation);
            }
        }

        private void CheckPhysicalShell(GameObject boat, AirshipVisualRig rig, AirshipDefinition definition)
        {
            // Pushes pending transform changes into the physics scene so the casts and
            // ClosestPoint queries below see the ship's current pose.
            Physics.SyncTransforms();
            var body = boat.GetComponent<Rigidbody>();
            // Includes colliders on inactive children, but keeps only enabled, non-trigger ones
            // whose names start with MA_COL_.
            var shell = boat.GetComponentsInChildren<Collider>(true)
                .Where(c => c.enabled && !c.isTrigger && c.name.StartsWith("MA_COL_", StringComparison.Ordinal))
                .ToArray();
            // Requires more than 30 such colliders, and every one must sit on the boat's own
            // Rigidbody and on the piece layer.
            Check(shell.Length > 30 && shell.All(c => c.attachedRigidbody == body && c.gameObject.layer == LayerMask.NameToLayer("piece")),
                definition.Name + " authored shell is a solid compound on the live ship body");
            // Sweep origins are rig-local and differ by hull: large ships probe hull sides, bow
            // and stern caps, and cabin walls, while small ships probe only the port and starboard
            // walls.
            if (definition.Large)
            {
                ShellSweep(rig, new Vector3(-3.3f, 0.2f, 0f), Vector3.left, 3f, "COL_Hull_Port_12_2");
                ShellSweep(rig, new Vector3(3.3f, 0.2f, 0f), Vector3.right, 3f, "COL_Hull_Starboard_12_2");
                ShellSweep(rig, new Vector3(-3.3f, 0.2f, 7f), Vector3.left, 3f, "COL_Hull_Port_06_2");
                ShellSweep(rig, new Vector3(3.3f, 0.2f, 7f), Vector3.right, 3f, "COL_Hull_Starboard_06_2");
                ShellSweep(rig, new Vector3(-2f, 0.25f, 12f), Vector3.left, 3f, "COL_Hull_Port_02_2");
                ShellSweep(rig, new Vector3(0, 0, 13.3f), Vector3.forward, 3f, "COL_Hull_BowCap");
                ShellSweep(rig, new Vector3(0, 0, -12.5f), Vector3.back, 3f, "COL_Hull_SternCap");
                ShellSweep(rig, new Vector3(0, 2.5f, -7f), Vector3.left, 4f, "COL_Cabin_side_1");
                ShellSweep(rig, new Vector3(0, 2.5f, -7f), Vector3.right, 4f, "COL_Cabin_side_-1");
                ShellSweep(rig, new Vector3(0, 2.5f, -5.5f), Vector3.forward, 2f, "COL_Cabin_upper_Bow");
                ShellSweep(rig, new Vector3(0, 2.5f, -10f), Vector3.back, 2f, "COL_Cabin_upper_Aft");
            }
            else
            {
                ShellSweep(rig, new Vector3(-0.65f, -2f, 2.5f), Vector3.left, 1.2f, "COL_Wall_Port_02");
                ShellSweep(rig, new Vector3(0.65f, -2f, 2.5f), Vector3.right, 1.2f, "COL_Wall_Starboard_02");
                ShellSweep(rig, new Vector3(-0.65f, -2f, 1f), Vector3.left, 1.2f, "COL_Wall_Port_06");
                ShellSweep(rig, new Vector3(0.65f, -2f, 1f), Vector3.right, 1.2f, "COL_Wall_Starboard_06");
                ShellSweep(rig, new Vector3(-0.65f, -2f, -2.5f), Vector3.left, 1.2f, "COL_Wall_Port_13");
                ShellSweep(rig, new Vector3(0.65f, -2f, -2.5f), Vector3.right, 1.2f, "COL_Wall_Starboard_16");
            }
            var model = definition.Large ? "caravan" : "strannik";
            ModelData data;
            // Single throws unless the mesh contains exactly one part named Envelope, so a
            // malformed resource fails the whole check method.
            using (var stream = typeof(Plugin).Assembly.GetManifestResourceStream($"ValheimAirships.Models.{model}.vamesh")) data = ModelData.Read(stream);
            var envelope = data.Parts.Single(part => part.Name == "Envelope");
            var bags = rig.Envelope.GetComponents<CapsuleCollider>();
            var maximumGap = 0f;
            var checkedVertices = 0;
            foreach (var vertex in envelope.Vertices)
            {
                // Vertices whose Slot is greater than 3 are left out of the coverage measurement.
                if (vertex.Slot > 3) continue;
                var point = rig.Envelope.TransformPoint(new Vector3(vertex.X, vertex.Y, vertex.Z));
                // If no bag qualifies, the gap stays at float.MaxValue, and the coverage check
                // below then fails.
                var gap = float.MaxValue;
                foreach (var bag in bags)
                {
                    if (!bag.enabled || bag.isTrigger || bag.attachedRigidbody != body) continue;
                    // ClosestPoint returns the point itself when it lies inside the capsule, so
                    // covered vertices contribute a gap of 0.
                    gap = Mathf.Min(gap, Vector3.Distance(point, bag.ClosestPoint(point)));
                }
                maximumGap = Mathf.Max(maximumGap, gap);
                checkedVertices++;
            }
            Plugin.Log.LogInfo(definition.Name + " physical balloon coverage: clothVertices=" + checkedVertices + ", largestGap=" + maximumGap);
            // Needs more than 1000 sampled vertices and a largest distance from cloth to the
            // nearest bag below 2.5 cm.
            Check(checkedVertices > 1000 && maximumGap < 0.025f,
                definition.Name + " solid gas bags cover the actual cloth including nose, sides and tail");
        }

        /// <summary>
        /// Sweeps a standing-player capsule of radius 0.28, with sphere centres 0.28 and 1.52 above
        /// foot, so it spans 0 to 1.8 above foot. The sweep runs along the rig-local direction for
        /// distance units, on the piece layer only, ignoring triggers. It passes if any hit belongs
        /// to the rig's parent Rigidbody and its collider name contains expected as a substring.
        /// </summary>
        private void ShellSweep(AirshipVisualRig rig, Vector3 foot, Vector3 direction, float distance, string expected)
        {
            var bottom = rig.transform.TransformPoint(foot + Vector3.up * 0.28f);
            var top = rig.transform.TransformPoint(foot + Vector3.up * 1.52f);
            var mask = LayerMask.GetMask("piece");
            var hit = Physics.CapsuleCastAll(bottom, top, 0.28f, rig.transform.TransformDirection(direction),
                    distance, mask, QueryTriggerInteraction.Ignore)
                .Any(h => h.collider && h.collider.attachedRigidbody == rig.GetComponentInParent<Rigidbody>() &&
                    h.collider.name.IndexOf(expected, StringComparison.Ordinal) >= 0);
            Check(hit, "physical standing-player capsule is blocked by " + expected);
        }

    }
}
