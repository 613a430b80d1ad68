/*
 * Runs in-game checks of an airship's access points: the crew capsule bounds, the steering HUD,
 * the door hardware meshes, hover on the light switch and ladder control, door opening and closing
 * through the player's own interact call, and a scripted walk through the bow. CheckCaravanAccess
 * drives the sequence as a coroutine and yields to nested coroutines, so each probe finishes
 * before the next one moves the player. The probes share the player field, the Position helper and
 * Check, which receives each result with a message, and they write diagnostic lines through
 * Plugin.Log. Hover probes briefly aim the game camera from the player's head and put it back
 * afterwards, and the capture helpers write files only when a capture-directory command-line
 * argument is present.
 */
using BepInEx;
using HarmonyLib;
using Airships.Core;
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimAirships;
internal sealed partial class LocalSmokeChecks : MonoBehaviour {
    ///<summary>Проверяет действующий вход в каюту.</summary>
    private IEnumerator CheckCaravanAccess(GameObject boat, Ship ship, ZNetView view, AirshipVisualRig rig) {
        // This synchronous check runs first and restores the player's rotation in a finally block,
        // so later probes start from the original pose.
        CheckCrewCapsuleBounds();
        yield return CheckHudSteeringDisplay(boat, rig);
        CheckDoorFittings(rig);
        CaravanMovingParts moving = rig.GetComponent<CaravanMovingParts>();
        Transform fold = rig.transform.Find("MA_LadderFoldHandle");
        AirshipLighting lighting = rig.GetComponent<AirshipLighting>();
        AirshipLightSwitch light = rig.GetComponentInChildren<AirshipLightSwitch>(true);
        // The standing point is in rig-local space, and AccessHoverProbe converts it to world
        // space before placing the player.
        yield return AccessHoverProbe(boat, rig, light.transform, lighting.SwitchStandingInModel, "wall-light");
        // Passes only if the switch sits within 2 cm of the fixed rig-local mount point.
        Check(Vector3.Distance(rig.transform.InverseTransformPoint(light.transform.position), new Vector3(1.55f, 1.25f, -4.64f)) < 0.02f, "Караван light switch is physically mounted beside the cabin doorway rather than on the deck");
        yield return AccessHoverProbe(boat, rig, fold, new Vector3(-3.35f, 0.08f, 1.15f), "ladder-control");
        Check(Vector3.Distance(rig.transform.InverseTransformPoint(fold.position), new Vector3(-4.32f, 0.865f, 1.15f)) < 0.02f, "Караван folding control is beside the actual ladder opening and reachable from deck");
        // Index 0 is the bow door and 1 is the aft door; the ZDO key suffix is i, while the
        // moving-parts action number is i + 1.
        for (int i = 0; i < 2; ++i) {
            Transform movingDoor = rig.transform.Find(i == 0 ? "MA_CabinDoorBow" : "MA_CabinDoorAft");
            // Enumerable.First throws if no child collider name starts with this prefix, so a door
            // without a moving leaf collider stops the coroutine.
            BoxCollider leaf = movingDoor.GetComponentsInChildren<BoxCollider>(true).First(c => c.name.StartsWith("MA_COL_Moving_", StringComparison.Ordinal));
            string key = "ma_v4_door_open" + i;
            // Keeps the starting state so the door can be put back at the end of the loop; an
            // absent key counts as open.
            bool original = view.GetZDO().GetBool(key, true);
            // Stands the player 1.4 m beyond the door along local z, forward of the bow door and
            // behind the aft door. For example, a bow door at local z 5.0 puts the player at z
            // 6.4.
            Vector3 outside = new Vector3(0f, 0.08f, rig.transform.InverseTransformPoint(movingDoor.position).z + (i == 0 ? 1.4f : -1.4f));
            Position(rig.transform.TransformPoint(outside), boat.transform.rotation);
            yield return new WaitForSeconds(0.35f);
            // A door that reads as open is closed first, with 0.85 s for the motion, so the test
            // always starts from the closed pose.
            if (view.GetZDO().GetBool(key, true)) {
                moving.Request(player, i + 1);
                yield return new WaitForSeconds(0.85f);
            }
            GameObject closedHover = NativeHoverAt(leaf.bounds.center);
            CaravanMovingHandle closedHandle = closedHover ? closedHover.GetComponent<CaravanMovingHandle>() : null;
            // Passes only when the leaf collider is enabled, the door reads closed, and the
            // hovered object is a handle owned by this moving-parts component with the same action
            // number. The prompt must also contain no raw $KEY_Use token.
            bool closedOpenHover = leaf.enabled && !view.GetZDO().GetBool(key, true) && closedHandle && ReferenceEquals(closedHandle.Owner, moving) && closedHandle.Action == i + 1 && !closedHandle.GetHoverText().Contains("$KEY_Use");
            if (closedOpenHover) {
                // Calls the player's own Interact through reflection, only when the hover
                // qualified, so a bad hover leaves the door shut and the opened check fails.
                GameAccess.Call(player, "Interact", new object[] { closedHover, false, false });
            }
            yield return new WaitForSeconds(0.85f);
            // Defaults to false here, so a missing key counts as not opened.
            bool opened = view.GetZDO().GetBool(key, false) && leaf.enabled;
            GameObject openHover = NativeHoverAt(leaf.bounds.center);
            CaravanMovingHandle openHandle = openHover ? openHover.GetComponent<CaravanMovingHandle>() : null;
            bool openCloseHover = openHandle && ReferenceEquals(openHandle.Owner, moving) && openHandle.Action == i + 1;
            // The diagnostics bracket the close request, showing the phase, crew blocking and busy
            // flags before and after it.
            LogDoorAccessState("before-close", i, moving, view, rig, leaf);
            if (openCloseHover) {
                GameAccess.Call(player, "Interact", new object[] { openHover, false, false });
            }
            LogDoorAccessState("after-close-request", i, moving, view, rig, leaf);
            yield return new WaitForSeconds(0.85f);
            // Defaults to true, so a missing key counts as not closed.
            bool closed = !view.GetZDO().GetBool(key, true) && leaf.enabled;
            LogDoorAccessState("after-close-wait", i, moving, view, rig, leaf);
            Plugin.Log.LogInfo("LOCAL QA ACCESS DOOR index=" + i + "; closedNativeHover=" + closedOpenHover + "; openedByNativeInteract=" + opened + "; openNativeHover=" + openCloseHover + "; closedByNativeInteract=" + closed);
            Check(closedOpenHover && opened && openCloseHover && closed, "Караван door " + i + " is found by native hover on both poses and opens and closes through actual player interaction");
            // Toggles once more only if the door ended up in a different state from the one it
            // started in.
            if (view.GetZDO().GetBool(key, true) != original) {
                moving.Request(player, i + 1); yield return new WaitForSeconds(.85f);
            }
        }
        yield return CaptureAccessOverview(boat, rig);
        yield return CheckBowPassage(boat, rig);
    }
    private void LogDoorAccessState(string stage, int index, CaravanMovingParts moving, ZNetView view, AirshipVisualRig rig, BoxCollider leaf) {
        // Reads the private per-door phase array, indexed by door number rather than by action
        // number.
        float[] phases = GameAccess.Read<float[]>(moving, "doorPhase");
        CapsuleCollider capsule = player.GetComponent<CapsuleCollider>();
        Plugin.Log.LogInfo("LOCAL QA ACCESS DOOR DIAGNOSTIC stage=" + stage + "; index=" + index
            + "; targetOpen=" + view.GetZDO().GetBool("ma_v4_door_open" + index, true)
            + "; phase=" + AccessNumber(phases[index]) + "; leafEnabled=" + leaf.enabled
            + "; crewBlocked=" + GameAccess.Call(moving, "BlockedByCrew", new object[] { index + 1 })
            + "; busy=" + GameAccess.Call(moving, "DoorBusy", new object[] { index })
            + "; attack=" + player.InAttack() + "; dodge=" + player.InDodge()
            + "; nativeInteractTime=" + AccessNumber(GameAccess.Read<float>(player, "m_lastHoverInteractTime"))
            + "; localPlayer=" + rig.transform.InverseTransformPoint(player.transform.position)
            + "; capsuleRadius=" + (capsule ? AccessNumber(capsule.radius) : "none")
            + "; capsuleBounds=" + (capsule ? capsule.bounds.ToString() : "none")
            + "; leafBounds=" + leaf.bounds + "; players=" + Player.GetAllPlayers().Count);
    }
    /// <summary>
    /// Compares CaravanMovingParts.CapsuleBounds against Unity's collider.bounds at yaws 0, 45, 90
    /// and 135. It then disables the collider and expects the computed bounds to still match the
    /// enabled native bounds within 3 mm, with a height over 1 m.
    /// </summary>
    private void CheckCrewCapsuleBounds() {
        CapsuleCollider collider = player.GetComponent<CapsuleCollider>();
        // A missing or disabled collider gives no native bounds to compare against, so the check
        // fails immediately.
        if (!collider || !collider.enabled) {
            Check(false, "Караван crew bounds match native capsule at four interaction yaws and remain valid while disabled"); return;
        }
        Rigidbody body = player.GetComponent<Rigidbody>();
        Quaternion originalTransform = player.transform.rotation, originalBody = body.rotation;
        bool ok = true;
        try {
            foreach (int yaw in new[] { 0, 45, 90, 135 }) {
                Quaternion pose = Quaternion.Euler(0f, yaw, 0f);
                player.transform.rotation = pose;
                body.rotation = pose;
                // Syncing transforms makes collider.bounds reflect the new rotation before it is
                // read.
                Physics.SyncTransforms();
                Bounds native = collider.bounds, bounds = CaravanMovingParts.CapsuleBounds(collider);
                float center = Vector3.Distance(native.center, bounds.center), size = Vector3.Distance(native.size, bounds.size);
                bool disabledStable;
                try {
                    collider.enabled = false;
                    Bounds disabled = CaravanMovingParts.CapsuleBounds(collider);
                    disabledStable = Vector3.Distance(disabled.center, native.center) < .003f && Vector3.Distance(disabled.size, native.size) < .003f && disabled.size.y > 1f;
                } finally { collider.enabled = true; }
                ok &= center < .003f && size < .003f && disabledStable;
                Plugin.Log.LogInfo("LOCAL QA ACCESS CAPSULE yaw=" + yaw + "; centerError=" + AccessNumber(center) + "; sizeError=" + AccessNumber(size) + "; disabledStable=" + disabledStable);
            }
        } finally { collider.enabled = true; player.transform.rotation = originalTransform; body.rotation = originalBody; Physics.SyncTransforms(); }
        Check(ok, "Караван crew bounds match native capsule at four interaction yaws and remain valid while disabled");
    }
    /// <summary>
    /// Temporarily places the game camera 1.55 m above the player's feet, facing the target, and
    /// runs the player's private FindHoverObject. The first out argument comes back through the
    /// arguments array as the hovered object. Returns null when there is no camera, and the finally
    /// block restores the camera even if the invocation throws.
    /// </summary>
    private GameObject NativeHoverAt(Vector3 target) {
        Camera camera = GameCamera.instance ? GameCamera.instance.GetComponent<Camera>() : null;
        if (!camera) return null;
        Vector3 position = camera.transform.position; Quaternion rotation = camera.transform.rotation;
        try {
            camera.transform.position = player.transform.position + Vector3.up * 1.55f;
            camera.transform.rotation = Quaternion.LookRotation(target - camera.transform.position, Vector3.up);
            Physics.SyncTransforms();
            object[] arguments = { null, null };
            AccessTools.Method(typeof(Player), "FindHoverObject").Invoke(player, arguments);
            return arguments[0] as GameObject;
        } finally { camera.transform.SetPositionAndRotation(position, rotation); }
    }
    /// <summary>
    /// Places the player at a rig-local standing point, waits 0.35 s to settle, then checks that
    /// native hover picks up this control.
    /// </summary>
    private IEnumerator AccessHoverProbe(GameObject boat, AirshipVisualRig rig, Transform control, Vector3 standing, string role) {
        Position(rig.transform.TransformPoint(standing), boat.transform.rotation);
        yield return new WaitForSeconds(.35f);
        Collider target = control.GetComponent<Collider>();
        // Aims at the collider's bounds centre when the control has a collider, and otherwise at
        // the transform position.
        GameObject hover = NativeHoverAt(target ? target.bounds.center : control.position);
        // Requires the hovered object to be exactly the control's own GameObject, not a parent or
        // child, with a Hoverable whose text contains no raw $KEY_Use token.
        bool ok = ReferenceEquals(hover, control.gameObject) && hover.GetComponent<Hoverable>() != null && !hover.GetComponent<Hoverable>().GetHoverText().Contains("$KEY_Use");
        Plugin.Log.LogInfo("LOCAL QA ACCESS CONTROL role=" + role + "; nativeHover=" + ok + "; actualObject=" + (hover ? hover.name : "none") + "; localStanding=" + rig.transform.InverseTransformPoint(player.transform.position));
        Check(ok, "Караван " + role + " is acquired by actual native hover with a localized interaction prompt from supported deck");
    }

