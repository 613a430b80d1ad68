/*
 * Runs local smoke checks on airship visuals: it verifies that a captured legacy sail hierarchy
 * still matches its snapshot, that the airship's own visual rig is mounted and visible, maps
 * source transforms onto a cloned hierarchy by sibling path, and logs sail state. The coroutine
 * CaptureRefitLighting forces night, pins the game camera through Camera callbacks, takes
 * lights-off and lights-on screenshots and compares their pixels, then shoots daylight views of
 * each lamp mount. Its finally block unsubscribes the callbacks, restores lights, time of day,
 * camera and player, and writes a JSON report whether or not capture succeeded.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace ValheimAirships
{
    internal sealed partial class LocalSmokeChecks : MonoBehaviour
    {
        /// <summary>
        /// Returns true only when the source sail object survives, carries no SkitaletsController,
        /// and every captured entry still has the enabled and forceRenderingOff values recorded in
        /// the snapshot; a null state counts as not intact.
        /// </summary>
        private static bool LegacySourceIntact(LegacySailState state)
        {
            if (state == null || !state.Source || state.Source.GetComponent<SkitaletsController>())
            {
                return false;
            }

            // At least one captured renderer must have been enabled and none force-hidden in the
            // snapshot; otherwise the snapshot itself shows no visible sail and the check fails
            // early.
            LegacySailEntry[] renderers = state.Entries.Where(e => e.Source is Renderer).ToArray();
            if (renderers.Length == 0 || !renderers.Any(e => e.SourceEnabled) || renderers.Any(e => e.SourceForcedHidden))
            {
                return false;
            }

            // Each entry is compared against its live component; a destroyed source component
            // fails the check.
            foreach (LegacySailEntry entry in state.Entries)
            {
                if (!entry.Source || LegacyComponentEnabled(entry.Source) != entry.SourceEnabled)
                {
                    return false;
                }

                // Only renderers carry forceRenderingOff; LODGroup and LineConnect entries skip
                // this comparison because the cast yields null.
                Renderer renderer = entry.Source as Renderer;
                if (renderer && renderer.forceRenderingOff != entry.SourceForcedHidden)
                {
                    return false;
                }
            }

            // Counting components again under the source, inactive children included, catches
            // renderers, LOD groups or LineConnect links added or removed since the snapshot,
            // which the per-entry loop alone cannot see.
            return state.Source.GetComponentsInChildren<Renderer>(true).Length == renderers.Length
                && state.Source.GetComponentsInChildren<LODGroup>(true).Length == state.Entries.Count(e => e.Source is LODGroup)
                && state.Source.GetComponentsInChildren<LineConnect>(true).Length == state.Entries.Count(e => e.Source is LineConnect);
        }

        /// <summary>
        /// Checks that the rig sits under the boat, that all its mesh renderers draw, and that its
        /// anchor line is the LineRenderer on the AnchorConnection object and lives under the rig.
        /// Large definitions also need an active crane with a cargo box whose line renderers are
        /// all present, drawing and parented under the rig.
        /// </summary>
        private static bool LegacyOwnRigVisible(GameObject boat, AirshipVisualRig rig, AirshipDefinition definition)
        {
            if (!boat || !rig || !rig.transform.IsChildOf(boat.transform))
            {
                return false;
            }

            MeshRenderer[] renderers = rig.GetComponentsInChildren<MeshRenderer>(true);
            // An empty rig fails just like one with any hidden renderer.
            if (renderers.Length == 0 || renderers.Any(r => r.forceRenderingOff))
            {
                return false;
            }

            // GetComponent on the connection must return the very Anchor renderer, so an anchor
            // taken from another object fails.
            if (!rig.Anchor || rig.Anchor.forceRenderingOff
                || !rig.AnchorConnection || !rig.AnchorConnection.enabled
                || rig.AnchorConnection.GetComponent<LineRenderer>() != rig.Anchor
                || !rig.Anchor.transform.IsChildOf(rig.transform))
            {
                return false;
            }

            if (definition.Large)
            {
                AirshipCrane crane = AirshipCrane.For(boat.transform);
                if (!crane || !crane.isActiveAndEnabled || !crane.CargoBox)
                {
                    return false;
                }

                // Reads the crane's lines array by member name through GameAccess; a null or empty
                // array is treated as failure.
                LineRenderer[] lines = GameAccess.Read<LineRenderer[]>(crane, "lines");
                if (lines == null || lines.Length == 0 || lines.Any(r => !r || r.forceRenderingOff || !r.transform.IsChildOf(rig.transform)))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Reports the enabled flag for the three component kinds that sail entries hold; any other
        /// type, or null, reports false because the final cast fails.
        /// </summary>
        private static bool LegacyComponentEnabled(Component component)
        {
            Renderer renderer = component as Renderer;
            if (renderer)
            {
                return renderer.enabled;
            }

            LODGroup group = component as LODGroup;
            if (group)
            {
                return group.enabled;
            }

            LineConnect link = component as LineConnect;
            return link && link.enabled;
        }

        /// <summary>
        /// Finds the clone transform at the same place as source under sourceRoot by walking up
        /// from source to collect sibling indices and names, then replaying them down from
        /// cloneRoot. For example, sourceRoot/Mast/Sail with Mast at child index 2 and Sail at 0
        /// gives indices [2,0], path "Mast/Sail", and the clone walk GetChild(2) then GetChild(0),
        /// each checked by name.
        /// </summary>
        private static Transform LegacyCloneTransform(Transform sourceRoot, Transform cloneRoot, Transform source, out string path)
        {
            List<int> siblingIndices = new List<int>();
            List<string> names = new List<string>();
            Transform cursor = source;
            while (cursor && cursor != sourceRoot)
            {
                siblingIndices.Add(cursor.GetSiblingIndex());
                names.Add(cursor.name);
                cursor = cursor.parent;
            }

            // The walk collects leaf-first, so both lists are reversed to root-first order before
            // the path is built and the clone is descended.
            siblingIndices.Reverse();
            names.Reverse();
            // path is assigned on every return, failures included; when source is sourceRoot
            // itself the lists are empty, path is "<root>", and cloneRoot is returned unchanged.
            path = names.Count == 0 ? "<root>" : string.Join("/", names.ToArray());
            // If the walk ran out of parents without meeting sourceRoot, source lies outside that
            // hierarchy.
            if (cursor != sourceRoot)
            {
                return null;
            }

            cursor = cloneRoot;
            for (int i = 0; i < siblingIndices.Count; ++i)
            {
                // An index past the clone's child count means the clone has fewer children than
                // the source at that level.
                if (!cursor || siblingIndices[i] >= cursor.childCount)
                {
                    return null;
                }

                cursor = cursor.GetChild(siblingIndices[i]);
                // Matching the name as well as the index rejects a clone whose children were
                // reordered or renamed.
                if (cursor.name != names[i])
                {
                    return null;
                }
            }

            return cursor;
        }

        /// <summary>
        /// Writes one log line per captured entry, showing the clone's current enabled and
        /// forceRenderingOff values beside the source values from the snapshot; a null state logs a
        /// single line saying nothing was captured.
        /// </summary>
        private static void LogLegacySailState(LegacySailState state, string name, string stage)
        {
            if (state == null)
            {
                Plugin.Log.LogInfo($"LOCAL QA LEGACY SAIL {name} {stage}: no captured native hierarchy");
                return;
            }

            foreach (LegacySailEntry entry in state.Entries)
            {
                Renderer cloneRenderer = entry.Clone as Renderer;
                // LegacyComponentEnabled receives the clone here, so a missing clone logs
                // enabled=False.
                Plugin.Log.LogInfo($"LOCAL QA LEGACY SAIL {name} {stage}: path={entry.Path}; type={(entry.Source ? entry.Source.GetType().FullName : "missing-source")}; clone={(entry.Clone ? "present" : "missing")}; enabled={LegacyComponentEnabled(entry.Clone)}; forceRenderingOff={(cloneRenderer ? cloneRenderer.forceRenderingOff.ToString() : "n/a")}; originalEnabled={entry.SourceEnabled}; originalForceRenderingOff={entry.SourceForcedHidden}");
            }
        }

        /// <summary>
        /// Coroutine that records night screenshots of the rig with lights off then on, passes when
        /// the measured region brightens enough, and then records daylight views of each lamp
        /// mount. It does nothing unless a -airships-qa-capture-dir= argument is given, and records
        /// a failed check and stops when any prerequisite is missing.
        /// </summary>
        private IEnumerator CaptureRefitLighting(GameObject boat, AirshipVisualRig rig, AirshipDefinition definition)
        {
            string captureDirectory = null;
            // Every argument is scanned, so when the prefix appears more than once the last value
            // wins.
            foreach (string arg in Environment.GetCommandLineArgs())
            {
                if (arg.StartsWith("-airships-qa-capture-dir=", StringComparison.Ordinal))
                {
                    captureDirectory = arg.Substring("-airships-qa-capture-dir=".Length);
                }
            }
            if (string.IsNullOrWhiteSpace(captureDirectory))
            {
                yield break;
            }

            string directory = null;
            string error = null;
            try
            {
                // Relative paths are rejected, the directory is created if absent, and a directory
                // that is a reparse point is refused; any exception is kept as a message and
                // reported as a failed check.
                if (!Path.IsPathRooted(captureDirectory))
                {
                    throw new ArgumentException("Capture directory must be absolute");
                }
                directory = Path.GetFullPath(captureDirectory);
                Directory.CreateDirectory(directory);
                if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0)
                {
                    throw new IOException("Capture directory must not be a reparse point");
                }
            }
            catch (Exception problem) { error = problem.Message; }
            if (error != null)
            {
                Check(false, $"{definition.Name} night capture directory: {error}");
                yield break;
            }

            AirshipLighting lighting = rig.GetComponent<AirshipLighting>();
            EnvMan env = EnvMan.instance;
            // The GameCamera instance is read from its static m_instance field through reflection.
            GameCamera gameCamera = AccessTools.Field(typeof(GameCamera), "m_instance").GetValue(null) as GameCamera;
            Camera camera = gameCamera ? gameCamera.GetComponent<Camera>() : null;
            // Transform.Find with a plain name searches direct children only, so the switch must
            // be an immediate child of the rig.
            Transform button = rig.transform.Find("MA_LightSwitch");
            // The player must be free, neither attached nor holding a doodad controller, before
            // the camera is taken over.
            if (!boat || !lighting || !env || !camera || !button || !player || player.IsAttached() || player.GetDoodadController() != null)
            {
                Check(false, $"{definition.Name} native night capture has a free player, real camera and switch");
                yield break;
            }

            ZNetView view = boat.GetComponent<ZNetView>();
            Ship ship = boat.GetComponent<Ship>();
            Rigidbody body = boat.GetComponent<Rigidbody>();
            // The capture changes the ship's light flag and writes it back to the ZDO afterwards,
            // so it requires a valid view owned by this client.
            if (!view || !view.IsValid() || !view.IsOwner() || !ship || !body)
            {
                Check(false, $"{definition.Name} native night capture requires the disposable ship owner");
                yield break;
            }

            // The report starts as incomplete and snapshots the debug time settings, lights state
            // and quality settings that the finally block restores and compares against.
            LightingCaptureReport report = new LightingCaptureReport
            {
                version = "0.2.39",
                prefab = definition.Prefab,
                status = "incomplete",
                originalDebugDay = env.m_debugTimeOfDay,
                originalDebugTime = env.m_debugTime,
                originalLightsOn = lighting.IsOn,
                qualityBefore = LightingCaptureQuality.Read(),
                measurement = "Actual native postprocessed PNG pixels; center crop is 1:1, no resize. ROI excludes emissive native fixtures. RGB luminance is a visible-image metric, not physical lux.",
            };
            // Player and camera poses and field of view are saved for restoration; previousFov is
            // also the field of view forced on every recorded frame.
            Vector3 previousPlayerPosition = player.transform.position;
            Vector3 previousCameraPosition = camera.transform.position;
            Quaternion previousPlayerRotation = player.transform.rotation;
            Quaternion previousCameraRotation = camera.transform.rotation;
            float previousFov = camera.fieldOfView;
            // Eye and focus points are rig-space offsets, one pair for large definitions and one
            // for small, so the shot follows the ship's current position and tilt.
            Vector3 desiredPosition = rig.transform.TransformPoint(definition.Large ? new Vector3(0f, 2.1f, -7.8f) : new Vector3(0f, -0.1f, -0.6f));
            Vector3 focus = rig.transform.TransformPoint(definition.Large ? new Vector3(0f, 0.42f, -6.2f) : new Vector3(0f, -1.94f, 0.2f));
            Quaternion desiredRotation = Quaternion.LookRotation(focus - desiredPosition, rig.transform.up);
            // These locals are written by the beforeRender callback and read by the coroutine,
            // tying each saved frame to what the camera actually rendered.
            int renderedFrame = -1;
            Vector3 actualPosition = Vector3.zero;
            Quaternion actualRotation = Quaternion.identity;
            float actualFov = 0f;
            float positionError = 0f;
            float angleError = 0f;
            bool actualState = false;
            bool subscribed = false;
            bool recording = false;
            // Before culling, each recording frame overwrites the game camera pose and field of
            // view with the desired values; other cameras are ignored.
            Camera.CameraCallback beforeCull = c =>
            {
                if (recording && c == camera)
                {
                    c.transform.SetPositionAndRotation(desiredPosition, desiredRotation);
                    c.fieldOfView = previousFov;
                }
            };
            // Right before rendering, the callback records the frame number, real pose, field of
            // view and light state, and measures the pose error, so later checks can reject a
            // frame where the camera moved after culling.
            Camera.CameraCallback beforeRender = c =>
            {
                if (!recording || c != camera)
                {
                    return;
                }
                renderedFrame = Time.frameCount;
                actualPosition = c.transform.position;
                actualRotation = c.transform.rotation;
                actualFov = c.fieldOfView;
                positionError = Vector3.Distance(actualPosition, desiredPosition);
                angleError = Quaternion.Angle(actualRotation, desiredRotation);
                actualState = lighting.IsOn;
            };
            List<LightingCaptureFrame> frames = new List<LightingCaptureFrame>();
            try
            {
                // Debug time of day at time 0 forces night, held for three seconds before
                // recording begins.
                env.m_debugTimeOfDay = true;
                env.m_debugTime = 0f;
                yield return new WaitForSeconds(3f);
                // subscribed is set right after adding the handlers, so the finally block removes
                // them only when they were added.
                Camera.onPreCull += beforeCull;
                Camera.onPreRender += beforeRender;
                subscribed = true;
                recording = true;
                // Off is captured first and on second; the pixel comparison below relies on this
                // order, reading frames[0] as off and frames[1] as on.
                foreach (bool on in new[] { false, true })
                {
                    string rejection = null;
                    // RequestCaptureLightState reports a rejection through the callback; any
                    // rejection ends the A/B loop with that message as the report error.
                    yield return RequestCaptureLightState(lighting, rig, button, ship, body, on, value => rejection = value);
                    if (rejection != null) { report.error = rejection; break; }
                    // After a 0.6 second settle, WaitForEndOfFrame resumes once this frame has
                    // rendered, so renderedFrame should equal the current frame count if the
                    // callbacks ran.
                    yield return new WaitForSeconds(0.6f);
                    yield return new WaitForEndOfFrame();
                    // The frame is rejected when the boat or rig is gone, ownership is lost, no
                    // render was recorded this frame, the camera is more than 0.001 units or 0.05
                    // degrees off, or the light state at render or now differs from the intended
                    // one.
                    if (!boat || !rig || !view.IsValid() || !view.IsOwner() || renderedFrame != Time.frameCount || positionError > 0.001f || angleError > 0.05f || actualState != on || lighting.IsOn != on)
                    {
                        report.error = "Actual rendered camera/light/ship state did not match the intended A/B state";
                        break;
                    }
                    LightingCaptureFrame captured = new LightingCaptureFrame
                    {
                        state = on ? "on" : "off",
                        utc = DateTime.UtcNow.ToString("O"),
                        unityFrame = renderedFrame,
                        cameraPosition = actualPosition,
                        cameraRotation = actualRotation,
                        fov = actualFov,
                        posePositionError = positionError,
                        poseAngleError = angleError,
                        shipPosition = boat.transform.position,
                        shipRotation = boat.transform.rotation,
                        actualLightsOn = actualState,
                        debugTime = env.m_debugTime,
                    };
                    // Sun details are recorded only when the render settings have a sun light.
                    Light sun = RenderSettings.sun;
                    if (sun)
                    {
                        captured.sunPosition = sun.transform.eulerAngles;
                        captured.sunIntensity = sun.intensity;
                        captured.sunShadows = sun.shadows.ToString();
                    }
                    // File names combine prefab, state and a millisecond UTC timestamp.
                    string file = definition.Prefab + "-night-" + captured.state + "-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff") + ".png";
                    captured.file = Path.Combine(directory, file);
                    // CaptureLightingPixels fills the frame's pixel and ROI fields and reports
                    // failure through error; a failure stops the loop, leaving fewer than two
                    // frames.
                    if (!CaptureLightingPixels(camera, rig, captured, out error))
                    {
                        report.error = error;
                        break;
                    }
                    frames.Add(captured);
                    Plugin.Log.LogInfo($"LOCAL QA NIGHT FRAME {definition.Name} {captured.state} {captured.file}; actualFrame={captured.unityFrame}; actualPoseError={captured.posePositionError}/{captured.poseAngleError}; ROI RGB luminance={captured.roiMeanRgbLuminance}");
                }

                // Both frames must exist and both ROIs must exclude emissive fixtures before any
                // pixel comparison is made.
                bool pixelEvidence = frames.Count == 2 && frames[0].roiExcludesEmissiveFixtures && frames[1].roiExcludesEmissiveFixtures;
                if (pixelEvidence)
                {
                    LightingCaptureFrame off = frames[0], on = frames[1];
                    report.meanBrightnessIncrease = on.roiMeanRgbLuminance - off.roiMeanRgbLuminance;
                    int brighter = 0;
                    int total = 0;
                    // Both frames are indexed with the off frame's ROI and width, so the
                    // comparison depends on both captures having identical size and ROI.
                    for (int y = off.roiY; y < off.roiY + off.roiHeight; ++y)
                    {
                        for (int x = off.roiX; x < off.roiX + off.roiWidth; ++x)
                        {
                            int index = y * off.width + x;
                            ++total;
                            // A pixel counts as brighter when its luminance rises by more than
                            // 0.010.
                            if (PixelLuminance(on.pixels[index]) - PixelLuminance(off.pixels[index]) > 0.010f) ++brighter;
                        }
                    }
                    report.brighterPixelFraction = total > 0 ? (float)brighter / total : 0f;
                    // Passing needs a mean ROI luminance rise above 0.015 and more than 60%
                    // brighter pixels; for example, a 100 by 50 ROI with 3,200 brighter pixels
                    // gives 0.64, which passes only if the mean rise also exceeds 0.015.
                    pixelEvidence = report.meanBrightnessIncrease > 0.015f && report.brighterPixelFraction > 0.6f;
                }
                Check(pixelEvidence, $"{definition.Name} actual night PNG wood ROI brightens with native work lights (mean delta={report.meanBrightnessIncrease.ToString("0.000")}, brighter fraction={report.brighterPixelFraction.ToString("0.000")})");
                report.status = pixelEvidence ? "passed scoped native pixels" : "failed or invalid pixel comparison";
                // An earlier capture error is kept; the generic message fills in only when no
                // specific error was recorded.
                if (!pixelEvidence && report.error == null)
                {
                    report.error = "Two native frames with fixture-free wood ROI and sufficient measured brightening were not obtained";
                }
                // Mount views are shot only after the night comparison passes, and are written to
                // a mounts subfolder.
                if (pixelEvidence)
                {
                    string mountDirectory = Path.Combine(directory, "mounts");
                    Directory.CreateDirectory(mountDirectory);
                    List<LightingCaptureFrame> views = new List<LightingCaptureFrame>();

                    // Overview eyes and targets are paired by index in rig space: three for large
                    // definitions, two for small ones, where index 0 is labelled bow and 1 stern.
                    Vector3[] overviewEyes = definition.Large
                        ? new[] { new Vector3(6.4f, 2.4f, 13f), new Vector3(0f, 2.5f, -7.8f), new Vector3(6.05f, 3.57f, 6.7f) }
                        : new[] { new Vector3(2f, -0.25f, 6.4f), new Vector3(2.4f, -1.1f, -6.4f) };
                    Vector3[] overviewTargets = definition.Large
                        ? new[] { AirshipLampMount.CaravanDeckCenters[1], AirshipLampMount.CaravanCabinCenters[0], new Vector3(4.492728f, 3.570001f, 6.606251f) }
                        : new[]
                        {
                            AirshipLampMount.BowAttachment - Vector3.up * 0.15f,
                            AirshipLampMount.SternAttachment - Vector3.up * 0.15f,
                        };
                    List<LightingMountView> mountViews = new List<LightingMountView>();
                    for (int index = 0; index < overviewEyes.Length; ++index)
                    {
                        mountViews.Add(new LightingMountView
                        {
                            Eye = overviewEyes[index],
                            Target = overviewTargets[index],
                            On = true,
                            Subject = definition.Large ? "caravan-overview-" + index : index == 0 ? "bow" : "stern",
                            Role = "overview",
                        });
                    }

                    // Small definitions get a hanging-contact and a pendant-clearance view per
                    // mount, labelled bow when the lamp name contains Bow, then continue past the
                    // large-only views.
                    foreach (AirshipLampMount mount in rig.GetComponentsInChildren<AirshipLampMount>(true))
                    {
                        if (!definition.Large)
                        {
                            bool bow = mount.Lamp.name.Contains("Bow");
                            string subject = bow ? "bow" : "stern";
                            Vector3 attachment = mount.AttachmentInModel;
                            mountViews.Add(new LightingMountView
                            {
                                Subject = subject,
                                Role = "hanging-contact",
                                On = false,
                                Target = attachment - Vector3.up * 0.10f,
                                Eye = attachment + new Vector3(0.9f, -0.13f, bow ? 0.7f : -0.7f),
                            });
                            mountViews.Add(new LightingMountView
                            {
                                Subject = subject,
                                Role = "pendant-clearance",
                                On = false,
                                Target = Vector3.Lerp(attachment, mount.BulbInModel, 0.6f),
                                Eye = attachment + new Vector3(1.35f, 0.28f, bow ? 1.05f : -1.05f),
                            });
                            continue;
                        }

                        Vector3 bulb = mount.BulbInModel;
                        // side is the sign of the bulb's x and mirrors eye offsets to the bulb's
                        // side; Mathf.Sign returns 1 for zero.
                        float side = Mathf.Sign(bulb.x);
                        // Tabletop fixtures get a base view, plus a lit appearance view for table
                        // indices 0 and 5 only.
                        if (mount.TabletopFixture)
                        {
                            Vector3 shelf = mount.AttachmentInModel;
                            mountViews.Add(new LightingMountView
                            {
                                Subject = mount.Lamp.name,
                                Role = "table-base",
                                On = false,
                                Target = shelf + Vector3.up * 0.10f,
                                Eye = shelf + new Vector3(side * 1.5f, 0.52f, 0.95f),
                            });
                            if (mount.TableIndex == 0 || mount.TableIndex == 5)
                            {
                                mountViews.Add(new LightingMountView
                                {
                                    Subject = mount.Lamp.name,
                                    Role = "table-appearance",
                                    On = true,
                                    Target = shelf + Vector3.up * 0.22f,
                                    Eye = shelf + new Vector3(side * 1.8f, 0.58f, 1.2f),
                                });
                            }
                        }
                        Vector3 attachmentTarget;
                        Vector3 attachmentEye;
                        // The support-bridge view is chosen by fixture source or bulb z: INT_Cabin
                        // sources, then bulbs within 0.1 of z -4.6375, then within 0.1 of z -11.2;
                        // any other mount adds no support view.
                        if (mount.FixtureSource.StartsWith("INT_Cabin", StringComparison.Ordinal))
                        {
                            attachmentTarget = new Vector3(side * 2.27375f, bulb.y, bulb.z);
                            attachmentEye = attachmentTarget + new Vector3(-side * 1.10f, 0.12f, 0.45f);
                        }
                        else if (Mathf.Abs(bulb.z + 4.6375f) < 0.1f)
                        {
                            attachmentTarget = new Vector3(bulb.x, 0.17f, bulb.z);
                            attachmentEye = attachmentTarget + new Vector3(side * 1.00f, 0.70f, 0.50f);
                        }
                        else if (Mathf.Abs(bulb.z + 11.2f) < 0.1f)
                        {
                            attachmentTarget = new Vector3(side * 3.70f, 0.32f, bulb.z);
                            attachmentEye = attachmentTarget + new Vector3(side * 0.90f, 0.50f, 1.10f);
                        }
                        else
                        {
                            continue;
                        }
                        mountViews.Add(new LightingMountView
                        {
                            Subject = mount.Lamp.name,
                            Role = "support-bridge",
                            On = false,
                            Target = attachmentTarget,
                            Eye = attachmentEye,
                        });
                    }

                    // Mount views use debug time 0.5 and a two-second wait before the first shot.
                    env.m_debugTime = 0.5f;
                    yield return new WaitForSeconds(2f);
                    for (int viewIndex = 0; viewIndex < mountViews.Count; ++viewIndex)
                    {
                        LightingMountView planned = mountViews[viewIndex];
                        // The switch is toggled only when the current light state differs from the
                        // view's planned state; a failed toggle records a failed check and the
                        // view is still attempted.
                        if (lighting.IsOn != planned.On)
                        {
                            string rejection = null;
                            yield return RequestCaptureLightState(lighting, rig, button, ship, body, planned.On, value => rejection = value);
                            yield return new WaitForSeconds(0.25f);
                            Check(rejection == null && lighting.IsOn == planned.On, $"{definition.Name} daylight mount views set the actual fixture light state through its switch" + (rejection == null ? "" : "; " + rejection));
                        }

                        // Updating desiredPosition and desiredRotation, which the callbacks
                        // capture, moves the pinned camera for the next render.
                        desiredPosition = rig.transform.TransformPoint(planned.Eye);
                        Vector3 mountFocus = rig.transform.TransformPoint(planned.Target);
                        desiredRotation = Quaternion.LookRotation(mountFocus - desiredPosition, rig.transform.up);
                        yield return new WaitForSeconds(0.2f);
                        yield return new WaitForEndOfFrame();
                        LightingCaptureFrame mountFrame = new LightingCaptureFrame
                        {
                            state = planned.On ? "mounted-fixture-on" : "mounted-fixture-off",
                            subject = planned.Subject,
                            viewRole = planned.Role,
                            utc = DateTime.UtcNow.ToString("O"),
                            unityFrame = renderedFrame,
                            cameraPosition = actualPosition,
                            cameraRotation = actualRotation,
                            fov = actualFov,
                            posePositionError = positionError,
                            poseAngleError = angleError,
                            shipPosition = boat.transform.position,
                            shipRotation = boat.transform.rotation,
                            actualLightsOn = actualState,
                            debugTime = env.m_debugTime,
                            file = Path.Combine(mountDirectory, definition.Prefab + "-fixture-" + viewIndex + ".png"),
                        };
                        // A still counts only if this frame's render had the pose within tolerance
                        // and the planned light state; && stops at the first failed test, so no
                        // PNG is written for a mismatched frame.
                        bool mounted = renderedFrame == Time.frameCount && positionError < 0.001f && angleError < 0.05f && actualState == planned.On && CaptureLightingPixels(camera, rig, mountFrame, out error);
                        Check(mounted, $"{definition.Name} native mounted-fixture still {viewIndex} records the actual camera and ship pose");
                        if (mounted)
                        {
                            views.Add(mountFrame);
                        }
                    }
                    // Only successful mount stills are listed in the JSON written beside them.
                    File.WriteAllText(Path.Combine(mountDirectory, definition.Prefab + "-fixture-views.json"), LightingEvidenceJson(views.ToArray()));
                }
            }
            finally
            {
                // Clearing recording first stops the callbacks from moving the camera while it is
                // being restored.
                recording = false;
                if (subscribed)
                {
                    Camera.onPreCull -= beforeCull;
                    Camera.onPreRender -= beforeRender;
                }
                // The original lights flag is written to the ZDO key ma_lights_on and applied
                // through the lighting component's Apply method, only while this client still owns
                // the view.
                if (view && view.IsValid() && view.IsOwner())
                {
                    view.GetZDO().Set("ma_lights_on", report.originalLightsOn);
                    if (lighting)
                    {
                        GameAccess.Call(lighting, "Apply", new object[] { report.originalLightsOn });
                    }
                }
                if (env)
                {
                    env.m_debugTimeOfDay = report.originalDebugDay;
                    env.m_debugTime = report.originalDebugTime;
                }
                if (camera)
                {
                    camera.transform.SetPositionAndRotation(previousCameraPosition, previousCameraRotation);
                    camera.fieldOfView = previousFov;
                }
                if (player)
                {
                    Position(previousPlayerPosition, previousPlayerRotation);
                }
                // Restored values are read back from live state, so restoration is judged on what
                // actually happened; a destroyed environment yields NaN time, which never equals
                // the original and fails the check.
                report.frames = frames.ToArray();
                report.qualityAfter = LightingCaptureQuality.Read();
                report.restoredDebugDay = env && env.m_debugTimeOfDay;
                report.restoredDebugTime = env ? env.m_debugTime : float.NaN;
                report.restoredLightsOn = lighting && lighting.IsOn;
                bool qualityUnchanged = report.qualityBefore.SameValues(report.qualityAfter);
                report.qualityUnchanged = qualityUnchanged;
                bool restored = qualityUnchanged
                    && report.restoredDebugDay == report.originalDebugDay
                    && report.restoredDebugTime == report.originalDebugTime
                    && report.restoredLightsOn == report.originalLightsOn;
                Check(restored, $"{definition.Name} night capture restores environment, switch and graphics settings");
                if (!restored)
                {
                    report.status = "failed restoration";
                    report.error = report.error + "; environment/switch/quality restoration did not match its snapshot";
                }
                // A report write failure is only logged as a warning, so an IO error here does not
                // escape the finally block.
                try
                {
                    string reportPath = Path.Combine(directory, definition.Prefab + "-night-report-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff") + ".json");
                    File.WriteAllText(reportPath, LightingEvidenceJson(report));
                    Plugin.Log.LogInfo($"LOCAL QA NIGHT REPORT {reportPath}");
                }
                catch (Exception problem)
                {
                    Plugin.Log.LogWarning($"Native lighting capture report write failed: {problem.Message}");
                }
            }
        }
    }
}
