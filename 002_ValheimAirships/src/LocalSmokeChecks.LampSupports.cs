/*
 * Runs in-game smoke checks for caravan animal views and authored lamp supports, and sets aside
 * and restores cabin rest status effects. CaptureAnimalView runs only when a capture-directory
 * argument is given: it pins the game camera to a rig-relative pose for rendering, checks the pose
 * that was rendered, and saves pixels plus a JSON record. CheckAuthoredLampSupports checks the
 * support components, then loads the embedded caravan mesh and calls AuditLampSupportGrid twice
 * per support; that audit uses LampAuditPartOrigin and LampSupportInsideMetal.
 * ParkCabinRestEffects and RestoreCabinRestEffects work as a pair around code that must run
 * without the resting and rested effects.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Airships.Core;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace ValheimAirships
{
    internal sealed partial class LocalSmokeChecks : MonoBehaviour
    {
        /// <summary>
        /// Coroutine that photographs the animal well for one named state. When nativeScale is
        /// omitted, Vector3.one is recorded.
        /// </summary>
        private IEnumerator CaptureAnimalView(GameObject boat, AirshipVisualRig rig, string state, Character animal, Vector3? nativeScale = null)
        {
            // The first argument with this exact ordinal prefix wins, and the text after the
            // prefix is the base capture directory.
            string captureArg = Environment.GetCommandLineArgs()
                .FirstOrDefault(a => a.StartsWith("-airships-qa-capture-dir=", StringComparison.Ordinal));
            // With no capture argument the coroutine ends before calling Check, so nothing is
            // recorded for this state.
            if (captureArg == null)
            {
                yield break;
            }

            string destination = Path.Combine(captureArg.Substring("-airships-qa-capture-dir=".Length), "animals");
            Directory.CreateDirectory(destination);
            Camera camera = GameCamera.instance ? GameCamera.instance.GetComponent<Camera>() : null;
            // A missing camera is logged as a failed check under the same message the success path
            // uses, so results match by name.
            if (!camera)
            {
                Check(false, "Караван animal " + state + " native photograph records the current ship and camera pose");
                yield break;
            }

            // Saved so the finally block can put the camera back after the forced pose.
            var oldPosition = camera.transform.position;
            var oldRotation = camera.transform.rotation;
            // Poses are rig-local offsets turned into world space by TransformPoint, with the
            // rig's up vector, so the view follows the ship's position, heading and tilt. States
            // starting with "cargo-" sit at (0, 5.5, 15.5) aimed at (0, 1, 10); all other states
            // sit at (6.8, 3.7, 7.5) aimed at (0, 0.7, 3.5).
            bool cargo = state.StartsWith("cargo-", StringComparison.Ordinal);
            Vector3 desired = rig.transform.TransformPoint(cargo
                ? new Vector3(0f, 5.5f, 15.5f)
                : new Vector3(6.8f, 3.7f, 7.5f));
            Quaternion desiredRotation = Quaternion.LookRotation(
                rig.transform.TransformPoint(cargo ? new Vector3(0f, 1.0f, 10f) : new Vector3(0f, 0.7f, 3.5f)) - desired,
                rig.transform.up);
            // Stays -1 until the render callback fires for this camera, which makes the frame
            // comparison below fail.
            int frame = -1;
            Vector3 actual = Vector3.zero;
            Quaternion actualRotation = Quaternion.identity;
            // Runs right before culling, so any pose set earlier in the frame by camera control is
            // replaced for rendering.
            Camera.CameraCallback pre = c =>
            {
                if (c == camera)
                {
                    c.transform.SetPositionAndRotation(desired, desiredRotation);
                }
            };
            // Records the pose actually used for rendering and the frame it belongs to.
            Camera.CameraCallback rendered = c =>
            {
                if (c == camera)
                {
                    frame = Time.frameCount;
                    actual = c.transform.position;
                    actualRotation = c.transform.rotation;
                }
            };
            // The finally block removes both callbacks and restores the camera when the iterator
            // finishes or throws.
            try
            {
                Camera.onPreCull += pre;
                Camera.onPreRender += rendered;
                // Waits 0.2 s of scaled time, then the end of frame, so the current frame has
                // finished rendering before pixels are read.
                yield return new WaitForSeconds(0.2f);
                yield return new WaitForEndOfFrame();

                var image = new LightingCaptureFrame
                {
                    subject = "caravan-animals",
                    viewRole = "animal-well-" + state,
                    state = state,
                    utc = DateTime.UtcNow.ToString("O"),
                    unityFrame = frame,
                    cameraPosition = actual,
                    cameraRotation = actualRotation,
                    posePositionError = Vector3.Distance(actual, desired),
                    poseAngleError = Quaternion.Angle(actualRotation, desiredRotation),
                    fov = camera.fieldOfView,
                    shipPosition = boat.transform.position,
                    shipRotation = boat.transform.rotation,
                    file = Path.Combine(destination, "MA_Caravan-animals-" + state + ".png")
                };
                // The callback must have fired in this same frame, and the pose must be within
                // 0.001 units and 0.05 degrees. Because && short-circuits, CaptureLightingPixels
                // runs only after those tests pass.
                bool ok = frame == Time.frameCount && image.posePositionError < 0.001f && image.poseAngleError < 0.05f
                    && CaptureLightingPixels(camera, rig, image, out string error);
                Check(ok, "Караван animal " + state + " native photograph records the current ship and camera pose");
                // Cargo indicators are optional and fall back to 0 below. The well geometry and
                // cage components are read directly.
                var cargoIndicators = rig.GetComponent<AirshipCargoIndicators>();
                if (ok)
                {
                    // The JSON evidence sits next to the PNG and has the same base name.
                    string evidence = Path.Combine(destination, "MA_Caravan-animals-" + state + ".json");
                    var qa = new QaAnimalPhoto
                    {
                        state = state,
                        utc = image.utc,
                        image = image,
                        wellOpen = rig.GetComponent<AirshipAnimalWellGeometry>().Open,
                        visibleCages = rig.GetComponent<AirshipAnimalCages>().VisibleCount,
                        animalUid = animal ? animal.GetZDOID().ToString() : "none",
                        visibleCargoProps = cargoIndicators ? cargoIndicators.VisibleCount : 0,
                        cargoFillRatio = cargoIndicators ? cargoIndicators.FillRatio : 0f,
                        animalName = animal ? animal.GetHoverName() : "none",
                        animalPosition = animal ? animal.transform.position : Vector3.zero,
                        animalScale = animal ? animal.transform.localScale : Vector3.one,
                        nativeAnimalScale = nativeScale ?? Vector3.one
                    };
                    File.WriteAllText(evidence, LightingEvidenceJson(qa));
                }
            }
            finally
            {
                Camera.onPreCull -= pre;
                Camera.onPreRender -= rendered;
                if (camera)
                {
                    camera.transform.SetPositionAndRotation(oldPosition, oldRotation);
                }
            }
        }

        /// <summary>
        /// Formats with five fixed decimals and invariant culture, so 0.5f gives "0.50000" whatever
        /// the locale.
        /// </summary>
        private static string AnimalNumber(float value)
        {
            return value.ToString("F5", CultureInfo.InvariantCulture);
        }

        private IEnumerator CheckAuthoredLampSupports(GameObject boat, AirshipVisualRig rig, AirshipDefinition definition)
        {
            // Only large definitions are checked. Others end with no Check call.
            if (!definition.Large)
            {
                yield break;
            }
            var supports = rig.GetComponentsInChildren<AirshipAuthoredLampSupport>(true);
            // The components are gathered first, and their fields are read after two frames have
            // passed.
            yield return null;
            yield return null;
            // Needs exactly six supports, split two each among the three kinds.
            bool six = supports.Length == 6
                && new[] { "CabinWallSpacer", "MidDeckPedestal", "SternOutrigger" }
                    .All(kind => supports.Count(s => s.Kind == kind) == 2);
            // Each support needs its references set, at least one hardware transform with every
            // hardware transform under the rig, and its lamp bulb and emissive glass centre within
            // 0.002 of their recorded original model-space positions.
            bool attached = supports.All(s =>
                s.Mount && s.ModelRoot == rig.transform && s.CoreBox && s.WoodGeometry && s.FixtureGeometry && s.Hardware.Length > 0
                && s.Hardware.All(t => t && t.IsChildOf(rig.transform))
                && Vector3.Distance(rig.transform.InverseTransformPoint(s.Mount.Lamp.transform.position), s.OriginalBulbInModel) < 0.002f
                && Vector3.Distance(s.Mount.EmissiveBoundsInModel.center, s.OriginalGlassCenterInModel) < 0.002f
            );
            // Every cabin light must be a lamp mount within 0.02 of one of the known cabin centres
            // in rig-local space. An empty light list passes.
            bool fixtureStayed = rig.CabinLights.All(lamp =>
                lamp
                && lamp.GetComponent<AirshipLampMount>()
                && AirshipLampMount.CaravanCabinCenters.Any(center =>
                    Vector3.Distance(rig.transform.InverseTransformPoint(lamp.transform.position), center) < 0.02f)
            );
            Check(six && attached && fixtureStayed, definition.Name + " six structural lamp supports retain timber and metal contact while the two cabin fixtures stay unchanged");

            ModelData model;
            // The mesh comes from an embedded resource, and the stream is disposed once it has
            // been read.
            using (var stream = typeof(Plugin).Assembly.GetManifestResourceStream("ValheimAirships.Models.caravan.vamesh"))
                model = ModelData.Read(stream);
            bool timberGrid = true;
            bool metalGrid = true;
            // Both audits run for every support even after one fails, so each support gets its log
            // line. The flags combine with &=.
            foreach (var support in supports)
            {
                bool timber = AuditLampSupportGrid(
                    model, support, support.WoodPart, support.AnchorInModel,
                    support.NormalInModel, support.WoodAlongInModel, support.WoodHalfSize,
                    support.WoodEmbedDepth, false, out int timberHits, out float timberDepth);
                bool metal = AuditLampSupportGrid(
                    model, support, support.FixturePart, support.ContactInModel,
                    support.ContactNormalInModel, support.ContactAlongInModel,
                    support.ContactHalfSize, support.ContactEmbedDepth, true,
                    out int metalHits, out float metalDepth);
                timberGrid &= timber;
                metalGrid &= metal;
                Plugin.Log.LogInfo("LOCAL QA AUTHORED SUPPORT " + support.Kind
                    + "; anchor=" + support.AnchorInModel + "; woodPart=" + support.WoodPart
                    + "; woodProbeHits=" + timberHits + "/25; minimumWoodDepth=" + timberDepth.ToString("F5", CultureInfo.InvariantCulture)
                    + "; fixturePart=" + support.FixturePart + "; fixtureProbeHits=" + metalHits
                    + "/25; minimumFixtureVerifiedEmbed=" + metalDepth.ToString("F5", CultureInfo.InvariantCulture));
            }
            // Timber and fixture contact are reported as separate checks, and both also need the
            // count of six.
            Check(supports.Length == 6 && timberGrid, definition.Name + " all six lantern support roots overlap actual source wood on 25 independent face probes each");
            Check(supports.Length == 6 && metalGrid, definition.Name + " all six timber bridges overlap the existing metal fixture on 25 independent face probes each");
        }

        /// <summary>
        /// Casts a 5x5 grid of rays along -outward from 0.25 units outside the contact plane
        /// against one part's triangles. A probe passes when it finds a front face near the plane
        /// facing outward, a back face behind it, enough thickness or, for metal only, an embed
        /// point inside the closed mesh, and an embed point inside the support's core box. Returns
        /// true only when all 25 probes pass.
        /// </summary>
        private static bool AuditLampSupportGrid(ModelData model, AirshipAuthoredLampSupport support, string partName, Vector3 center, Vector3 outward, Vector3 along, Vector2 halfSize, float embed, bool metal, out int covered, out float minimumDepth)
        {
            covered = 0;
            minimumDepth = float.PositiveInfinity;
            var part = model.Parts.FirstOrDefault(p => p.Name == partName);
            // A missing part or core box returns false with covered 0 and minimumDepth still
            // infinite.
            if (part == null || !support.CoreBox)
            {
                return false;
            }
            var pivot = LampAuditPartOrigin(model, part);
            outward.Normalize();
            // Rebuilds an orthonormal frame. If along is parallel to outward, the projection is
            // zero and that grid axis collapses.
            along = Vector3.ProjectOnPlane(along, outward).normalized;
            var across = Vector3.Cross(outward, along).normalized;
            Vector3 direction = -outward;
            const float offset = 0.25f;
            bool ok = true;
            for (int yi = 0; yi < 5; ++yi)
            {
                for (int xi = 0; xi < 5; ++xi)
                {
                    // For xi = 0..4 the across offset steps evenly from -halfSize.x to
                    // +halfSize.x. With halfSize.x = 0.1 this gives -0.1, -0.05, 0, 0.05, 0.1.
                    Vector3 origin = center + outward * offset
                        + across * Mathf.Lerp(-halfSize.x, halfSize.x, xi / 4f)
                        + along * Mathf.Lerp(-halfSize.y, halfSize.y, yi / 4f);
                    float first = float.PositiveInfinity;
                    Vector3 firstNormal = Vector3.zero;
                    var hits = new List<float>();
                    for (int offsetIndex = 0; offsetIndex < part.Indices.Length; offsetIndex += 3)
                    {
                        var a = part.Vertices[part.Indices[offsetIndex]];
                        // Triangles are chosen by the slot of their first vertex: 8 or 9 when
                        // metal is true, 4 to 7 otherwise.
                        if (metal ? (a.Slot != 8 && a.Slot != 9) : (a.Slot < 4 || a.Slot > 7))
                        {
                            continue;
                        }
                        var b = part.Vertices[part.Indices[offsetIndex + 1]];
                        var c = part.Vertices[part.Indices[offsetIndex + 2]];
                        Vector3 pa = new Vector3(a.X, a.Y, a.Z) + pivot;
                        Vector3 pb = new Vector3(b.X, b.Y, b.Z) + pivot;
                        Vector3 pc = new Vector3(c.X, c.Y, c.Z) + pivot;
                        // The unnormalized normal, twice the triangle's area in length, gives the
                        // ray-plane intersection depth below.
                        Vector3 face = Vector3.Cross(pb - pa, pc - pa);
                        float denominator = Vector3.Dot(face, direction);
                        // Rays parallel to the triangle's plane are skipped.
                        if (Mathf.Abs(denominator) < 1e-8f)
                        {
                            continue;
                        }
                        float depth = Vector3.Dot(face, pa - origin) / denominator;
                        // Only hits between 0.001 and 2.5 units (offset + 2.25) along the ray
                        // count.
                        if (depth < 0.001f || depth > offset + 2.25f)
                        {
                            continue;
                        }
                        Vector3 hit = origin + direction * depth;
                        // The hit must lie on the inner side of all three edges. The tolerance
                        // scales with the squared normal, so it stays relative to triangle size
                        // and admits hits on edges.
                        float epsilon = -1e-6f * face.sqrMagnitude;
                        if (Vector3.Dot(Vector3.Cross(pb - pa, hit - pa), face) < epsilon
                            || Vector3.Dot(Vector3.Cross(pc - pb, hit - pb), face) < epsilon
                            || Vector3.Dot(Vector3.Cross(pa - pc, hit - pc), face) < epsilon)
                        {
                            continue;
                        }
                        hits.Add(depth);
                        // Keeps the nearest hit and its normal. The normal's sign follows the
                        // triangle's winding.
                        if (depth < first)
                        {
                            first = depth;
                            firstNormal = face.normalized;
                        }
                    }
                    // The back face is the nearest hit more than 0.0003 beyond the front, so
                    // duplicate hits where triangles share an edge are not counted as thickness.
                    float second = float.PositiveInfinity;
                    foreach (float depth in hits)
                    {
                        if (depth > first + 0.0003f && depth < second)
                        {
                            second = depth;
                        }
                    }
                    float verifiedThickness = second - first;
                    // With offset 0.25 the front hit must lie between 0.21 and 0.29, meaning the
                    // surface is within 0.04 of the given centre plane, and it must face outward
                    // with a dot product of at least 0.7.
                    if (float.IsInfinity(first) || float.IsInfinity(second)
                        || Mathf.Abs(first - offset) > 0.04f || Vector3.Dot(firstNormal, outward) < 0.7f)
                    {
                        ok = false;
                        continue;
                    }
                    // The point lies embed units past the front surface, and it is tested for
                    // thickness, metal containment and the core box.
                    Vector3 penetration = origin + direction * (first + embed);
                    if (verifiedThickness < embed + 0.002f)
                    {
                        if (!metal || !LampSupportInsideMetal(part, pivot, penetration))
                        {
                            ok = false;
                            continue;
                        }
                    }
                    // Model space goes to world through ModelRoot, then into the core box's local
                    // space. The point must lie within 0.4999 on each local axis.
                    Vector3 loaded = support.CoreBox.InverseTransformPoint(support.ModelRoot.TransformPoint(penetration));
                    if (Mathf.Abs(loaded.x) > 0.4999f || Mathf.Abs(loaded.y) > 0.4999f || Mathf.Abs(loaded.z) > 0.4999f)
                    {
                        ok = false;
                        continue;
                    }
                    // Metal probes record embed and timber probes record the measured thickness,
                    // so minimumDepth is the smallest of these over the passing probes.
                    minimumDepth = Mathf.Min(minimumDepth, metal ? embed : verifiedThickness);
                    covered += 1;
                }
            }
            return ok && covered == 25;
        }

        /// <summary>
        /// Sums the signed solid angle of each triangle (slot 8 or 9) as seen from the point. A
        /// closed surface totals about ±4π from inside and about 0 from outside, so 2π splits the
        /// two cases.
        /// </summary>
        private static bool LampSupportInsideMetal(ModelPart part, Vector3 pivot, Vector3 point)
        {
            double solidAngle = 0d;
            for (int offsetIndex = 0; offsetIndex < part.Indices.Length; offsetIndex += 3)
            {
                var a = part.Vertices[part.Indices[offsetIndex]];
                var b = part.Vertices[part.Indices[offsetIndex + 1]];
                var c = part.Vertices[part.Indices[offsetIndex + 2]];
                if (a.Slot != 8 && a.Slot != 9)
                {
                    continue;
                }
                Vector3 ra = new Vector3(a.X, a.Y, a.Z) + pivot - point;
                Vector3 rb = new Vector3(b.X, b.Y, b.Z) + pivot - point;
                Vector3 rc = new Vector3(c.X, c.Y, c.Z) + pivot - point;
                double la = ra.magnitude;
                double lb = rb.magnitude;
                double lc = rc.magnitude;
                // A point lying on a vertex gives a zero-length vector and counts as outside.
                if (la < 1e-7 || lb < 1e-7 || lc < 1e-7)
                {
                    return false;
                }
                double numerator = Vector3.Dot(ra, Vector3.Cross(rb, rc));
                double denominator = la * lb * lc
                    + Vector3.Dot(ra, rb) * lc
                    + Vector3.Dot(rb, rc) * la
                    + Vector3.Dot(rc, ra) * lb;
                solidAngle += 2d * Math.Atan2(numerator, denominator);
            }
            return Math.Abs(solidAngle) > 2d * Math.PI;
        }

        /// <summary>
        /// Adds the part's X, Y, Z offsets and those of each ancestor, found by name, until the
        /// parent name is empty. Only translation is applied. First throws if a named parent is
        /// absent.
        /// </summary>
        private static Vector3 LampAuditPartOrigin(ModelData model, ModelPart part)
        {
            var total = new Vector3(part.X, part.Y, part.Z);
            while (part.Parent.Length > 0)
            {
                part = model.Parts.First(p => p.Name == part.Parent);
                total += new Vector3(part.X, part.Y, part.Z);
            }
            return total;
        }

        /// <summary>
        /// Reads the manager's private hash set by field name. Each resting or rested effect that
        /// is present is taken out of both the effect list and the hash set, and the object is kept
        /// with its duration and m_ttl. The returned list holds zero to two entries.
        /// </summary>
        private static List<CabinParkedEffect> ParkCabinRestEffects(SEMan manager)
        {
            var parked = new List<CabinParkedEffect>();
            var hashes = GameAccess.Read<HashSet<int>>(manager, "m_statusEffectsHashSet");
            int[] nameHashes = { SEMan.s_statusEffectResting, SEMan.s_statusEffectRested };
            foreach (int nameHash in nameHashes)
            {
                var status = manager.GetStatusEffect(nameHash);
                if (!status)
                {
                    continue;
                }
                parked.Add(new CabinParkedEffect
                {
                    Effect = status,
                    Duration = status.GetDuration(),
                    Ttl = status.m_ttl
                });
                // The list and the hash set are changed together so that lookups by hash agree
                // with the list.
                manager.GetStatusEffects().Remove(status);
                hashes.Remove(nameHash);
            }
            return parked;
        }

        /// <summary>
        /// Clears any resting or rested effect added meanwhile, then puts the parked objects back
        /// with their saved timers. Returns true when each parked effect is the one found by its
        /// hash, with duration and m_ttl within 0.0001, and each of the two hashes is present
        /// exactly when it was parked. An empty list therefore needs both effects to be absent.
        /// </summary>
        private static bool RestoreCabinRestEffects(SEMan manager, List<CabinParkedEffect> parked)
        {
            int[] nameHashes = { SEMan.s_statusEffectResting, SEMan.s_statusEffectRested };
            foreach (int nameHash in nameHashes)
            {
                manager.RemoveStatusEffect(nameHash, true);
            }
            var hashes = GameAccess.Read<HashSet<int>>(manager, "m_statusEffectsHashSet");
            foreach (var state in parked)
            {
                // The timers are restored before the object is reinserted into the list and the
                // hash set.
                state.Effect.SetDuration(state.Duration);
                state.Effect.m_ttl = state.Ttl;
                manager.GetStatusEffects().Add(state.Effect);
                hashes.Add(state.Effect.NameHash());
            }
            return parked.All(state => manager.GetStatusEffect(state.Effect.NameHash()) == state.Effect
                && Math.Abs(state.Effect.GetDuration() - state.Duration) < 0.0001f
                && Math.Abs(state.Effect.m_ttl - state.Ttl) < 0.0001f) && nameHashes.All(hash => parked.Any(state => state.Effect.NameHash() == hash) == manager.HaveStatusEffect(hash));
        }
    }
}