    /// <summary>
    /// For both doors and two detail levels, it treats submeshes 4 to 7 as wood, 8 as straps and 9
    /// as rings, and measures how far the iron sinks into the wood along local z. The strap's
    /// deepest point must sit 6 to 9 mm behind the wood front and the ring's 12 to 17 mm, and both
    /// must also stick out past the front. For example, a front at 0.050 and a strap minimum of
    /// 0.042 give an embed of 0.008, which passes.
    /// </summary>
    private void CheckDoorFittings(AirshipVisualRig rig) {
        bool ok = true;
        foreach (string part in new[] { "CabinDoorBow", "CabinDoorAft" }) {
            for (int lod = 0; lod < 2; ++lod) {
                Transform root = rig.transform.Find("MA_" + part);
                // Level 0 uses the door root's own mesh, and level 1 uses its MA_LOD1_ child.
                Transform target = lod == 0 ? root : root.Find("MA_LOD1_" + part);
                MeshFilter filter = target ? target.GetComponent<MeshFilter>() : null;
                Mesh mesh = filter ? filter.sharedMesh : null;
                // Vertices cannot be read from a missing or non-readable mesh, so it counts as a
                // failure; continue lets the remaining parts still be logged.
                if (!mesh || !mesh.isReadable) { ok = false; continue; }
                Vector3[] vertices = mesh.vertices;
                HashSet<int> wood = new HashSet<int>();
                for (int submesh = 4; submesh <= 7; ++submesh) {
                    foreach (int index in mesh.GetTriangles(submesh)) wood.Add(index);
                }
                int[] strap = mesh.GetTriangles(8);
                int[] ring = mesh.GetTriangles(9);
                if (wood.Count == 0 || strap.Length == 0 || ring.Length == 0) { ok = false; continue; }
                float front = wood.Max(i => vertices[i].z);
                float strapBack = strap.Min(i => vertices[i].z);
                float ringBack = ring.Min(i => vertices[i].z);
                float strapEmbed = front - strapBack;
                float ringEmbed = front - ringBack;
                bool fitted = strapEmbed is >= .006f and <= .009f && ringEmbed is >= .012f and <= .017f && strap.Max(i => vertices[i].z) > front && ring.Max(i => vertices[i].z) > front;
                // The low-detail leaf must be under the same root as the door so that it moves
                // with the door.
                bool sameLeaf = target == root || target.IsChildOf(root);
                ok &= fitted && sameLeaf;
                Plugin.Log.LogInfo("LOCAL QA DOOR FITTING part=" + part + "; lod=" + lod + "; readable=True; woodFront=" + AccessNumber(front) + "; strapEmbed=" + AccessNumber(strapEmbed) + "; ringEmbed=" + AccessNumber(ringEmbed) + "; leafParent=" + sameLeaf);
            }
        }
        Check(ok, "Караван actual high and low door iron straps and rings overlap the wooden leaf and share its moving parent");
    }

