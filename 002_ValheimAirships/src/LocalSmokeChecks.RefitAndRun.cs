/*
 * Runs in-game QA probes for the airship refit features (work lights, burner, crane, hanging cargo
 * box, cargo GUI access) and logs each result as a pass or fail. Update waits until the local
 * player stands still on real ground for 0.75 s and then starts Run once; Run spawns one frozen
 * test ship per definition and chains the probe coroutines on it. Probes move the player only
 * through Position, which also clears the character's remembered ground and attachment. Shared
 * fields hold the player, the temporary objects to clean up, the check and failure counters, and
 * the original player pose that Run restores.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Airships;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;

namespace ValheimAirships;

internal sealed partial class LocalSmokeChecks : MonoBehaviour
{
    /// <summary>
    /// Lights, burner and hold mode are read from the ship's ZDO first, so the probes can compare
    /// against them and the tail of the try block can switch them back. The controller's private
    /// sendAt is moved 600 s later for the whole probe, and the finally block puts the old value
    /// back.
    /// </summary>
    private IEnumerator CheckRefitFeatures(GameObject boat, Ship ship, ZNetView view, AirshipVisualRig rig,
        AirshipDefinition definition)
    {
        SkitaletsController controller = boat.GetComponent<SkitaletsController>();
        AirshipHelmArea area = boat.GetComponentInChildren<AirshipHelmArea>(true);
        AirshipLighting lights = rig.GetComponent<AirshipLighting>();
        AirshipLightSwitch lightSwitch = rig.GetComponentInChildren<AirshipLightSwitch>(true);
        ZDO data = view.GetZDO();
        float oldSendAt = GameAccess.Read<float>(controller, "sendAt");
        // A missing key reads as lights on, so a fresh ship's default state counts as on.
        bool oldLights = data.GetBool("ma_lights_on", true);
        bool oldBurner = data.GetBool("ma_burner");
        int oldHold = data.GetInt("ma_hold_mode");
        // Every fixture cube made during this probe is listed here as well as in temporary, so the
        // finally block can destroy any that are still alive.
        List<GameObject> fixtures = new();

        GameAccess.Write(controller, "sendAt", Time.time + 600f);
        try
        {
            // The Large definition expects 10 lamps and the other expects 2; a missing lights
            // component or switch fails here and skips the whole light block.
            Check(lights && lightSwitch && lights.Lamps.Length == (definition.Large ? 10 : 2),
                definition.Name + " refit has a physical light switch and all independent work lamps");
            if (lights && lightSwitch)
            {
                // Each lamp must be a per-pixel point light with shadows off, a range of at least
                // 5 and a culling mask that is not zero.
                Check(lights.Lamps.All(lamp => lamp && lamp.type == LightType.Point &&
                        lamp.renderMode == LightRenderMode.ForcePixel &&
                        lamp.shadows == LightShadows.None && lamp.range >= 5f && lamp.cullingMask != 0),
                    definition.Name + " work lamps illuminate deck pixels without extra moving shadow maps");
                yield return CheckMountedLamps(boat, rig, lights, definition);
                yield return CheckAuthoredLampSupports(boat, rig, definition);
                yield return RefitTakeHelm(controller, area, definition.Name);
                // The burner check runs only if the helm was actually taken. Action 0 is sent
                // twice, so the burner should end where it started.
                if (GameAccess.LocalPiloting(controller))
                {
                    view.InvokeRPC("MA_FlightAction", 0);
                    yield return new WaitForSeconds(0.25f);
                    // The default passed to GetBool is oldBurner, so a missing key counts as
                    // unchanged and fails the check.
                    Check(data.GetBool("ma_burner", oldBurner) != oldBurner && lights.IsOn == oldLights &&
                            lights.Lamps.All(lamp => lamp.enabled == oldLights),
                        definition.Name + " burner owner RPC leaves the saved work-light state independent");
                    view.InvokeRPC("MA_FlightAction", 0);
                    yield return new WaitForSeconds(0.25f);
                }
                // The player is released from the helm before being teleported, or the attachment
                // would keep them at the helm.
                player.StopDoodadControl();
                Vector3 switchFeet =
                    rig.transform.TransformPoint(lights.SwitchStandingInModel);
                Position(switchFeet, boat.transform.rotation);
                yield return new WaitForSeconds(0.3f);
                Check(AirshipHelmArea.OnPhysicalDeck(ship, player),
                    definition.Name + " light switch is reachable from physical deck");
                bool requested = lights.Request(player);
                yield return new WaitForSeconds(0.25f);
                Check(requested && lights.IsOn != oldLights &&
                        lights.Lamps.All(lamp => lamp.enabled == lights.IsOn &&
                            (lights.IsOn ? lamp.intensity > 0f : lamp.intensity == 0f)) &&
                        lights.EmissionsMatch(lights.IsOn) && data.GetBool("ma_burner", !oldBurner) == oldBurner,
                    definition.Name + " physical switch toggles owner-saved lamps without changing burner");
                bool acceptedState = lights.IsOn;
                // The sender id is chosen to differ from the local UID: long.MaxValue, or
                // long.MinValue when the local UID happens to be long.MaxValue.
                long remoteSender = ZNet.GetUID() == long.MaxValue ? long.MinValue : long.MaxValue;
                // The private handler is called directly with that sender. The check needs both
                // that no player resolves for the id and that the light state stays as it was.
                GameAccess.Call(lights, "OnToggle", remoteSender);
                Check(GameAccess.PlayerForSender(remoteSender) == null && lights.IsOn == acceptedState,
                    definition.Name + " work-light owner handler rejects an unknown remote sender");
                // The player is moved 20 m along the ship's right axis, so the RPC comes from a
                // real player who is out of reach of the switch.
                Position(switchFeet + boat.transform.right * 20f, boat.transform.rotation);
                view.InvokeRPC("MA_WorkLights");
                yield return new WaitForSeconds(0.2f);
                Check(lights.IsOn == acceptedState,
                    definition.Name + " work-light RPC rejects a real but distant player");
                Position(switchFeet, boat.transform.rotation);
                yield return new WaitForSeconds(0.3f);
                // The switch is requested again only if the state still differs, because a second
                // request on a restored state would turn it back.
                if (lights.IsOn != oldLights)
                {
                    lights.Request(player);
                }
                yield return new WaitForSeconds(0.2f);
                Check(lights.IsOn == oldLights && lights.EmissionsMatch(oldLights),
                    definition.Name + " original saved work-light and fixture-emission state restores through switch request");
            }
            if (definition.Large)
            {
                // Only the Large definition has a crane. Its box must be a purely visual child
                // with no Container or ZNetView of its own, using the ship's native cargo instead.
                AirshipCrane crane = AirshipCrane.For(boat.transform);
                AirshipCargoLayout cargoLayout = ship.GetComponentInChildren<AirshipCargoLayout>(true);
                Container nativeCargo = cargoLayout.GetComponent<Container>();
                // The grid is 5 × 6, which is 30 cells, but empty slots plus items must add up to
                // exactly 27.
                Check(crane && crane.NativeCargo == nativeCargo && crane.CargoBox &&
                    !crane.CargoBox.GetComponent<Container>() && !crane.CargoBox.GetComponent<ZNetView>() &&
                    nativeCargo.GetInventory().GetWidth() == 5 && nativeCargo.GetInventory().GetHeight() == 6 &&
                    nativeCargo.GetInventory().GetEmptySlots() + nativeCargo.GetInventory().NrOfItems() == 27,
                    definition.Name + " physical hanging box shares the single 27-slot native inventory");
                if (crane)
                {
                    yield return RefitAtCraneLever(crane, ship, definition.Name);
                    crane.Request(player, false);
                    yield return new WaitForSeconds(1.25f);
                    // In 1.25 s the travel must land between 0.8 and 1.6, an average of 0.64 to
                    // 1.28 units per second. The box must sit at the stowed centre lowered by
                    // exactly that travel.
                    Check(crane.Command == 1 && crane.Travel > 0.8f && crane.Travel < 1.6f &&
                            Vector3.Distance(crane.CargoBox.localPosition, AirshipCrane.StowedCenter + Vector3.down * crane.Travel) < 0.025f,
                        definition.Name + " actual crane request lowers the physical box at winch speed");
                    crane.Request(player, false); yield return new WaitForSeconds(0.25f);
                    float stopped = crane.Travel; yield return new WaitForSeconds(0.3f);
                    // The saved ma_crane_travel defaults to −1, so a value that was never written
                    // fails the 0.025 tolerance.
                    Check(crane.Command == 0 && stopped > 0.5f && Mathf.Abs(crane.Travel - stopped) < 0.025f &&
                            Mathf.Abs(data.GetFloat("ma_crane_travel", -1f) - stopped) < 0.025f,
                        definition.Name + " second crane request stops and saves the actual measured cable length");
                    float savedTravel = data.GetFloat("ma_crane_travel", -1f);
                    // This mimics a reload with a stale moving state: travel 0, command 1 and
                    // loaded false, then Initialize. The crane must take the travel back from the
                    // ZDO and come up stopped.
                    GameAccess.Write(crane, "travel", 0f); GameAccess.Write(crane, "command", 1);
                    GameAccess.Write(crane, "loaded", false); GameAccess.Call(crane, "Initialize");
                    yield return new WaitForSeconds(0.3f);
                    Check(savedTravel > 0.5f && Mathf.Abs(crane.Travel - savedTravel) < 0.025f && crane.Command == 0,
                        definition.Name + " crane reload restores saved cable and stops unattended movement");
                    yield return RefitRaiseCrane(crane, ship, definition.Name);
                    // The cube's centre is 0.5 below the box bottom and the cube is 0.4 tall, so
                    // its top sits 0.3 below the box. The box may stop at most 0.06 into that top
                    // surface.
                    GameObject obstacle = RefitFixture("MA_QA_CraneStaticObstacle",
                        crane.CargoBox.position - Vector3.up * (AirshipCrane.BoxSize.y * 0.5f + 0.5f),
                        new Vector3(2f, .4f, 2f), fixtures);
                    crane.Request(player, false); yield return new WaitForSeconds(1f);
                    Check(crane.Command == 0 && crane.Travel < 0.8f &&
                            crane.CargoBox.GetComponent<BoxCollider>().bounds.min.y >= obstacle.GetComponent<Collider>().bounds.max.y - .06f &&
                            data.GetString("ma_crane_status").Contains("препятствие"),
                        definition.Name + " actual descending box stops on a static cube without crossing its surface");
                    RefitRemoveFixture(obstacle, fixtures); yield return null;
                    yield return RefitRaiseCrane(crane, ship, definition.Name);
                    // The floor is 3.2 below the box centre and the player stands on it. The box
                    // must stop more than 0.5 above the floor, which means it stopped on the
                    // player's body, and travel must stay under 1.5.
                    GameObject actorFloor = RefitFixture("MA_QA_CraneActorFloor",
                        crane.CargoBox.position - Vector3.up * 3.2f, new Vector3(4f, .2f, 4f), fixtures);
                    crane.Request(player, false); Position(actorFloor.transform.position + Vector3.up * .15f, boat.transform.rotation);
                    yield return new WaitForSeconds(1.6f);
                    Check(crane.Command == 0 && crane.Travel < 1.5f &&
                            crane.CargoBox.GetComponent<BoxCollider>().bounds.min.y > actorFloor.GetComponent<Collider>().bounds.max.y + .5f &&
                            data.GetString("ma_crane_status").Contains("персонаж"),
                        definition.Name + " descending box stops on actual player body before reaching the ground fixture");
                    // The operator goes back to the lever before the floor is removed, so the
                    // player does not drop when it goes.
                    yield return RefitAtCraneLever(crane, ship, definition.Name);
                    RefitRemoveFixture(actorFloor, fixtures); yield return null;
                    yield return RefitRaiseCrane(crane, ship, definition.Name);
                    yield return CheckCraneElevator(boat, ship, rig, crane, definition.Name);
                    // After 4.2 s of lowering a second request stops the winch; the check needs
                    // more than 3.5 of cable out.
                    crane.Request(player, false);
                    yield return new WaitForSeconds(4.2f);
                    crane.Request(player, false); yield return new WaitForSeconds(0.25f);
                    Check(crane.Command == 0 && crane.Travel > 3.5f,
                        definition.Name + " crane lowers a real access box well below the deck");
                    InventoryGui gui = InventoryGui.instance;
                    // The native auto-close distance is saved so the checks below can prove the
                    // cargo access puts it back after changing it.
                    float originalClose = gui.m_autoCloseDistance;
                    // The access floor is 1.8 to the ship's right of the box and 0.95 below its
                    // centre. It is not parented to the boat, so standing on it puts the player
                    // off the deck and beyond native hatch range.
                    GameObject accessFloor = RefitFixture("MA_QA_CraneGroundAccess",
                        crane.CargoBox.position + boat.transform.right * 1.8f - Vector3.up * .95f, new Vector3(3f, .2f, 3f), fixtures);
                    Position(accessFloor.transform.position + Vector3.up * .15f, boat.transform.rotation);
                    yield return new WaitForSeconds(0.25f);
                    Check(!accessFloor.transform.IsChildOf(boat.transform) &&
                            !AirshipHelmArea.OnPhysicalDeck(ship, player) &&
                            Vector3.Distance(player.transform.position, nativeCargo.transform.position) > originalClose,
                        definition.Name + " hanging-box access uses independent ground support beyond native hatch range");
                    crane.CargoBox.GetComponent<AirshipCraneCargoAccess>().Interact(player, false, false);
                    yield return new WaitForSeconds(0.6f);
                    Check(InventoryGui.IsVisible() && GameAccess.Read<Container>(gui, "m_currentContainer") == nativeCargo &&
                            nativeCargo.IsInUse() && nativeCargo.GetInventory().GetWidth() == 5 &&
                            nativeCargo.GetInventory().GetEmptySlots() + nativeCargo.GetInventory().NrOfItems() == 27,
                        definition.Name + " physical hanging-box interaction opens the actual shared native 27-slot cargo GUI");
                    // A further 1.1 s lets the native inventory distance checks run over several
                    // frames while the box is used from the ground.
                    yield return new WaitForSeconds(1.1f);
                    Check(GameAccess.Read<Container>(gui, "m_currentContainer") == nativeCargo && nativeCargo.IsInUse() &&
                            Mathf.Abs(gui.m_autoCloseDistance - originalClose) < .0001f,
                        definition.Name + " ground cargo remains open across native distance updates and restores GUI distance each frame");
                    // Floor and player move 20 m away together; SyncTransforms makes the collider
                    // move at once, before the next physics step.
                    accessFloor.transform.position += boat.transform.right * 20f; Physics.SyncTransforms();
                    Position(accessFloor.transform.position + Vector3.up * .15f, boat.transform.rotation);
                    yield return new WaitForSeconds(0.6f);
                    Check(GameAccess.Read<Container>(gui, "m_currentContainer") != nativeCargo && !nativeCargo.IsInUse() &&
                            Mathf.Abs(gui.m_autoCloseDistance - originalClose) < .0001f,
                        definition.Name + " walking away closes lowered cargo and retains original native GUI distance");
                    gui.Hide();
                    // With the GUI hidden and the player still 20 m away, a native open request
                    // and a crane action are sent. Both must be refused, and the travel must not
                    // change.
                    GameAccess.Read<ZNetView>(nativeCargo, "m_nview").InvokeRPC("RPC_RequestOpen", player.GetPlayerID());
                    view.InvokeRPC("MA_CraneAction", 0); float inaccessibleTravel = crane.Travel;
                    yield return new WaitForSeconds(.35f);
                    Check(!nativeCargo.IsInUse() && GameAccess.Read<Container>(gui, "m_currentContainer") != nativeCargo &&
                            crane.Command == 0 && Mathf.Abs(crane.Travel - inaccessibleTravel) < .025f,
                        definition.Name + " owner rejects actual distant native cargo-open and crane-control RPCs");
                    RefitRemoveFixture(accessFloor, fixtures); yield return null;
                    yield return RefitTakeHelm(controller, area, definition.Name);
                    // The flight input is sent at full values. With cargo still lowered, the saved
                    // throttle, climb and rudder must stay at 0 and hold mode must be 2; the
                    // defaults of 1 make missing keys fail.
                    view.InvokeRPC("MA_FlightInput", 1f, 1f, 1f); yield return new WaitForSeconds(.35f);
                    Check(GameAccess.LocalPiloting(controller) && crane.HasLoweredCargo && data.GetInt("ma_hold_mode") == 2 &&
                            Mathf.Abs(data.GetFloat("ma_throttle", 1f)) < .001f && Mathf.Abs(data.GetFloat("ma_climb", 1f)) < .001f &&
                            Mathf.Abs(data.GetFloat("ma_rudder_input", 1f)) < .001f,
                        definition.Name + " attached pilot's actual flight RPC cannot move or turn with hanging cargo and keeps position hold");
                    yield return RefitRaiseCrane(crane, ship, definition.Name);
                }
            }
            yield return RefitTakeHelm(controller, area, definition.Name);
            if (GameAccess.LocalPiloting(controller))
            {
                // The burner is flipped back through the same action 0 that the first check used.
                if (data.GetBool("ma_burner") != oldBurner)
                {
                    view.InvokeRPC("MA_FlightAction", 0);
                }
                int hold = data.GetInt("ma_hold_mode");
                if (hold != oldHold)
                {
                    // Mapping: an old mode of 1 sends action 3 and an old mode of 2 sends action
                    // 4. For any other old mode, the current mode picks the action; for example
                    // old 0 and current 2 send action 4.
                    view.InvokeRPC("MA_FlightAction", oldHold == 1 ? 3 : oldHold == 2 ? 4 : hold == 1 ? 3 : 4);
                }
                yield return new WaitForSeconds(0.3f);
            }
            Check(GameAccess.LocalPiloting(controller) && data.GetBool("ma_burner") == oldBurner &&
                    data.GetBool("ma_lights_on", true) == oldLights,
                definition.Name + " refit probes finish with original switches and native helm attachment restored");
        }
        finally
        {
            // This cleanup runs when the probe finishes or its enumerator is disposed early: GUI
            // closed, fixtures removed from temporary and destroyed, and sendAt set back.
            if (InventoryGui.instance)
            {
                InventoryGui.instance.Hide();
            }
            foreach (GameObject generated in fixtures)
            {
                if (generated)
                {
                    temporary.Remove(generated);
                    Destroy(generated);
                }
            }
            GameAccess.Write(controller, "sendAt", oldSendAt);
        }
    }

    /// <summary>
    /// Returns at once if the local player already holds the helm. Otherwise the player is placed
    /// 0.08 above the helm attach point and uses the helm area's hatch, which should attach them.
    /// </summary>
    private IEnumerator RefitTakeHelm(SkitaletsController controller, AirshipHelmArea area, string name)
    {
        if (GameAccess.LocalPiloting(controller))
        {
            yield break;
        }
        if (InventoryGui.instance)
        {
            InventoryGui.instance.Hide();
        }
        player.StopDoodadControl();
        Position(area.Helm.m_attachPoint.position + Vector3.up * 0.08f,
            area.Helm.m_attachPoint.rotation);
        yield return new WaitForSeconds(0.3f);
        area.Hatch.Interact(player, false, false);
        yield return new WaitForSeconds(0.4f);
        Check(GameAccess.LocalPiloting(controller), name + " refit probe acquires native exclusive helm lease");
    }

    /// <summary>
    /// The standing point is the lever position lowered by 0.92 in the crane's local space. The
    /// check needs the player on the physical deck and less than 4 from the lever.
    /// </summary>
    private IEnumerator RefitAtCraneLever(AirshipCrane crane, Ship ship, string name)
    {
        if (InventoryGui.instance)
        {
            InventoryGui.instance.Hide();
        }
        player.StopDoodadControl();
        Position(crane.transform.TransformPoint(AirshipCrane.LeverPosition - Vector3.up + Vector3.up * .08f),
            ship.transform.rotation);
        yield return new WaitForSeconds(.25f);
        Check(AirshipHelmArea.OnPhysicalDeck(ship, player) &&
                Vector3.Distance(player.transform.position, crane.Lever.position) < 4f,
            name + " crane lever operator stands on real deck within use range");
    }

    /// <summary>
    /// If the crane is still moving, one raise request is sent before the travel is read. The wait
    /// is capped at travel / HoistSpeed + 1 s; for example, travel 3 at a speed of 1.5 allows 3 s.
    /// The check then needs the box back at its stowed centre and the lowered-cargo flag cleared.
    /// </summary>
    private IEnumerator RefitRaiseCrane(AirshipCrane crane, Ship ship, string name)
    {
        yield return RefitAtCraneLever(crane, ship, name);
        if (crane.Command != 0)
        {
            crane.Request(player, true); yield return new WaitForSeconds(.2f);
        }
        float raiseDistance = crane.Travel;
        if (raiseDistance > .001f)
        {
            crane.Request(player, true);
            float deadline = Time.realtimeSinceStartup + raiseDistance / AirshipCrane.HoistSpeed + 1f;
            while (crane.Command != 0 && Time.realtimeSinceStartup < deadline)
            {
                yield return new WaitForSeconds(.1f);
            }
            yield return new WaitForSeconds(.2f);
        }
        Check(crane.Command == 0 && crane.Travel < .025f && !crane.HasLoweredCargo &&
                Vector3.Distance(crane.CargoBox.localPosition, AirshipCrane.StowedCenter) < .025f,
            name + " actual raise request fully retracts cargo and clears flight interlock");
    }

    /// <summary>
    /// Builds an invisible cube collider on the "piece" layer and records it in both temporary and
    /// the caller's list. SyncTransforms makes it visible to physics queries at once.
    /// </summary>
    private GameObject RefitFixture(string name, Vector3 center, Vector3 size, List<GameObject> owned)
    {
        GameObject fixture = GameObject.CreatePrimitive(PrimitiveType.Cube);
        fixture.name = name; fixture.layer = LayerMask.NameToLayer("piece");
        fixture.transform.position = center; fixture.transform.localScale = size;
        fixture.GetComponent<Renderer>().enabled = false;
        temporary.Add(fixture); owned.Add(fixture); Physics.SyncTransforms(); return fixture;
    }

    /// <summary>
    /// Null or already destroyed fixtures are ignored.
    /// </summary>
    private void RefitRemoveFixture(GameObject fixture, List<GameObject> owned)
    {
        if (!fixture)
        {
            return;
        }
        // Unity destroys objects only at the end of the frame, so the collider is switched off
        // first; otherwise it would keep blocking physics until then.
        fixture.GetComponent<Collider>().enabled = false;
        temporary.Remove(fixture); owned.Remove(fixture);
        Destroy(fixture); Physics.SyncTransforms();
    }

    /// <summary>
    /// Runs every frame until started is set. A cinematic on the start screen is stopped at once.
    /// Otherwise the run waits for a local player, a network instance and balance data, checks the
    /// runtime scope, and then needs 0.75 s of steady ground contact.
    /// </summary>
    private void Update()
    {
        if (FejdStartup.instance && CinematicsManager.IsPlaying())
        {
            CinematicsManager.Stop();
            return;
        }
        if (started || !Player.m_localPlayer || !ZNet.instance || !Plugin.BalanceReady)
        {
            return;
        }
        if (!LocalQaAutostart.RuntimeScopeValid(out string forbidden))
        {
            // A refused scope sets started, so the refusal is logged only once and the run never
            // begins.
            started = true;
            Plugin.Log.LogWarning("LOCAL QA refused: " + forbidden);
            return;
        }
        if (HandleStartRecovery())
        {
            return;
        }
        FreezeQaBaselineShips();
        LogQaBaselineWait("settling");
        Rigidbody body = Player.m_localPlayer.GetComponent<Rigidbody>();
        // Any teleport, airborne state or speed above 0.15 resets the stability timer.
        if (Player.m_localPlayer.IsTeleporting() || !Player.m_localPlayer.IsOnGround() || !body || body.linearVelocity.magnitude > 0.15f)
        {
            stableSince = -1f;
            return;
        }
        Collider ground = GameAccess.Read<Collider>(Player.m_localPlayer, "m_lastGroundCollider");
        // Ground contact counts only if a ray from 0.12 above the feet hits the remembered ground
        // collider within 0.35. A character that is asleep above the floor does not pass.
        if (!ground || !ground.enabled || !ground.Raycast(new Ray(Player.m_localPlayer.transform.position + Vector3.up * 0.12f,
                Vector3.down), out _, 0.35f))
        {
            stableSince = -1f;
            // The body is woken and the candidate logged only the first time, so a long wait does
            // not flood the log.
            if (!baselineWoken)
            {
                baselineWoken = true;
                body.WakeUp();
                Plugin.Log.LogInfo("LOCAL QA baseline waiting for real floor contact; sleep-only candidate=" +
                    Player.m_localPlayer.transform.position +
                    ", ground=" + ground);
            }
            return;
        }
        // The first steady frame only starts the timer; the run starts on a later frame once 0.75
        // s have passed.
        if (stableSince < 0f)
        {
            stableSince = Time.time;
            return;
        }
        if (Time.time - stableSince < 0.75f)
        {
            return;
        }
        // started is set before the coroutine starts, so no later frame can start a second run.
        started = true;
        StartCoroutine(Run());
    }

    /// <summary>
    /// Captures what Cleanup restores, runs every check once and reports the totals. Each airship
    /// gets one frozen test ship 30 m above the player: static probes first, then the refit
    /// probes, which end with the player at the helm as the camera check needs, then the checks
    /// that walk the free player around, the night capture and the after-flight sail check.
    /// The autostart is told only after a run that reached its end.
    /// </summary>
    private IEnumerator Run()
    {
        player = Player.m_localPlayer;
        originalPosition = player.transform.position;
        originalRotation = player.transform.rotation;
        // The ground the baseline wait accepted. On a ship the pose is kept relative to its body.
        originalGroundCollider = GameAccess.Read<Collider>(player, "m_lastGroundCollider");
        // The pose is kept relative to the ground only when that collider has a rigidbody;
        // otherwise RestorePosition uses the world pose.
        originalGroundBody = originalGroundCollider ? originalGroundCollider.attachedRigidbody : null;
        originalHadGroundBody = originalGroundBody;
        if (originalHadGroundBody)
        {
            originalGroundLocalPosition = originalGroundBody.transform.InverseTransformPoint(originalPosition);
            originalGroundLocalRotation = Quaternion.Inverse(originalGroundBody.rotation) * originalRotation;
        }
        // Health, god and ghost modes and food are saved before they are changed, for Cleanup to
        // restore.
        originalHealth = player.GetHealth();
        originalGod = player.InGodMode();
        originalGhost = player.InGhostMode();
        CaptureQaFoodSnapshot();
        if (EnvMan.instance)
        {
            // Calm wind and midday keep ship drift and the photographs the same from run to run.
            originalDebugWind = EnvMan.instance.m_debugWind;
            originalWindAngle = EnvMan.instance.m_debugWindAngle;
            originalWindIntensity = EnvMan.instance.m_debugWindIntensity;
            windCaptured = true;
            EnvMan.instance.m_debugWind = true; EnvMan.instance.m_debugWindIntensity = 0f;
            originalDebugDay = EnvMan.instance.m_debugTimeOfDay;
            originalDebugTime = EnvMan.instance.m_debugTime;
            dayCaptured = true;
            EnvMan.instance.m_debugTimeOfDay = true; EnvMan.instance.m_debugTime = 0.5f;
        }
        // The spawned animals, crane fixtures and falls must neither hurt nor chase the QA player.
        player.SetGodMode(true); player.SetGhostMode(true);
        try
        {
            yield return CheckRegistrationAndLegacy();
            foreach (AirshipDefinition definition in new[] { AirshipDefinition.Strannik, AirshipDefinition.Caravan })
            {
                yield return CheckBuildPlacement(definition);
                GameObject boat = Instantiate(PrefabManager.Instance.GetPrefab(definition.Prefab),
                    originalPosition + Vector3.up * 30f, Quaternion.identity);
                temporary.Add(boat);
                // Frozen like the other QA ships; checks that move it restore these constraints.
                boat.GetComponent<Rigidbody>().constraints = RigidbodyConstraints.FreezeAll;
                // 1.2 s lets the spawned ship's components start up before they are looked up.
                yield return new WaitForSeconds(1.2f);
                Ship ship = boat.GetComponent<Ship>();
                ZNetView view = boat.GetComponent<ZNetView>();
                SkitaletsController controller = boat.GetComponent<SkitaletsController>();
                AirshipVisualRig rig = boat.GetComponentInChildren<AirshipVisualRig>(true);
                // Without the controller or the rig, all probes on this ship are skipped, but the
                // ship is still destroyed below.
                Check(controller && controller.OverridesShipPhysics && rig,
                    definition.Name + " QA test ship starts its flight controller and visual rig");
                if (controller && rig)
                {
                    CheckPhysicalShell(boat, rig, definition);
                    yield return CheckLegacySailRemoval(boat, rig, definition);
                    CheckOptimizationRendering(boat, rig, definition);
                    CheckOptimizationSurface(boat, controller, definition);
                    yield return CheckRefitFeatures(boat, ship, view, rig, definition);
                    // One more camera update with the player at the helm marks the ship as boarded.
                    yield return null;
                    CheckOptimizationCamera(boat, rig, GameCamera.instance, definition);
                    player.StopDoodadControl();
                    if (definition.Large)
                    {
                        yield return CheckCaravanMoving(boat, ship, view, rig);
                        yield return CheckCaravanAccess(boat, ship, view, rig);
                        yield return CheckAnimalTransport(boat, rig);
                        yield return CheckCabinComfort(boat, rig);
                        // The cargo GUI is opened through the native hatch from the deck beside
                        // the crate, so the scrolling check reads the real container grid.
                        Position(rig.transform.TransformPoint(new Vector3(CaravanLayout.CargoHatch.x - 1.55f, 0.08f,
                            CaravanLayout.CargoHatch.z)), boat.transform.rotation);
                        yield return new WaitForSeconds(0.35f);
                        boat.transform.Find("MA_CargoHatch").GetComponent<AirshipCargoHatch>().Interact(player, false, false);
                        yield return new WaitForSeconds(0.5f);
                        CheckCaravanCargoScrolling();
                    }
                    else
                    {
                        yield return CheckSkitaletsCargoAccess(boat, ship, boat.transform.Find("MA_CargoHatch"));
                    }
                    if (InventoryGui.instance)
                    {
                        InventoryGui.instance.Hide();
                    }
                    // The cargo GUI is closed first, so the lighting capture is not taken over an
                    // open inventory.
                    yield return CaptureRefitLighting(boat, rig, definition);
                    CheckLegacySailRemovalAfterFlight(boat, rig, definition);
                }
                // The player leaves the ship before it goes, and the next ship spawns in its place.
                player.StopDoodadControl();
                Position(RestorePosition(), RestoreRotation());
                // The ship is destroyed through its network view and dropped from temporary, so
                // Cleanup does not handle it again.
                view.Destroy(); temporary.Remove(boat);
                yield return new WaitForSeconds(0.3f);
            }
        }
        finally
        {
            // Cleanup and the summary run even when a probe throws, so the counts are logged for
            // partial runs too.
            Cleanup();
            Plugin.Log.LogInfo("LOCAL QA SUMMARY checks=" + checks + "; passed=" + (checks - failures) +
                "; failed=" + failures);
        }
        LocalQaAutostart.ChecksComplete();
    }

    /// <summary>
    /// Every probe result passes through here; failures is at most checks, so passed in the summary
    /// is never negative.
    /// </summary>
    private void Check(bool passed, string label)
    {
        checks++;
        if (!passed)
        {
            failures++;
        }
        Plugin.Log.LogInfo((passed ? "LOCAL QA PASS " : "LOCAL QA FAIL ") + label);
    }

    /// <summary>
    /// Builds an item from a clone of the prefab's item data, links it to its drop prefab and sets
    /// the stack and the current world level.
    /// </summary>
    private static ItemDrop.ItemData Item(string prefab, int count)
    {
        GameObject drop = PrefabManager.Instance.GetPrefab(prefab);
        ItemDrop.ItemData data = drop.GetComponent<ItemDrop>().m_itemData.Clone();
        data.m_dropPrefab = drop;
        data.m_stack = count;
        data.m_worldLevel = (byte)Game.m_worldLevel;
        return data;
    }

    /// <summary>
    /// A fuel session counts as open only when this bunker is the active one, the visible GUI shows
    /// the chest's container, and the ZDO names the local player as user with an expiry later than
    /// the current network time in ticks.
    /// </summary>
    private bool FuelSessionOpen(AirshipBunker bunker, AirshipFuelChest chest, ZDO data)
    {
        return AirshipBunker.Active == bunker && InventoryGui.instance && InventoryGui.IsVisible() &&
            GameAccess.Read<Container>(InventoryGui.instance, "m_currentContainer") == chest.Container &&
            data.GetLong("ma_bunker_user") == player.GetPlayerID() &&
            data.GetLong("ma_bunker_expiry") > ZNet.instance.GetTime().Ticks && bunker.CanMutate();
    }

    /// <summary>
    /// Inputs are zeroed so no held movement carries over. The transform and the rigidbody are both
    /// set, and the velocity cleared, so the teleport sticks.
    /// </summary>
    private void Position(Vector3 position, Quaternion rotation)
    {
        player.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
        player.transform.SetPositionAndRotation(position, rotation);
        Rigidbody body = player.GetComponent<Rigidbody>();
        body.position = position; body.rotation = rotation; body.linearVelocity = Vector3.zero;
        // Stale attachment and ground memory would tie the player to the previous body or floor,
        // so all of it is cleared and ground contact is reset.
        GameAccess.Write(player, "m_lastAttachBody", null);
        GameAccess.Write(player, "m_lastGroundBody", null);
        GameAccess.Write(player, "m_lastGroundCollider", null);
        GameAccess.Write(player, "m_lastGroundTouch", 999f);
        AccessTools.Method(typeof(Character), "ResetGroundContact").Invoke(player, null);
        // The maximum air height is reset to the new height, so any fall is measured from where
        // the player was placed rather than from the old pose.
        GameAccess.Write(player, "m_maxAirAltitude", position.y);
        Physics.SyncTransforms();
    }

    /// <summary>
    /// Uses the saved pose relative to the original ground body while that body still exists, so a
    /// moved ship carries the restore point with it; otherwise it uses the saved world position.
    /// </summary>
    private Vector3 RestorePosition() => !originalGroundBody
        ? originalPosition : originalGroundBody.transform.TransformPoint(originalGroundLocalPosition);

    private Quaternion RestoreRotation()
    {
        // Only the yaw is kept, so the player is put back upright even if the ground body has
        // tilted.
        Quaternion restored = originalGroundBody ? originalGroundBody.rotation * originalGroundLocalRotation : originalRotation;
        return Quaternion.Euler(0f, restored.eulerAngles.y, 0f);
    }

    /// <summary>
    /// The container GUI should already be open. The view is scrolled to the top and then the
    /// bottom; it counts as scrolling only if the content moves by more than one element spacing.
    /// The original scroll position is put back afterwards.
    /// </summary>
    private void CheckCaravanCargoScrolling()
    {
        InventoryGrid grid = InventoryGui.instance.ContainerGrid;
        ScrollRect scroll = grid.m_gridRoot.GetComponentInParent<ScrollRect>();
        Canvas.ForceUpdateCanvases();
        bool responds = false;
        if (scroll && scroll.vertical && scroll.content)
        {
            float original = scroll.verticalNormalizedPosition;
            scroll.verticalNormalizedPosition = 1f; Canvas.ForceUpdateCanvases();
            float top = scroll.content.anchoredPosition.y;
            scroll.verticalNormalizedPosition = 0f; Canvas.ForceUpdateCanvases();
            responds = Mathf.Abs(top - scroll.content.anchoredPosition.y) > grid.m_elementSpace;
            scroll.verticalNormalizedPosition = original;
        }
        // The inventory must be 5 wide and 6 high with exactly 27 active slot elements.
        Check(grid.GetInventory().GetWidth() == 5 && grid.GetInventory().GetHeight() == 6 &&
                grid.m_gridRoot.GetComponentsInChildren<InventoryElement>().Count(e => e.gameObject.activeSelf) == 27 &&
                responds,
            "Caravan native cargo GUI shows 27 slots in five columns and scrolls to the last rows");
    }

    /// <summary>
    /// The lid's collider must be solid but on a layer that the player's layer ignores, so it can
    /// be hovered without blocking walking.
    /// </summary>
    private IEnumerator CheckSkitaletsCargoAccess(GameObject boat, Ship ship, Transform lid)
    {
        BoxCollider collider = lid.GetComponent<BoxCollider>();
        int originalLayer = lid.gameObject.layer;
        Check(collider && !collider.isTrigger && originalLayer == LayerMask.NameToLayer("piece_nonsolid") &&
                Physics.GetIgnoreLayerCollision(player.gameObject.layer, originalLayer),
            "Skitalets enlarged cargo target leaves the walking route physically clear");
        // Three standing points, in the lid's local space, each paired with three aim points: the
        // centre and two opposite edges. Every standing point must get a cargo hatch under all
        // three aims.
        Vector3[] standing =
        {
            new(.84f, -.07f, 0f), new(.67f, -.07f, 1.18f), new(.65f, -.07f, -1.1f)
        };
        Vector3[] aim =
        {
            new(0f, .1f, 0f), new(-.45f, .1f, .48f), new(.45f, .1f, -.48f)
        };
        GameObject hover = null;
        for (int i = 0; i < standing.Length; i++)
        {
            Position(lid.TransformPoint(standing[i]), boat.transform.rotation); yield return new WaitForSeconds(.35f);
            int clickableAims = 0;
            foreach (Vector3 localAim in aim)
            {
                GameObject candidate = NativeHoverAt(lid.TransformPoint(localAim));
                if (candidate && candidate.GetComponent<AirshipCargoHatch>())
                {
                    hover = candidate;
                    clickableAims++;
                }
            }
            Check(AirshipHelmArea.OnPhysicalDeck(ship, player) && clickableAims == aim.Length,
                "Skitalets native hover finds the chest center and both edges from deck approach " + i +
                " (" + clickableAims + "/" + aim.Length + ")");
        }
        // hover keeps the last hatch found, so the native interaction comes from the last standing
        // point.
        if (hover)
        {
            GameAccess.Call(player, "Interact", hover, false, false);
        }
    }
}
