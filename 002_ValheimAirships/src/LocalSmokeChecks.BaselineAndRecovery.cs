/*
 * Part of the local QA MonoBehaviour: it puts QA state back after checks and runs an optional
 * start-recovery sequence. Ships frozen for the baseline are kept in qaBaselineShips, keyed by
 * Rigidbody, and are restored from there, while LogQaBaselineWait reports waiting diagnostics at
 * most every ten seconds. The player's native food records, timers and resource maxima are
 * captured by reflection into qaFoodSnapshot and later written back onto the same objects; the
 * capture must come before the restore. HandleStartRecovery is meant to be called repeatedly,
 * advancing one stage per call through the recovery* fields until it completes or refuses.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Airships;
using BepInEx.Logging;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace ValheimAirships
{
    internal sealed partial class LocalSmokeChecks : MonoBehaviour
    {
        /// <summary>
        /// Re-applies each stored baseline body's physics flags and, for non-kinematic bodies, its
        /// velocity and sleep state; the pose itself is not written back, only its drift is logged.
        /// Controllers are restored in the finally block, so they are reset even when body
        /// restoration throws. An entry is removed only if no exception occurred, so failed bodies
        /// stay in qaBaselineShips for a later call.
        /// </summary>
        private void RestoreQaBaselineShips()
        {
            if (qaBaselineShips.Count == 0) return;
            // Iterates a copy of the values because entries are removed inside the loop, and
            // removing from a dictionary while enumerating it would throw.
            foreach (QaBaselineShipState state in
                     new List<QaBaselineShipState>(qaBaselineShips.Values))
            {
                bool restored = false;
                try
                {
                    Rigidbody body = state.Body;
                    if (body)
                    {
                        // Position and angle drift are measured for the log only; nothing below
                        // moves the body back.
                        float delta = Vector3.Distance(body.position, state.Position);
                        float angleDelta = Quaternion.Angle(
                            body.rotation,
                            state.Rotation);
                        // Flags are restored before velocities so the kinematic test below uses
                        // the captured state rather than whatever the QA run left behind.
                        body.isKinematic = state.Kinematic;
                        body.useGravity = state.Gravity;
                        body.detectCollisions = state.DetectCollisions;
                        body.interpolation = state.Interpolation;
                        body.collisionDetectionMode = state.CollisionMode;
                        body.constraints = state.Constraints;
                        // Velocities and sleep state are only meaningful for a dynamic body, so a
                        // body captured as kinematic gets its flags back and nothing more.
                        if (!state.Kinematic)
                        {
                            body.linearVelocity = state.Velocity;
                            body.angularVelocity = state.AngularVelocity;
                            if (state.Sleeping) body.Sleep();
                            else body.WakeUp();
                        }
                        Plugin.Log.LogInfo(
                            "LOCAL QA baseline restored " + state.Name +
                            " flags and velocity=" + state.Velocity +
                            "; unchanged-pose delta=" + delta.ToString("F4") +
                            " m / " + angleDelta.ToString("F4") + " deg");
                    }
                    // Set outside the if, so a missing or destroyed body also counts as restored
                    // and its entry is dropped.
                    restored = true;
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError(
                        "LOCAL QA baseline body restoration failed for " + state.Name +
                        ": " + e);
                }
                finally
                {
                    // Restore integration controllers exactly rather than
                    // unconditionally re-enabling effects that were inactive
                    // before the baseline was captured.
                    if (state.Sync) state.Sync.enabled = state.SyncEnabled;
                    if (state.Controller) state.Controller.enabled = state.ControllerEnabled;
                }
                // The dictionary is keyed by the same Rigidbody reference stored in the state, so
                // this removes exactly the entry just handled.
                if (restored) qaBaselineShips.Remove(state.Body);
            }
        }

        /// <summary>
        /// Diagnostic logging while the QA run waits to start; it stops once started is set. The
        /// first call records the wait start time in qaBaselineWaitBegan, whose negative value acts
        /// as an unset marker.
        /// </summary>
        private void LogQaBaselineWait(string stage)
        {
            if (started) return;
            float now = Time.realtimeSinceStartup;
            if (qaBaselineWaitBegan < 0f) qaBaselineWaitBegan = now;
            // Rate limit: with a log at t=30 s, the next is due at t=40 s and calls in between
            // return here.
            if (now < qaBaselineNextLog) return;
            qaBaselineNextLog = now + 10f;
            Player localPlayer = Player.m_localPlayer;
            if (!localPlayer)
            {
                Plugin.Log.LogInfo("LOCAL QA baseline wait " +
                    (now - qaBaselineWaitBegan).ToString("F1") + " s; stage=" +
                    stage + "; player absent; frozenShips=" +
                    qaBaselineShips.Count);
                return;
            }
            Rigidbody playerBody=localPlayer.GetComponent<Rigidbody>();
            // Reads the player's private last-ground fields through GameAccess, since they are not
            // exposed through public members.
            Collider ground = GameAccess.Read<Collider>(localPlayer, "m_lastGroundCollider");
            Rigidbody groundBody = ground ? ground.attachedRigidbody : null;
            // Falls back to the stored ground body when the collider has no attached rigidbody or
            // none was recorded.
            if (!groundBody) groundBody = GameAccess.Read<Rigidbody>(localPlayer, "m_lastGroundBody");
            Vector3 velocity = playerBody ? playerBody.linearVelocity : Vector3.zero;
            // GetPointVelocity includes the rotational part at the player's position, so
            // relativeVelocity shows sliding on a turning ship, not just linear drift.
            Vector3 groundVelocity = groundBody
                ? groundBody.GetPointVelocity(localPlayer.transform.position) : Vector3.zero;
            RaycastHit realHit;
            // Casts from 0.12 m above the feet down 0.35 m, so contact means the ground collider
            // lies within about 0.23 m below the feet.
            bool realFloorContact = ground && ground.enabled &&
                ground.Raycast(new Ray(localPlayer.transform.position + Vector3.up * .12f,
                    Vector3.down), out realHit, .35f);
            // groundFrozen reports whether the player stands on a body whose baseline is currently
            // held in qaBaselineShips.
            Plugin.Log.LogInfo("LOCAL QA baseline wait " +
                (now - qaBaselineWaitBegan).ToString("F1") + " s; stage=" + stage +
                "; pos=" + localPlayer.transform.position +
                "; playerBody=" + (playerBody ? playerBody.name : "null") +
                "; velocity=" + velocity +
                "; speed=" + velocity.magnitude.ToString("F3") +
                "; onGround=" + localPlayer.IsOnGround() +
                "; teleport=" + localPlayer.IsTeleporting() +
                "; ground=" + (ground ? ground.name : "null") +
                "; groundEnabled=" + (ground && ground.enabled) +
                "; realFloorContact=" + realFloorContact +
                "; groundBody=" + (groundBody ? groundBody.name : "null") +
                "; groundVelocity=" + groundVelocity +
                "; groundLinear=" + (groundBody
                    ? groundBody.linearVelocity : Vector3.zero) +
                "; groundAngular=" + (groundBody
                    ? groundBody.angularVelocity : Vector3.zero) +
                "; relativeVelocity=" + (velocity - groundVelocity) +
                "; groundFrozen=" + (groundBody &&
                    qaBaselineShips.ContainsKey(groundBody)) +
                "; frozenShips=" + qaBaselineShips.Count);
        }

        /// <summary>
        /// Takes the food snapshot once, and only for the verified local QA player; otherwise it
        /// records a failed check and stores nothing. Every reflected field and method is validated
        /// first and a MissingMemberException is thrown on any mismatch. It then stores the live
        /// list reference, the original food objects, a shallow clone of each, the two timers and
        /// the three maxima.
        /// </summary>
        private void CaptureQaFoodSnapshot()
        {
            // Idempotent: a later call keeps the first snapshot, which is the one restore must
            // return to.
            if (qaFoodSnapshot != null) return;
            string foodScope;
            if (!player || player != Player.m_localPlayer ||
                !LocalQaAutostart.RuntimeScopeValid(out foodScope))
            {
                Check(false,
                    "QA food snapshot refused outside the verified local QA player");
                return;
            }

            const BindingFlags flags = BindingFlags.Instance |
                                       BindingFlags.Public | BindingFlags.NonPublic;
            Type playerType = typeof(Player);
            FieldInfo foodsField = playerType.GetField("m_foods", flags);
            FieldInfo updateTimerField = playerType.GetField("m_foodUpdateTimer", flags);
            FieldInfo regenTimerField = playerType.GetField("m_foodRegenTimer", flags);
            Type foodType = playerType.GetNestedType("Food",
                BindingFlags.Public | BindingFlags.NonPublic);
            // Requires the list field to be exactly List<Player.Food> and both timers to be float,
            // so an API change fails here before any state is read.
            if (foodsField == null ||
                foodType == null ||
                foodsField.FieldType != typeof(List<>).MakeGenericType(foodType) ||
                updateTimerField == null ||
                updateTimerField.FieldType != typeof(float) ||
                regenTimerField == null ||
                regenTimerField.FieldType != typeof(float))
            {
                throw new MissingMemberException(
                    "Native QA food snapshot fields do not match the installed Player API");
            }

            // Index order matters: the log below reads indexes 0 and 2 to 5 as name, time, health,
            // stamina and eitr; m_item at index 1 is only restored and compared.
            string[] fieldNames = { "m_name", "m_item", "m_time", "m_health",
                "m_stamina", "m_eitr" };
            Type[] fieldTypes = { typeof(string), typeof(ItemDrop.ItemData),
                typeof(float), typeof(float), typeof(float), typeof(float) };
            FieldInfo[] fields = new FieldInfo[fieldNames.Length];
            for (int i = 0; i < fieldNames.Length; i++)
            {
                fields[i] = foodType.GetField(fieldNames[i], flags);
                if (fields[i] == null || fields[i].FieldType != fieldTypes[i])
                {
                    throw new MissingMemberException(
                        "Native Player.Food." + fieldNames[i] +
                        " has an unexpected type");
                }
            }

            // MemberwiseClone is protected on object, so NonPublic is needed to find it; the clone
            // is shallow, so m_item keeps referring to the same ItemData object.
            MethodInfo clone = typeof(object).GetMethod("MemberwiseClone", flags);
            // Foods holds the live native list itself, not a copy; restoration relies on it still
            // being the player's list.
            var snapshot = new QaFoodSnapshot
            {
                Owner = player,
                Foods = (IList)foodsField.GetValue(player),
                Fields = fields,
                MaxHealthSetter = RequireQaFoodMethod("SetMaxHealth",
                    typeof(float), typeof(bool)),
                MaxStaminaSetter = RequireQaFoodMethod("SetMaxStamina",
                    typeof(float), typeof(bool)),
                MaxEitrSetter = RequireQaFoodMethod("SetMaxEitr",
                    typeof(float), typeof(bool)),
                UpdateTimer = GameAccess.Read<float>(player, "m_foodUpdateTimer"),
                RegenTimer = GameAccess.Read<float>(player, "m_foodRegenTimer"),
                MaxHealth = player.GetMaxHealth(),
                MaxStamina = player.GetMaxStamina(),
                MaxEitr = player.GetMaxEitr()
            };
            snapshot.Members = new object[snapshot.Foods.Count];
            snapshot.Records = new object[snapshot.Foods.Count];
            var descriptions = new List<string>();
            for (int i = 0; i < snapshot.Foods.Count; i++)
            {
                object food = snapshot.Foods[i];
                // An exact type match rejects nulls and any other record type before they are
                // cloned.
                if (food == null || food.GetType() != foodType)
                    throw new InvalidOperationException("Unexpected native food record");
                snapshot.Members[i] = food;
                // The clone freezes this record's field values while the original object stays in
                // the list and may change during QA.
                snapshot.Records[i] = clone.Invoke(food, null);
                descriptions.Add((string)fields[0].GetValue(food) +
                    " time=" + QaFoodNumber((float)fields[2].GetValue(food)) +
                    " hp=" + QaFoodNumber((float)fields[3].GetValue(food)) +
                    " stamina=" + QaFoodNumber((float)fields[4].GetValue(food)) +
                    " eitr=" + QaFoodNumber((float)fields[5].GetValue(food)));
            }

            // Assigned only after all validation and cloning succeed, so a throw leaves
            // qaFoodSnapshot null and a later call can try again.
            qaFoodSnapshot = snapshot;
            Plugin.Log.LogInfo("LOCAL QA original food snapshot: maxHealth=" +
                QaFoodNumber(snapshot.MaxHealth) + ", maxStamina=" +
                QaFoodNumber(snapshot.MaxStamina) + ", maxEitr=" +
                QaFoodNumber(snapshot.MaxEitr) + ", updateTimer=" +
                QaFoodNumber(snapshot.UpdateTimer) + ", regenTimer=" +
                QaFoodNumber(snapshot.RegenTimer) + "; foods=[" +
                string.Join("; ", descriptions.ToArray()) + "]");
            // Compares the live list against the clones just taken, confirming that capturing
            // changed neither membership nor values.
            Check(QaFoodRecordsMatch(snapshot),
                "QA start captures original food membership, timers and buffs without modifying native consumables");
        }

        /// <summary>
        /// Looks up a Player instance method by its exact parameter types and insists on a void
        /// return, throwing MissingMethodException otherwise.
        /// </summary>
        private static MethodInfo RequireQaFoodMethod(
            string name, params Type[] signature)
        {
            MethodInfo method = typeof(Player).GetMethod(name,
                BindingFlags.Public | BindingFlags.NonPublic |
                BindingFlags.Instance, null, signature, null);
            if (method == null || method.ReturnType != typeof(void))
                throw new MissingMethodException(
                    "Native Player." + name + " signature differs from the validated QA API");
            return method;
        }

        /// <summary>
        /// Returns the original player to the captured food state. Without a snapshot it does
        /// nothing; if the owner was destroyed it only logs, and if the list object was replaced it
        /// throws, and in both cases the snapshot is kept. Records go back first, then timers, then
        /// maxima through the native setters, and the snapshot is cleared only after the checks
        /// run.
        /// </summary>
        private void RestoreQaFoodSnapshot()
        {
            QaFoodSnapshot snapshot = qaFoodSnapshot;
            if (snapshot == null) return;
            Player original = snapshot.Owner;
            if (!original)
            {
                Plugin.Log.LogError("LOCAL QA cannot restore food: original QA player was already destroyed");
                return;
            }

            // Refuses to touch a list that is not the same object captured earlier, since its
            // members would not match the stored records.
            object currentList = GameAccess.Read(original, "m_foods");
            if (!ReferenceEquals(currentList, snapshot.Foods))
                throw new InvalidOperationException(
                    "Original QA food list was replaced; refusing to modify another list");

            // The cloned records put the captured field values back onto the
            // original food objects in their original membership order.
            ApplyQaFoodRecords(snapshot);
            // Timers are written back as captured, so food keeps its remaining time instead of
            // restarting a cycle.
            GameAccess.Write(original, "m_foodUpdateTimer", snapshot.UpdateTimer);
            GameAccess.Write(original, "m_foodRegenTimer", snapshot.RegenTimer);
            // Each setter receives the captured maximum and false, matching the (float, bool)
            // signature validated at capture.
            snapshot.MaxHealthSetter.Invoke(original, new object[] { snapshot.MaxHealth, false });
            snapshot.MaxStaminaSetter.Invoke(original, new object[] { snapshot.MaxStamina, false });
            snapshot.MaxEitrSetter.Invoke(original, new object[] { snapshot.MaxEitr, false });
            // Do not force an immediate native food tick here: native spawn
            // caches can differ from the Food records, so the exact cached
            // maxima captured beside those records are restored instead.
            Check(QaFoodRecordsMatch(snapshot) &&
                GameAccess.Read<float>(original, "m_foodUpdateTimer") == snapshot.UpdateTimer &&
                GameAccess.Read<float>(original, "m_foodRegenTimer") == snapshot.RegenTimer,
                "QA cleanup restores exact original food membership, remaining timers and health/stamina/eitr buffs");
            // Exact float equality with no tolerance; the log text includes current and captured
            // maximum health for comparison when it fails.
            Check(original.GetMaxHealth() == snapshot.MaxHealth &&
                original.GetMaxStamina() == snapshot.MaxStamina &&
                original.GetMaxEitr() == snapshot.MaxEitr,
                "QA native setters restore exact original resource maxima before health restoration (health " +
                    QaFoodNumber(original.GetMaxHealth()) + " / " +
                    QaFoodNumber(snapshot.MaxHealth) + ")");
            Plugin.Log.LogInfo("LOCAL QA food restored: maxHealth=" +
                QaFoodNumber(original.GetMaxHealth()) + " / original=" +
                QaFoodNumber(snapshot.MaxHealth) + "; foods=" +
                snapshot.Members.Length + "; cached maxima restored without food tick because native spawn caches can differ from Food records; inventory untouched");
            // Cleared regardless of the two Check results, so a second restore call does nothing.
            qaFoodSnapshot = null;
        }

        /// <summary>
        /// Empties the live list and re-adds the original objects in captured order, so foods added
        /// after capture are dropped and removed ones come back. Every validated field of each
        /// object is overwritten from its clone.
        /// </summary>
        private static void ApplyQaFoodRecords(QaFoodSnapshot snapshot)
        {
            snapshot.Foods.Clear();
            for (int i = 0; i < snapshot.Members.Length; i++)
            {
                object food = snapshot.Members[i];
                object clonedRecord = snapshot.Records[i];
                foreach (FieldInfo field in snapshot.Fields)
                    field.SetValue(food, field.GetValue(clonedRecord));
                snapshot.Foods.Add(food);
            }
        }

        /// <summary>
        /// True only if the live list has the same count, the same object at each index and equal
        /// values in every validated field; two empty lists match. Values are compared boxed with
        /// object.Equals.
        /// </summary>
        private static bool QaFoodRecordsMatch(QaFoodSnapshot snapshot)
        {
            if (snapshot.Foods.Count != snapshot.Members.Length) return false;
            for (int i = 0; i < snapshot.Members.Length; i++)
            {
                if (!ReferenceEquals(snapshot.Foods[i], snapshot.Members[i])) return false;
                foreach (FieldInfo field in snapshot.Fields)
                {
                    if (!Equals(field.GetValue(snapshot.Foods[i]),
                        field.GetValue(snapshot.Records[i]))) return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Round-trip invariant formatting, so the logged value identifies the float exactly
        /// regardless of the machine's culture; 1.5f prints as 1.5.
        /// </summary>
        private static string QaFoodNumber(float value)
        {
            return value.ToString("R", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns false only when no recovery flag was given; once one was, every call returns
        /// true, including after completion or refusal. Each call advances one stage: wait for
        /// world systems, capture player and target, request a native teleport, wait for arrival
        /// and stable static ground, verify modes and inventory, then mark done and report
        /// completion. Any exception becomes a refusal through StopStartRecovery.
        /// </summary>
        private bool HandleStartRecovery()
        {
            // Command-line arguments are checked only on the first call; the outcome is kept in
            // recoveryRequested and recoveryStopped.
            if (!recoveryArgumentsChecked)
            {
                recoveryArgumentsChecked = true;
                string[] arguments = Environment.GetCommandLineArgs();
                int requests = RecoveryArgumentCount(arguments, RecoverStartFlag);
                recoveryRequested = requests != 0;
                // Example: the recovery flag given twice gives requests=2 and a refusal; it must
                // appear once, together with exactly one of each of the three other QA flags.
                if (recoveryRequested && (requests != 1 ||
                    RecoveryArgumentCount(arguments,
                        "-airships-smoke-test") != 1 ||
                    RecoveryArgumentCount(arguments,
                        "-airships-qa-autostart") != 1 ||
                    RecoveryArgumentCount(arguments,
                        "-airships-qa-backup-manifest") != 1))
                    StopStartRecovery(
                        "exactly one recovery flag and the backed-up local QA autostart are required");
            }
            if (!recoveryRequested) return false;
            // After completion or refusal the call does nothing, but returning true keeps recovery
            // in effect for the rest of the session.
            if (recoveryStopped) return true;

            try
            {
                string scopeReason;
                if (!LocalQaAutostart.RuntimeScopeValid(out scopeReason))
                    throw new InvalidOperationException("runtime scope changed: " + scopeReason);
                var autostart = GameAccess.Read<LocalQaAutostart>(typeof(LocalQaAutostart), "instance");
                if (!autostart || !GameAccess.Read<bool>(autostart, "loaded") ||
                    GameAccess.Read<bool>(autostart, "finishing"))
                    throw new InvalidOperationException("the verified QA autostart did not load this session");
                // World systems not ready yet; keep waiting without a time limit, since the
                // eight-second clock has not started.
                if (!ZoneSystem.instance || !ZNetScene.instance) return true;

                // Runs once per recovery to capture the player, the target and baseline state; a
                // teleporting or intro player defers capture to a later call.
                if (!recoveryPlayer)
                {
                    recoveryPlayer = Player.m_localPlayer;
                    if (!recoveryPlayer || recoveryPlayer.IsTeleporting() ||
                        recoveryPlayer.InIntro()) { recoveryPlayer = null; return true; }
                    if (recoveryPlayer.IsDead() || recoveryPlayer.InBed())
                        throw new InvalidOperationException("the local QA character must be alive and awake");
                    recoveryLocationName = Game.instance.m_StartLocation;
                    // Only the native StartTemple start location is accepted, and its icon
                    // position must be found by the zone system.
                    if (recoveryLocationName != "StartTemple" ||
                        !ZoneSystem.instance.GetLocationIcon(
                            recoveryLocationName, out recoveryIcon))
                        throw new InvalidOperationException(
                            "the world's native StartTemple location icon was not found");
                    // Rejects non-finite icons and icons 9000 m or more from the origin
                    // horizontally; an icon at (8000, y, 5000) is about 9434 m away and is
                    // refused.
                    if (!RecoveryFinite(recoveryIcon) ||
                        new Vector2(recoveryIcon.x, recoveryIcon.z).magnitude >= 9000f)
                        throw new InvalidOperationException(
                            "the native first-spawn location is not safely inside the map");
                    // Target two metres above the native StartTemple location icon.
                    recoveryTarget = recoveryIcon + Vector3.up * 2f;
                    // The original position is kept only for the log; recovery never moves the
                    // player back.
                    recoveryOriginal = recoveryPlayer.transform.position;
                    recoveryRotation = Quaternion.Euler(0f, recoveryPlayer.transform.eulerAngles.y, 0f);
                    recoveryGod = recoveryPlayer.InGodMode();
                    recoveryGhost = recoveryPlayer.InGhostMode();
                    recoveryInventory = recoveryPlayer.GetInventory();
                    // Copies the item references, with stack counts stored separately, because the
                    // same item objects could change their m_stack later.
                    recoveryItems = recoveryInventory.GetAllItems().ToArray();
                    recoveryStacks = new int[recoveryItems.Length];
                    for (int i = 0; i < recoveryItems.Length; i++)
                        recoveryStacks[i] = recoveryItems[i].m_stack;
                    // Starts the eight-second limit for the teleport to be accepted.
                    recoveryBegan = Time.realtimeSinceStartup;
                    // Settle the preserved input state before native spawn logic.
                    recoveryPlayer.StopDoodadControl();
                    recoveryPlayer.AttachStop();
                    recoveryPlayer.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
                    Plugin.Log.LogInfo("LOCAL QA START RECOVERY BEGIN: world=Тест систем — Airships QA; character=airships-qa-pilot; original=" +
                        RecoveryVector(recoveryOriginal) +
                        "; nativeLocation=" + recoveryLocationName + "; nativeIcon=" +
                        RecoveryVector(recoveryIcon) + "; nativeFirstSpawn=" + RecoveryVector(recoveryTarget) +
                        "; source=ZoneSystem.GetLocationIcon(Game.m_StartLocation)+up*2" +
                        "; god=" + recoveryGod + "; ghost=" + recoveryGhost + "; inventoryStacks=" + recoveryItems.Length);
                }

                // Checked on every later call so recovery never continues on a different or dead
                // character.
                if (recoveryPlayer != Player.m_localPlayer || recoveryPlayer.IsDead())
                    throw new InvalidOperationException(
                        "the original local QA character changed or died during recovery");
                float elapsed = Time.realtimeSinceStartup - recoveryBegan;
                // The teleport is requested on each call until the native call accepts it, giving
                // up eight seconds after capture.
                if (!recoveryTeleportAccepted)
                {
                    // Use native TeleportTo with a distant teleport rather
                    // than writing transform.position directly.
                    if (elapsed > 8f)
                        throw new InvalidOperationException(
                            "native distant teleport was not accepted within eight seconds");
                    recoveryTeleportAccepted = recoveryPlayer.TeleportTo(
                        recoveryTarget, recoveryRotation, true);
                    if (recoveryTeleportAccepted)
                    {
                        recoveryTeleportAt = Time.realtimeSinceStartup;
                        Plugin.Log.LogInfo("LOCAL QA START RECOVERY TELEPORT: native distantTeleport=true accepted");
                    }
                    return true;
                }
                // Ninety seconds from acceptance covers both the teleport itself and settling onto
                // the ground.
                if (Time.realtimeSinceStartup - recoveryTeleportAt > 90f)
                    throw new InvalidOperationException(
                        "native teleport/real ground contact did not finish within ninety seconds");
                // Any unfinished teleport or unloaded area resets the stability timer, so the
                // one-second window must follow full arrival.
                if (recoveryPlayer.IsTeleporting() || !ZNetScene.instance.IsAreaReady(recoveryTarget))
                {
                    recoveryStableSince = -1f;
                    return true;
                }
                Vector3 settled = recoveryPlayer.transform.position;
                // Only horizontal distance is checked: settled (103, 40, 200) against icon (100,
                // 30, 200) is 3 m and passes, whatever the height difference.
                if (!RecoveryFinite(settled) ||
                    new Vector2(settled.x - recoveryIcon.x, settled.z - recoveryIcon.z).magnitude > 4f)
                    throw new InvalidOperationException(
                        "native teleport ended away from the original-spawn temple");
                Rigidbody body = recoveryPlayer.GetComponent<Rigidbody>();
                Collider ground = GameAccess.Read<Collider>(
                    recoveryPlayer, "m_lastGroundCollider");
                RaycastHit floor;
                // Stable ground means on ground, speed at most 0.15 m/s, an enabled collider with
                // no rigidbody and no Ship parent, and a real floor hit by the same 0.35 m ray
                // used in the wait log.
                if (!body || !recoveryPlayer.IsOnGround() ||
                    body.linearVelocity.magnitude > .15f ||
                    !ground || !ground.enabled || ground.attachedRigidbody ||
                    ground.GetComponentInParent<Ship>() ||
                    !ground.Raycast(new Ray(settled + Vector3.up * .12f, Vector3.down),
                        out floor, .35f))
                {
                    recoveryStableSince = -1f;
                    return true;
                }
                // Require one continuous second of stable ground contact
                // before the ordinary native save flow.
                if (recoveryStableSince < 0f)
                {
                    recoveryStableSince = Time.realtimeSinceStartup;
                    return true;
                }
                // Example: stable since 50.0 s, a call at 50.6 s keeps waiting and one at 51.0 s
                // proceeds; any failed condition in between resets the timer.
                if (Time.realtimeSinceStartup - recoveryStableSince < 1f)
                    return true;
                // God and ghost modes must still equal the values captured before the teleport.
                if (recoveryPlayer.InGodMode() != recoveryGod ||
                    recoveryPlayer.InGhostMode() != recoveryGhost)
                    throw new InvalidOperationException(
                        "the original player modes changed while waiting for the native teleport");
                // The inventory must be the same object with the same item count, then each item
                // must be the same object at the same index with the same stack count.
                if (!ReferenceEquals(recoveryInventory,
                        recoveryPlayer.GetInventory()) ||
                    recoveryInventory.GetAllItems().Count != recoveryItems.Length)
                    throw new InvalidOperationException(
                        "the original player inventory membership changed during recovery");
                for (int i = 0; i < recoveryItems.Length; i++)
                {
                    if (!ReferenceEquals(
                            recoveryInventory.GetAllItems()[i], recoveryItems[i]) ||
                        recoveryItems[i].m_stack != recoveryStacks[i])
                        throw new InvalidOperationException(
                            "the original inventory items or stack quantities changed during recovery");
                }
                Plugin.Log.LogInfo("LOCAL QA START RECOVERY COMPLETE: nativeLocation=" +
                    recoveryLocationName + "; nativeIcon=" + RecoveryVector(recoveryIcon) + "; nativeFirstSpawn=" +
                    RecoveryVector(recoveryTarget) + "; settled=" + RecoveryVector(settled) +
                    "; original=" + RecoveryVector(recoveryOriginal) + "; ground=" +
                    ground.name + "; groundPoint=" + RecoveryVector(floor.point) + "; velocity=" +
                    RecoveryVector(body.linearVelocity) + "; areaReady=true; staticGround=true; stableSeconds=1; distantTeleport=true; god=" + recoveryGod +
                    "; ghost=" + recoveryGhost + "; inventoryItemsAndQuantitiesUnchanged=true; inventoryStacks=" + recoveryItems.Length +
                    "; requesting native world+character save; new position is the intentional baseline");
                // Set before ChecksComplete, so later calls return early; if ChecksComplete
                // throws, the catch still logs a refusal.
                recoveryStopped = true;
                LocalQaAutostart.ChecksComplete();
                return true;
            }
            catch (Exception e) { StopStartRecovery(e.Message); }
            return true;
        }

        /// <summary>
        /// Marks recovery as finished so later calls return at the early exit, and logs the reason;
        /// no further recovery stage runs.
        /// </summary>
        private void StopStartRecovery(string reason)
        {
            recoveryStopped = true;
            Plugin.Log.LogError("LOCAL QA START RECOVERY REFUSED: " + reason +
                "; full smoke checks and automatic logout were not started; game kept open for inspection");
        }

        /// <summary>
        /// Counts exact, case-sensitive matches, so repeated or differently cased flags are told
        /// apart.
        /// </summary>
        private static int RecoveryArgumentCount(string[] arguments, string flag)
        {
            int count = 0;
            foreach (string argument in arguments)
                if (argument == flag) count++;
            return count;
        }

        /// <summary>
        /// True only when every component is neither NaN nor infinite.
        /// </summary>
        private static bool RecoveryFinite(Vector3 value)
        {
            return !float.IsNaN(value.x) && !float.IsInfinity(value.x) &&
                   !float.IsNaN(value.y) && !float.IsInfinity(value.y) &&
                   !float.IsNaN(value.z) && !float.IsInfinity(value.z);
        }

        /// <summary>
        /// Formats each component with round-trip invariant text, so logged positions can be
        /// compared exactly across runs.
        /// </summary>
        private static string RecoveryVector(Vector3 value)
        {
            return "(" + value.x.ToString("R", CultureInfo.InvariantCulture) + "," +
                   value.y.ToString("R", CultureInfo.InvariantCulture) + "," +
                   value.z.ToString("R", CultureInfo.InvariantCulture) + ")";
        }
    }
}