    private IEnumerator CheckBowPassage(GameObject boat, AirshipVisualRig rig) {
        Transform grip = boat.transform.Find("MA_BowHold");
        Collider gripCollider = grip ? grip.GetComponent<Collider>() : null;
        int noCollision = LayerMask.NameToLayer("piece_nonsolid");
        int interact = GameAccess.Read<int>(player, "m_interactMask");
        // The grip must be a solid, non-trigger collider on piece_nonsolid, the collision matrix
        // must ignore player against that layer, and the player's interact mask must include the
        // layer so hover can still reach it.
        bool isolated = gripCollider && gripCollider.enabled && !gripCollider.isTrigger && grip.gameObject.layer == noCollision
            && Physics.GetIgnoreLayerCollision(player.gameObject.layer, noCollision) && (interact & (1 << noCollision)) != 0;
        Vector3 start = rig.transform.TransformPoint(new Vector3(0f, .27f, 12.2f));
        // Sweeps a 0.28 m capsule, spanning 0.28 to 1.52 m above the start point, 1.1 m forward.
        // Only hits on the boat's own rigidbody on layers that collide with the player count as
        // blockers.
        RaycastHit[] blockers = Physics.CapsuleCastAll(start + Vector3.up * .28f, start + Vector3.up * 1.52f, .28f, rig.transform.forward, 1.1f, Physics.AllLayers, QueryTriggerInteraction.Ignore);
        int blocking = blockers.Count(hit => hit.collider && hit.collider.attachedRigidbody == boat.GetComponent<Rigidbody>() && !Physics.GetIgnoreLayerCollision(player.gameObject.layer, hit.collider.gameObject.layer));
        Check(isolated && blocking == 0, "Караван bow grip remains hoverable while a real character collision mask clears the former invisible waist barrier");
        PlayerController input = player.GetComponent<PlayerController>();
        // Keeps the controller state and look direction so the finally block can restore them.
        bool inputWasEnabled = input && input.enabled;
        Vector3 originalLook = player.GetLookDir();
        Vector3 before = Vector3.zero;
        float distance = 0f;
        try {
            Position(start, boat.transform.rotation);
            yield return new WaitForSeconds(.5f);
            before = player.transform.position;
            if (input) {
                // With the controller disabled, only the scripted SetControls input moves the
                // character.
                input.enabled = false;
            }
            player.SetLookDir(rig.transform.forward, 0f);
            // The 1.2 s real-time deadline ends the walk even if the character is stuck, and the
            // loop also stops once forward progress reaches 1.1 m.
            float stop = Time.realtimeSinceStartup + 1.2f;
            // Progress is projected onto the rig's forward axis, so sideways drift does not count.
            while (Time.realtimeSinceStartup < stop && (distance = Vector3.Dot(player.transform.position - before, rig.transform.forward)) < 1.1f) {
                player.SetControls(Vector3.forward, false, false, false, false, false, false, false, false, false, false, false);
                yield return new WaitForFixedUpdate();
            }
            distance = Vector3.Dot(player.transform.position - before, rig.transform.forward);
        } finally {
            // Zeroes movement and restores look and input on exit from the try block.
            player.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
            player.SetLookDir(originalLook, 0f); if (input) {
                input.enabled = inputWasEnabled;
            }
        }
        Plugin.Log.LogInfo("LOCAL QA BOW PASSAGE; matrixFilteredBlockers=" + blocking + "; nativeWalkDistance=" + AccessNumber(distance) + "; gripHoverLayer=" + isolated + "; attached=" + player.IsAttached());
        // The pass threshold of 0.9 m is below the 1.1 m walk target, which allows for some
        // slowdown, and the player must not have become attached.
        Check(isolated && blocking == 0 && distance > .9f && !player.IsAttached(), "Караван native character walks through the former invisible bow grip obstruction without changing hull collision");
    }

