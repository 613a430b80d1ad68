/*
 * Smoke-tests the airship crane lift with a live player by driving the real cargo-box rider
 * control, crane requests and player physics, then checking the numbers that result. One coroutine
 * runs the steps in a fixed order: stand on the lid, lower, stop, raise, jump off, walk off onto a
 * temporary floor, and raise into a temporary ceiling. Later steps rely on the lift state and
 * player position left by earlier ones. Temporary fixtures are collected in a list, and a finally
 * block restores the player's input and look direction and destroys the fixtures. Helpers take
 * optional screenshots and check that the rendered rigging meshes leave no static copy of the
 * cargo box.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace ValheimAirships
{
    internal sealed partial class LocalSmokeChecks : MonoBehaviour
    {
        /// <summary>
        /// Coroutine that runs every rider scenario in sequence, reporting each result through
        /// Check and logging the measured deltas. Expects a crane whose cargo box carries a
        /// BoxCollider and a child AirshipCraneHandle owned by that crane. After cleanup it hands
        /// off to RefitRaiseCrane so the lift ends raised.
        /// </summary>
        private IEnumerator CheckCraneElevator(
            GameObject boat,
            Ship ship,
            AirshipVisualRig rig,
            AirshipCrane crane,
            string name)
        {
            // Every fixture made through RefitFixture is added here, so the finally block can
            // destroy whatever is left even if a step throws.
            List<GameObject> owned = new List<GameObject>();
            Rigidbody body = player.GetComponent<Rigidbody>();
            CapsuleCollider riderCapsule = player.GetComponent<CapsuleCollider>();
            BoxCollider platform = crane.CargoBox.GetComponent<BoxCollider>();
            AirshipCraneHandle ridingControl = crane.CargoBox.GetComponentInChildren<AirshipCraneHandle>(true);
            PlayerController nativeInput = player.GetComponent<PlayerController>();
            // Saved so the walk probe and the cleanup can give the native input component back its
            // prior enabled state rather than forcing it on.
            bool originalInputEnabled = nativeInput && nativeInput.enabled;
            Vector3 originalLook = player.GetLookDir();
            Check(
                body != null &&
                riderCapsule != null &&
                platform != null &&
                ridingControl != null &&
                ridingControl.Owner == crane &&
                ridingControl.transform.IsChildOf(crane.CargoBox),
                name + " lift has a physical rider control on the same single moving cargo box");
            // Without the rigidbody, capsule and lid collider none of the physics checks can run,
            // so the whole sequence, including the final raise, is skipped.
            if (body && riderCapsule && platform)
            {
                // A missing rider control has already failed the check above. The coroutine exits
                // here, before the try, so neither the cleanup nor RefitRaiseCrane runs.
                if (!ridingControl)
                {
                    yield break;
                }
                try
                {
                    yield return CaptureCraneLiftView(boat, rig, crane, "stowed");
                    // Releases any ship or doodad control first, so the player starts as a free,
                    // unattached character for the attachment checks.
                    player.StopDoodadControl();
                    // Places the player half the box height plus 6 cm above the box pivot along
                    // its local up axis, just above the lid, so they land on it through ordinary
                    // physics.
                    Position(
                        crane.CargoBox.TransformPoint(Vector3.up * (AirshipCrane.BoxSize.y * 0.5f + 0.06f)),
                        boat.transform.rotation);
                    yield return new WaitForSeconds(0.65f);
                    // Standing counts only when the game reports the lid collider as the last
                    // ground and a downward ray from 12 cm above the feet hits that collider
                    // within 0.25.
                    bool onPlatform = player.IsOnGround() &&
                                      player.GetLastGroundCollider() == platform &&
                                      platform.Raycast(new Ray(player.transform.position + Vector3.up * 0.12f,
                                          Vector3.down), out _, 0.25f);
                    Check(onPlatform && !player.IsAttached() && player.GetDoodadController() == null,
                        name + " free player stands on the actual lift lid through native capsule contact without attachment");

                    // QA uses the game's matching direction semantics: -1 is the upward lift command,
                    // 1 is the downward lift command, 0 stops.
                    float initialTravel = crane.Travel;
                    float initialY = player.transform.position.y;
                    // Player height in the box's local space. If the player rides along instead of
                    // sliding or sinking, this stays almost constant as the box moves.
                    float initialRelative = crane.CargoBox.InverseTransformPoint(player.transform.position).y;
                    // Interact with the alternate flag false starts the downward command, which
                    // the check below expects as Command 1.
                    ridingControl.Interact(player, false, false);
                    yield return new WaitForSeconds(1.15f);
                    float travelDelta = crane.Travel - initialTravel;
                    float playerDelta = player.transform.position.y - initialY;
                    float relativeDelta = crane.CargoBox.InverseTransformPoint(
                        player.transform.position).y - initialRelative;
                    // Travel grows as the box lowers, so the player's drop must mirror it. For
                    // example, travel +1.0 with player Y -1.0 sums to 0, inside the 0.12
                    // tolerance. The travel window 0.8 to 1.5 over 1.15 s bounds the lift speed.
                    bool movedDown = crane.Command == 1 &&
                                     travelDelta > 0.8f && travelDelta < 1.5f &&
                                     playerDelta < -0.7f &&
                                     Mathf.Abs(playerDelta + travelDelta) < 0.12f &&
                                     Mathf.Abs(relativeDelta) < 0.1f &&
                                     player.IsOnGround() &&
                                     player.GetLastGroundCollider() == platform &&
                                     !player.IsAttached();
                    Plugin.Log.LogInfo(
                        "LOCAL QA CRANE RIDE down; travelDelta=" + LiftNumber(travelDelta) +
                        "; playerYDelta=" + LiftNumber(playerDelta) +
                        "; relativeHeightDelta=" + LiftNumber(relativeDelta) +
                        "; actualGround=" + (player.GetLastGroundCollider() == platform) +
                        "; attached=" + player.IsAttached());
                    Check(movedDown, name +
                        " actual lid control lowers an unattached standing player with the moving box and preserves foot height");
                    // A second downward interact while moving is expected to stop the lift,
                    // leaving Command 0.
                    ridingControl.Interact(player, false, false);
                    yield return new WaitForSeconds(0.25f);
                    Check(crane.Command == 0,
                        name + " rider can stop the lift with its physical cargo-mounted control");
                    // Runs while the box is lowered, since CheckCraneRenderedBox also requires
                    // Travel above 0.8.
                    CheckCraneRenderedBox(rig, crane, name);

                    yield return CaptureCraneLiftView(boat, rig, crane, "lowered-rider");

                    float lowTravel = crane.Travel;
                    float lowY = player.transform.position.y;
                    // The alternate flag true gives the upward command (-1). Travel then shrinks,
                    // so the raise delta is measured as low minus current.
                    ridingControl.Interact(player, false, true);
                    yield return new WaitForSeconds(0.55f);
                    float raiseTravelDelta = lowTravel - crane.Travel;
                    float raisePlayerDelta = player.transform.position.y - lowY;
                    // Measured against the height relative to the lid before the descent, so the
                    // tolerance covers any drift over both trips, not just the raise.
                    float lowRelativeDelta = crane.CargoBox.InverseTransformPoint(
                        player.transform.position).y - initialRelative;
                    Plugin.Log.LogInfo(
                        "LOCAL QA CRANE RIDE up; travelDelta=" + LiftNumber(raiseTravelDelta) +
                        "; playerYDelta=" + LiftNumber(raisePlayerDelta) +
                        "; relativeHeightDelta=" + LiftNumber(lowRelativeDelta) +
                        "; actualGround=" + (player.GetLastGroundCollider() == platform) +
                        "; attached=" + player.IsAttached());
                    // The player's rise must track the box's rise within 0.12, and no attachment
                    // may be used to carry them.
                    bool movedUp = crane.Command == -1 &&
                                   raiseTravelDelta > 0.35f && raisePlayerDelta > 0.3f &&
                                   Mathf.Abs(raisePlayerDelta - raiseTravelDelta) < 0.12f &&
                                   Mathf.Abs(lowRelativeDelta) < 0.1f &&
                                   !player.IsAttached();
                    Check(movedUp, name +
                        " actual rider raise control carries the free player upward without parenting or forced attachment");
                    // The repeated upward interact stops the raise. The following downward
                    // interact sets the lift descending, so the jump happens from a moving lid.
                    ridingControl.Interact(player, false, true);
                    yield return new WaitForSeconds(0.25f);

                    ridingControl.Interact(player, false, false);
                    yield return new WaitForSeconds(0.25f);
                    float jumpTravel = crane.Travel;
                    float jumpStart = player.transform.position.y;
                    // A native jump impulse. After 0.1 s the player must be off the ground, no
                    // longer counted as riding, and at least 6 cm higher.
                    player.ForceJump(Vector3.up * 3f, false);
                    yield return new WaitForSeconds(0.1f);
                    bool jumped = !player.IsOnGround() &&
                                  !crane.IsRiding(player) &&
                                  !player.IsAttached() &&
                                  player.transform.position.y > jumpStart + 0.06f;
                    Plugin.Log.LogInfo(
                        "LOCAL QA CRANE JUMP; playerYDelta=" +
                        LiftNumber(player.transform.position.y - jumpStart) +
                        "; travelDelta=" + LiftNumber(crane.Travel - jumpTravel) +
                        "; airborne=" + (!player.IsOnGround()) +
                        "; riding=" + crane.IsRiding(player) +
                        "; attached=" + player.IsAttached());
                    Check(jumped, name + " native jump immediately releases the free rider without forced attachment");
                    // If the lift is still descending after the jump, repeating the lowering
                    // request is used to halt it before the next step.
                    if (crane.Command != 0)
                    {
                        crane.Request(player, false);
                    }
                    yield return new WaitForSeconds(0.6f);
                    // Raises the box briefly. The request is repeated only if Command still shows
                    // motion, which returns the lift to a stop.
                    crane.Request(player, true);
                    yield return new WaitForSeconds(0.2f);
                    if (crane.Command != 0)
                    {
                        crane.Request(player, true);
                    }
                    yield return new WaitForSeconds(0.25f);
                    // Two units to the boat's right of the box, at about lid height, so a
                    // temporary floor sits where the player can step off sideways.
                    Vector3 side = crane.CargoBox.position + boat.transform.right * 2f +
                                   Vector3.up * (AirshipCrane.BoxSize.y * 0.5f - 0.1f);
                    GameObject landing = RefitFixture("MA_QA_LiftWalkOffFloor", side,
                        new Vector3(2.2f, 0.2f, 2.5f), owned);
                    Position(crane.CargoBox.TransformPoint(Vector3.up * (AirshipCrane.BoxSize.y * 0.5f + 0.06f)),
                        boat.transform.rotation);
                    yield return new WaitForSeconds(0.5f);
                    // Native input is turned off during the probe, so keyboard polling cannot
                    // overwrite the scripted SetControls movement each frame.
                    if (nativeInput)
                    {
                        nativeInput.enabled = false;
                    }
                    player.SetLookDir(boat.transform.forward, 0f);
                    Vector3 walkStart = player.transform.position;
                    float walkDeadline = Time.realtimeSinceStartup + 1.35f;
                    // Feeds a rightward move every physics step until the player is 1.7 units
                    // right of the box center, or until 1.35 s of real time has passed.
                    while (Time.realtimeSinceStartup < walkDeadline &&
                           Vector3.Dot(player.transform.position - crane.CargoBox.position,
                               boat.transform.right) < 1.7f)
                    {
                        player.SetControls(Vector3.right, false, false, false, false, false, false, false,
                            false, false, false, false);
                        yield return new WaitForFixedUpdate();
                    }
                    // Movement is zeroed and look and input are restored right away, so the player
                    // stands still on the floor for the walk-off check.
                    player.SetControls(Vector3.zero, false, false, false, false, false, false,
                        false, false, false, false, false);
                    player.SetLookDir(originalLook, 0f);
                    if (nativeInput)
                    {
                        nativeInput.enabled = originalInputEnabled;
                    }
                    float walkDot = Vector3.Dot(player.transform.position - walkStart, boat.transform.right);
                    Plugin.Log.LogInfo(
                        "LOCAL QA WALK INPUT; nativeRelativeCommand=right; keyboardPollingSuppressedDuringProbe=True; " +
                        "horizontalDelta=" + LiftNumber(walkDot));
                    yield return new WaitForSeconds(0.25f);

                    // Baseline for the walk-off check: the box is lowered from here while the
                    // player must stay at this height on the fixture.
                    float groundY = player.transform.position.y;
                    float groundTravel = crane.Travel;
                    crane.Request(player, false);
                    yield return new WaitForSeconds(0.6f);
                    Plugin.Log.LogInfo(
                        "LOCAL QA CRANE WALK OFF; playerYDelta=" +
                        LiftNumber(player.transform.position.y - groundY) +
                        "; travelDelta=" + LiftNumber(crane.Travel - groundTravel) +
                        "; independentGround=" +
                        (player.GetLastGroundCollider() == landing.GetComponent<Collider>()) +
                        "; riding=" + crane.IsRiding(player) + "; attached=" + player.IsAttached());
                    // Passes only if the player's ground is the temporary floor's collider, their
                    // height changed by less than 0.1, and the box moved down more than 0.4 in 0.6
                    // s.
                    Check(player.IsOnGround() &&
                          player.GetLastGroundCollider() == landing.GetComponent<Collider>() &&
                          !crane.IsRiding(player) && !player.IsAttached() &&
                          Mathf.Abs(player.transform.position.y - groundY) < 0.1f &&
                          crane.Travel - groundTravel > 0.4f,
                        name + " walking off the lift leaves the player on independent ground while the box continues descending");
                    // Repeats the lowering request to stop the descent before the ceiling test.
                    crane.Request(player, false);
                    yield return new WaitForSeconds(0.25f);

                    Position(crane.CargoBox.TransformPoint(Vector3.up * (AirshipCrane.BoxSize.y * 0.5f + 0.06f)),
                        boat.transform.rotation);
                    // The floor is removed only after the player is back on the lid, so they
                    // cannot fall through.
                    RefitRemoveFixture(landing, owned);
                    yield return new WaitForSeconds(0.65f);
                    // The ceiling fixture is built from the rider's capsule top plus small
                    // offsets, so raising the lift closes the head gap almost at once.
                    float ceilingY = riderCapsule.bounds.max.y + 0.1f;
                    GameObject ceiling = RefitFixture("MA_QA_LiftRiderCeiling",
                        new Vector3(player.transform.position.x, ceilingY + 0.1f, player.transform.position.z),
                        new Vector3(3f, 0.2f, 3f), owned);
                    float ceilingTravel = crane.Travel;
                    ridingControl.Interact(player, false, true);
                    yield return new WaitForSeconds(0.65f);
                    // The crane publishes its status text on the boat's ZDO under this key. An
                    // empty default keeps the Contains check from failing on null.
                    string status = boat.GetComponent<ZNetView>().GetZDO().GetString("ma_crane_status", "");
                    float headGap = ceiling.GetComponent<Collider>().bounds.min.y -
                        riderCapsule.bounds.max.y;
                    Plugin.Log.LogInfo(
                        "LOCAL QA CRANE HEAD; raiseDelta=" +
                        LiftNumber(ceilingTravel - crane.Travel) + "; headGap=" +
                        LiftNumber(headGap) +
                        "; stopped=" + (crane.Command == 0) + "; status=" + status);
                    // The lift must stop within 0.25 of travel, leave the capsule overlapping the
                    // ceiling by no more than 2.5 cm, and report the expected obstacle status
                    // text.
                    Check(crane.Command == 0 &&
                          ceilingTravel - crane.Travel < 0.25f &&
                          headGap >= -0.025f &&
                          status.Contains("препятствие") && !player.IsAttached(),
                        name + " actual raising lift stops before a stationary ceiling can crush its standing rider");
                    Vector3 boxBeforeBlocked = crane.CargoBox.position;
                    Vector3 playerBeforeBlocked = player.transform.position;
                    // Calls MoveLiftPose through GameAccess with a target 2 units above the box's
                    // current local position. Under the ceiling the call must return false, and
                    // neither box nor player may move more than 2 mm.
                    bool poseAccepted = Convert.ToBoolean(GameAccess.Call(crane, "MoveLiftPose",
                        new object[] { crane.CargoBox.localPosition + Vector3.up * 2f, true }));
                    float boxDelta = Vector3.Distance(crane.CargoBox.position, boxBeforeBlocked);
                    float playerShift = Vector3.Distance(player.transform.position, playerBeforeBlocked);
                    Plugin.Log.LogInfo(
                        "LOCAL QA CRANE LARGE POSE; accepted=" + poseAccepted +
                        "; boxDelta=" + LiftNumber(boxDelta) +
                        "; playerDelta=" + LiftNumber(playerShift));
                    Check(!poseAccepted && boxDelta < 0.002f && playerShift < 0.002f && !player.IsAttached(),
                        name + " a large pending lift pose is rejected under a rider ceiling without teleporting box or player");
                    RefitRemoveFixture(ceiling, owned);
                    // Yields once so the ceiling's removal is in place before the finally block
                    // and the closing raise run.
                    yield return null;
                }
                finally
                {
                    // Runs on normal completion, on an exception, or when the coroutine is
                    // stopped, so scripted controls, look direction and input state never outlast
                    // the test.
                    player.SetControls(Vector3.zero, false, false, false, false, false, false,
                        false, false, false, false, false);
                    player.SetLookDir(originalLook, 0f);
                    if (nativeInput)
                    {
                        nativeInput.enabled = originalInputEnabled;
                    }
                    foreach (GameObject fixture in owned)
                    {
                        if (fixture)
                        {
                            Collider collider = fixture.GetComponent<Collider>();
                            // The collider is turned off first, since Destroy takes effect only
                            // later in the frame and the fixture could still push the player until
                            // then.
                            if (collider) collider.enabled = false;
                            // Fixtures are also tracked in the shared temporary list, so they are
                            // taken out of it before being destroyed.
                            temporary.Remove(fixture);
                            UnityEngine.Object.Destroy(fixture);
                        }
                    }
                }
                yield return RefitRaiseCrane(crane, ship, name);
            }
        }
        /// <summary>
        /// Formats a value with five decimals and the invariant culture, so logs use a dot on any
        /// locale. For example, -0.7 becomes "-0.70000".
        /// </summary>
        private static string LiftNumber(float value)
        {
            return value.ToString("F5", CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Checks both rigging LOD meshes for triangles lying entirely inside a fixed rig-space
        /// region where a stationary box could appear. It also checks for exactly one cargo-box
        /// transform and that the box is currently lowered.
        /// </summary>
        private void CheckCraneRenderedBox(AirshipVisualRig rig, AirshipCrane crane, string name)
        {
            Bounds formerBox = new Bounds(new Vector3(-6.735f, 1.06f, 7.875f), new Vector3(1.47f, 1.64f, 1.55f));
            bool geometryMatches = true;
            Transform root = rig.transform.Find("MA_Rigging");
            int[] expectedTriangles = new[] { 52166, 25708 };
            LODGroup craneLod = rig.GetComponent<LODGroup>();
            for (int lod = 0; lod < 2; lod++)
            {
                // LOD 0 is the MA_Rigging transform itself and LOD 1 is its MA_LOD1_Rigging child.
                // A missing root leaves both null.
                Transform target = lod == 0 ? root : (root ? root.Find("MA_LOD1_Rigging") : null);
                MeshFilter filter = target ? target.GetComponent<MeshFilter>() : null;
                Mesh mesh = filter ? filter.sharedMesh : null;
                // A missing or unreadable mesh, or an LODGroup without exactly two levels, fails
                // the geometry check for that level without stopping the loop.
                if (!mesh || !mesh.isReadable || !craneLod || craneLod.GetLODs().Length != 2)
                {
                    geometryMatches = false;
                    continue;
                }
                Vector3[] vertices = mesh.vertices;
                int[] triangles = mesh.triangles;
                int overlaps = 0;
                for (int i = 0; i < triangles.Length; i += 3)
                {
                    // Vertices are moved from mesh space to world space and then into rig space,
                    // so the comparison holds whatever transforms sit on the LOD children.
                    Vector3 a = rig.transform.InverseTransformPoint(target.TransformPoint(vertices[triangles[i]]));
                    Vector3 b = rig.transform.InverseTransformPoint(target.TransformPoint(vertices[triangles[i + 1]]));
                    Vector3 c = rig.transform.InverseTransformPoint(target.TransformPoint(vertices[triangles[i + 2]]));
                    // A triangle counts only when all three corners lie inside the region.
                    // Triangles that merely cross it are ignored.
                    if (formerBox.Contains(a) && formerBox.Contains(b) && formerBox.Contains(c)) overlaps++;
                }
                // Confirms the checked mesh is the one the LODGroup actually draws at this level,
                // not an unused copy.
                bool actualRenderer = craneLod.GetLODs()[lod].renderers.Contains(
                    target.GetComponent<MeshRenderer>());
                geometryMatches &= triangles.Length / 3 == expectedTriangles[lod] && overlaps == 0 &&
                    actualRenderer;
                Plugin.Log.LogInfo(
                    "LOCAL QA CRANE RENDER lod=" + lod + "; actualTriangles=" +
                    (triangles.Length / 3) + "; formerBoxTriangles=" + overlaps +
                    "; actualLodRenderer=" + actualRenderer +
                    "; readable=" + mesh.isReadable);
            }
            // Includes inactive children, so a hidden second cargo box would still fail the
            // single-box check.
            int cargoBoxCount = rig.GetComponentsInChildren<Transform>(true)
                .Count(t => t.name == "MA_CraneCargoBox");
            Check(geometryMatches && cargoBoxCount == 1 && crane.Travel > 0.8f,
                name + " actual rendered high and low meshes leave no stationary box faces when the single live cargo box is lowered");
        }
        /// <summary>
        /// Coroutine that takes an evidence screenshot of the crane only when a capture-directory
        /// command-line argument is present. It writes a PNG and a JSON record under a crane
        /// subfolder.
        /// </summary>
        private IEnumerator CaptureCraneLiftView(GameObject boat, AirshipVisualRig rig,
            AirshipCrane crane, string state)
        {
            string captureArg = Environment.GetCommandLineArgs().FirstOrDefault(a =>
                a.StartsWith("-airships-qa-capture-dir=", StringComparison.Ordinal));
            if (captureArg == null)
            {
                yield break;
            }
            string directory = System.IO.Path.Combine(
                captureArg.Substring("-airships-qa-capture-dir=".Length), "crane");
            System.IO.Directory.CreateDirectory(directory);
            // Without a game camera, the capture records a failed check and exits without changing
            // anything.
            Camera camera = GameCamera.instance ? GameCamera.instance.GetComponent<Camera>() : null;
            if (!camera)
            {
                Check(false, "Караван native crane view has a real camera");
                yield break;
            }
            Vector3 oldPosition = camera.transform.position;
            Quaternion oldRotation = camera.transform.rotation;
            float oldFov = camera.fieldOfView;
            // Aims 55% of the way from the boom tip toward the cargo box, from a point offset from
            // the stowed center in crane space, so boom and box share the frame.
            Vector3 target = Vector3.Lerp(crane.transform.TransformPoint(AirshipCrane.BoomTip),
                crane.CargoBox.position, 0.55f);
            Vector3 desired = crane.transform.TransformPoint(AirshipCrane.StowedCenter +
                new Vector3(-8f, 3.2f, 6f));
            Quaternion rotation = Quaternion.LookRotation(target - desired, rig.transform.up);
            // Starts at -1 so that, if the pre-render hook never runs, the frame comparison below
            // fails.
            int rendered = -1;
            Vector3 actual = Vector3.zero;
            Quaternion actualRotation = Quaternion.identity;
            float poseError = 0f, angleError = 0f;
            // Forces the pose just before culling on every frame, since camera code that moves the
            // camera each frame would otherwise override it.
            Camera.CameraCallback preCull = c =>
            {
                if (c != camera) return;
                c.transform.SetPositionAndRotation(desired, rotation);
                c.fieldOfView = oldFov;
            };
            // Records the frame number and the pose the camera actually rendered with, giving the
            // position and angle errors relative to the requested pose.
            Camera.CameraCallback preRender = c =>
            {
                if (c != camera) return;
                rendered = Time.frameCount;
                actual = c.transform.position;
                actualRotation = c.transform.rotation;
                poseError = Vector3.Distance(actual, desired);
                angleError = Quaternion.Angle(actualRotation, rotation);
            };
            try
            {
                Camera.onPreCull += preCull;
                Camera.onPreRender += preRender;
                // The short wait lets the forced pose take effect. Waiting for end of frame lets
                // the pre-render hook record this frame before pixels are read.
                yield return new WaitForSeconds(0.2f);
                yield return new WaitForEndOfFrame();
                var frame = new LightingCaptureFrame
                {
                    subject = "crane", viewRole = state, state = state,
                    utc = DateTime.UtcNow.ToString("O"), unityFrame = rendered,
                    cameraPosition = actual, cameraRotation = actualRotation,
                    fov = camera.fieldOfView, posePositionError = poseError, poseAngleError = angleError,
                    shipPosition = boat.transform.position, shipRotation = boat.transform.rotation,
                    actualLightsOn = rig.GetComponent<AirshipLighting>().IsOn,
                    debugTime = EnvMan.instance ? EnvMan.instance.m_debugTime : 0f,
                    file = System.IO.Path.Combine(directory, "MA_Caravan-crane-" + state + ".png")
                };
                string pixelFailure = null;
                // The capture is valid only if the hook fired this frame with the camera within 1
                // mm and 0.05 degrees of the requested pose. Pixel capture is attempted only after
                // those checks pass.
                bool captured = rendered == Time.frameCount && poseError < 0.001f && angleError < 0.05f &&
                    CaptureLightingPixels(camera, rig, frame, out pixelFailure);
                Check(captured, "Караван native crane " + state +
                    " photograph records the actual ship camera box and player pose");
                if (captured)
                {
                    // The JSON pairs the frame data with lift travel, player position, attachment
                    // and whether the box collider is the player's ground.
                    System.IO.File.WriteAllText(System.IO.Path.Combine(directory,
                        "MA_Caravan-crane-" + state + ".json"),
                        LightingEvidenceJson(new CraneLiftCapture
                        {
                            state = state, travel = crane.Travel, playerPosition = player.transform.position,
                            attached = player.IsAttached(),
                            nativeGroundOnBox = player.GetLastGroundCollider() == crane.CargoBox.GetComponent<Collider>(),
                            frame = frame
                        }));
                }
            }
            finally
            {
                // Unhooks both callbacks before restoring the camera. Otherwise pre-cull would
                // keep forcing the capture pose on later frames.
                Camera.onPreCull -= preCull;
                Camera.onPreRender -= preRender;
                if (camera)
                {
                    camera.transform.SetPositionAndRotation(oldPosition, oldRotation);
                    camera.fieldOfView = oldFov;
                }
            }
        }
    }
}