    /// <summary>
    /// Builds a standalone HUD, disposed by using. For each rudder side, -1, 0 and 1, it shows the
    /// reading for 16 frames and sums the wheel's rotation. Side 0 must not rotate and must hide
    /// the arc. Sides -1 and 1 must rotate opposite to the sign of the side and show the arc,
    /// clockwise only for side 1, with a fill of 0.15.
    /// </summary>
    private IEnumerator CheckHudSteeringDisplay(GameObject boat, AirshipVisualRig rig) {
        using AirshipHud hud = new AirshipHud();
        Image wheel = GameAccess.Read<Image>(hud, "wheel"), arc = GameAccess.Read<Image>(hud, "rudderArc");
        hud.Show(new AirshipReadings { Name = "Караван", Ceiling = 200f, Altitude = 100f, Limit = 3000f, Hull = 1f, Shell = 1f });
        Canvas.ForceUpdateCanvases(); yield return null;
        foreach (int side in new[] { -1, 0, 1 }) {
            // The hub's world position is recorded before the frames so any pivot drift caused by
            // rotation can be measured.
            Vector3 hub = wheel.rectTransform.TransformPoint(wheel.rectTransform.rect.center);
            float delta = 0f;
            AirshipReadings reading = new AirshipReadings {
                Name = "Караван", Rudder = .6f * side, RudderInput = side, Ceiling = 200f, Altitude = 100f, Limit = 3000f,
                Mass = 500f, Minutes = 30f, Hull = 1f, Shell = 1f, Pilot = true
            };
            for (int i = 0; i < 16; ++i) {
                float before = wheel.rectTransform.localEulerAngles.z;
                hud.Show(reading);
                // DeltaAngle handles wraparound, so a change from 359 to 1 degree adds +2 rather
                // than -358.
                delta += Mathf.DeltaAngle(before, wheel.rectTransform.localEulerAngles.z);
                Canvas.ForceUpdateCanvases(); yield return null;
            }
            float drift = Vector3.Distance(hub, wheel.rectTransform.TransformPoint(wheel.rectTransform.rect.center));
            bool ok = Vector2.Distance(wheel.rectTransform.pivot, new Vector2(.5f, .5f)) < .0001f && drift < .01f
                && (side == 0 ? Mathf.Abs(delta) < .01f && !arc.gameObject.activeSelf : delta * side < 0f && arc.gameObject.activeSelf && arc.fillClockwise == side > 0 && Mathf.Abs(arc.fillAmount - .15f) < .0001f);
            Plugin.Log.LogInfo("LOCAL QA HUD STEERING side=" + side + "; wheelDelta=" + AccessNumber(delta) + "; hubDrift=" + AccessNumber(drift) + "; arcVisible=" + arc.gameObject.activeSelf + "; clockwise=" + arc.fillClockwise + "; fill=" + AccessNumber(arc.fillAmount));
            Check(ok, "Караван native styled navigation rudder state " + side + " rotates around its fixed hub and matches native ship arc direction");
            // Waits for the end of the frame so the HUD has rendered before its pixels are
            // captured.
            yield return new WaitForEndOfFrame();
            CaptureHudPixels(boat, side, delta, drift, arc, GameAccess.Read<GameObject>(hud, "root").GetComponent<RectTransform>());
        }
    }

    /// <summary>
    /// Uses five decimals in invariant culture so logs always use a dot; for example, 0.0025
    /// becomes 0.00250.
    /// </summary>
    private static string AccessNumber(float value) { return value.ToString("F5", CultureInfo.InvariantCulture); }
    private string AccessCaptureDirectory() {
        // Returns null without the capture argument; otherwise it returns the text after the
        // equals sign plus an access subfolder, which it creates if needed.
        string root = Environment.GetCommandLineArgs().FirstOrDefault(a => a.StartsWith("-airships-qa-capture-dir=", StringComparison.Ordinal));
        if (root == null) return null;
        string path = Path.Combine(root.Substring("-airships-qa-capture-dir=".Length), "access");
        Directory.CreateDirectory(path); return path;
    }

    /// <summary>
    /// State "fore" places the camera at local z -5.35 looking toward -9.5, and any other state
    /// places it at -10.35 looking toward -6; both sit 2.6 m up and aim at 1.1 m.
    /// </summary>
    private IEnumerator CaptureCabinView(GameObject boat, AirshipVisualRig rig, AirshipCabinComfort cabin, string state) {
        string root = Environment.GetCommandLineArgs().FirstOrDefault(a => a.StartsWith("-airships-qa-capture-dir=", StringComparison.Ordinal));
        if (root == null) yield break;
        string directory = Path.Combine(root.Substring("-airships-qa-capture-dir=".Length), "cabin");
        Directory.CreateDirectory(directory);
        Camera camera = GameCamera.instance ? GameCamera.instance.GetComponent<Camera>() : null;
        if (!camera) { Check(false, "Караван cabin " + state + " native photograph records actual comfort and camera pose"); yield break; }
        Vector3 beforePosition = camera.transform.position;
        Quaternion beforeRotation = camera.transform.rotation;
        Vector3 desired = rig.transform.TransformPoint(new Vector3(0f, 2.6f, state == "fore" ? -5.35f : -10.35f));
        Quaternion rotation = Quaternion.LookRotation(rig.transform.TransformPoint(new Vector3(0f, 1.1f, state == "fore" ? -9.5f : -6f)) - desired, rig.transform.up);
        int rendered = -1; Vector3 actual = Vector3.zero; Quaternion actualRotation = Quaternion.identity;
        // The pre-cull hook reapplies the pose right before culling, so the rendered frame uses it
        // wherever the camera was left. The pre-render hook then records the frame number and the
        // pose actually used.
        Camera.CameraCallback pre = c => { if (c == camera) c.transform.SetPositionAndRotation(desired, rotation); };
        Camera.CameraCallback capture = c => { if (c == camera) { rendered = Time.frameCount; actual = c.transform.position; actualRotation = c.transform.rotation; } };
        try {
            Camera.onPreCull += pre; Camera.onPreRender += capture;
            yield return new WaitForSeconds(.2f); yield return new WaitForEndOfFrame();
            LightingCaptureFrame frame = new LightingCaptureFrame {
                subject = "caravan-cabin", viewRole = "cabin-" + state, state = state, utc = DateTime.UtcNow.ToString("O"), unityFrame = rendered,
                cameraPosition = actual, cameraRotation = actualRotation, posePositionError = Vector3.Distance(actual, desired), poseAngleError = Quaternion.Angle(actualRotation, rotation),
                fov = camera.fieldOfView, shipPosition = boat.transform.position, shipRotation = boat.transform.rotation,
                actualLightsOn = rig.GetComponent<AirshipLighting>().IsOn,
                file = Path.Combine(directory, "MA_Caravan-cabin-" + state + ".png")
            };
            // A rendered value equal to the current frame proves the hook ran this frame. The pose
            // tolerances are 1 mm and 0.05 degrees, and the pixel capture runs only after those
            // conditions pass.
            bool ok = rendered == Time.frameCount && frame.posePositionError < .001f && frame.poseAngleError < .05f && CaptureLightingPixels(camera, rig, frame, out string sha);
            Check(ok, "Караван cabin " + state + " native photograph records actual comfort and camera pose");
            if (ok) {
                // The comfort JSON is written only for a passing photograph and records the
                // player's comfort, shelter and status effects at that moment.
                CabinComfortPhoto evidence = new CabinComfortPhoto {
                    utc = frame.utc, state = state, image = frame, sourcePrefabs = cabin.SourcePrefabs,
                    comfort = player.GetComfortLevel(), shelter = player.InShelter(), warm = player.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectCampFire),
                    resting = player.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectResting), rested = player.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectRested)
                };
                File.WriteAllText(Path.Combine(directory, "MA_Caravan-cabin-" + state + ".json"), LightingEvidenceJson(evidence));
            }
        } finally {
            // Removing the hooks stops them from forcing the camera pose on later renders.
            Camera.onPreCull -= pre; Camera.onPreRender -= capture;
            if (camera) camera.transform.SetPositionAndRotation(beforePosition, beforeRotation);
        }
    }

    /// <summary>
    /// Uses the same five-decimal invariant format as AccessNumber.
    /// </summary>
    private static string CabinNumber(float value) { return value.ToString("F5", CultureInfo.InvariantCulture); }
}
