/*
 * Keeps a per-slot record in the ship's ZDO of which tamed animal occupies each cage slot, and
 * runs loading and release through RPCs between the local player, the ship owner and the animal's
 * owner. Request sends a slot request to the ship view. On the owner, OnRequest checks proximity,
 * stillness and fit, then writes occupant, mass, a pending action (1 load, 2 release), a fresh
 * nonce and the operator's IDs before SendPassengerRequest invokes an RPC on the animal's view.
 * AuthorizePassenger and MatchingReservation let the receiving side check that nonce, and
 * Acknowledge reports failures back. Update on the owner polls every 0.25 s, completing a slot
 * once the animal's ZDO shows it mounted or gone, resending every 2 s and clearing dead or
 * vanished occupants. Geometry helpers measure an animal in its own scaled local frame to test
 * cage fit and to find free ground for release, and AdditionalPayload sums occupant masses.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimAirships
{
    /// <summary>
    /// Attached to the cage model, while the network view and rigidbody come from the ship root.
    /// Slot state lives in the ship's ZDO, so every peer reads the same occupancy, but only the
    /// ship owner writes it.
    /// </summary>
    internal sealed class AirshipAnimalTransport : MonoBehaviour
    {
        /// <summary>
        /// Read from the animal's ZDO, not the ship's. Update and AdditionalPayload treat an animal
        /// as mounted only when this key equals this ship's ZDO uid and the slot key equals the
        /// slot being checked. Eligible rejects any animal whose value here is not None.
        /// </summary>
        internal const string AnimalShipKey = "ma_animal_ship";
        internal const string AnimalSlotKey = "ma_animal_slot";
        internal const string AnimalPositionKey = "ma_animal_local_position";
        internal const string AnimalRotationKey = "ma_animal_local_rotation";
        internal const string AnimalOperationKey = "ma_animal_operation";
        /// <summary>
        /// Invoked on the animal's own ZNetView with the ship uid, the slot and the slot's current
        /// nonce.
        /// </summary>
        internal const string AnimalRpc = "MA_AnimalCagePassenger";
        private const string RequestRpc = "MA_AnimalCageRequest";
        private const string NoticeRpc = "MA_AnimalCageNotice";
        private const string AckRpc = "MA_AnimalCageAck";
        /// <summary>
        /// Per-slot key strings are built once for slots 0..Count-1, so the 0.25 s reconcile loop
        /// reuses cached strings instead of concatenating.
        /// </summary>
        private static readonly string[] OccupantKeys = Keys("ma_animal_occupant_");
        private static readonly string[] PendingKeys = Keys("ma_animal_pending_");
        private static readonly string[] OperationKeys = Keys("ma_animal_request_");
        private static readonly string[] MassKeys = Keys("ma_animal_mass_");
        private static readonly string[] OperatorKeys = Keys("ma_animal_operator_");
        private static readonly string[] PlayerKeys = Keys("ma_animal_player_");
        private static string[] Keys(string prefix)
        {
            string[] result = new string[AirshipAnimalCageLayout.Count];
            for (int slot = 0; slot < result.Length; slot++) result[slot] = prefix + slot;
            return result;
        }
        /// <summary>
        /// For an in-range slot, returns the cached key. Otherwise it builds the same string on the
        /// fly, e.g. slot -1 gives prefix + "-1". Because of this, out-of-range indices never throw
        /// here.
        /// </summary>
        private static string Key(string[] keys, string prefix, int slot)
        {
            return slot >= 0 && slot < keys.Length ? keys[slot] : prefix + slot;
        }
        internal static string OccupantKey(int slot) { return Key(OccupantKeys, "ma_animal_occupant_", slot); }
        internal static string PendingKey(int slot) { return Key(PendingKeys, "ma_animal_pending_", slot); }
        internal static string OperationKey(int slot) { return Key(OperationKeys, "ma_animal_request_", slot); }
        internal static string MassKey(int slot) { return Key(MassKeys, "ma_animal_mass_", slot); }
        private static string OperatorKey(int slot) { return Key(OperatorKeys, "ma_animal_operator_", slot); }
        private static string PlayerKey(int slot) { return Key(PlayerKeys, "ma_animal_player_", slot); }

        /// <summary>
        /// Cage geometry (handles, interior bounds, fitted positions) is expressed in model's local
        /// space. Networking and motion are taken from shipRoot.
        /// </summary>
        private Transform model, shipRoot;
        private ZNetView view;
        private Rigidbody body;
        private bool registered;
        /// <summary>
        /// Next Time.time at which the owner may run the slot reconcile loop.
        /// </summary>
        private float reconcileAt;
        /// <summary>
        /// Time of the last accepted request. One value is shared by every slot and sender.
        /// </summary>
        private float lastRequestAt;
        /// <summary>
        /// Per slot, the earliest time Update may resend the passenger RPC. It starts at 0.
        /// </summary>
        private readonly float[] retryAt = new float[AirshipAnimalCageLayout.Count];
        /// <summary>
        /// Scratch set reused by AdditionalPayload so the same occupant ID listed in two slots is
        /// counted once.
        /// </summary>
        private readonly HashSet<ZDOID> countedPayloadIds = new HashSet<ZDOID>();
        /// <summary>
        /// The ZDOMan whose destroyed event is hooked. Comparing it with ZDOMan.instance lets
        /// Initialize move the hook when the manager instance changes.
        /// </summary>
        private ZDOMan subscribed;
        private ZDO Data { get { return view.GetZDO(); } }
        internal Transform Model { get { return model; } }
        internal Transform ShipRoot { get { return shipRoot; } }
        internal ZNetView View { get { return view; } }
        internal bool Live { get { return view && view.IsValid(); } }
        /// <summary>
        /// Counts a slot as occupied as soon as an occupant ID is written, including a load that is
        /// still pending.
        /// </summary>
        internal bool HasAnimals
        {
            get
            {
                for (int slot = 0; slot < AirshipAnimalCageLayout.Count; slot++)
                    if (!Occupant(slot).IsNone()) return true;
                return false;
            }
        }

        /// <summary>
        /// Reuses an existing component on the model, so repeated calls never stack a second one.
        /// The cached references are refreshed on each call. If the ship view isn't valid yet,
        /// Initialize returns false and later calls to it retry.
        /// </summary>
        internal static AirshipAnimalTransport Create(Transform model, Transform shipRoot)
        {
            AirshipAnimalTransport transport = model.GetComponent<AirshipAnimalTransport>();
            if (!transport) transport = model.gameObject.AddComponent<AirshipAnimalTransport>();
            transport.model = model;
            transport.shipRoot = shipRoot;
            transport.view = shipRoot.GetComponent<ZNetView>();
            transport.body = shipRoot.GetComponent<Rigidbody>();
            transport.Initialize();
            return transport;
        }
        /// <summary>
        /// Looks the ship up by its ZDOID in the local scene and searches its children, inactive
        /// ones included. Returns null when no scene exists or the ship isn't instantiated here.
        /// </summary>
        internal static AirshipAnimalTransport Find(ZDOID id)
        {
            GameObject go = ZNetScene.instance ? ZNetScene.instance.FindInstance(id) : null;
            return go ? go.GetComponentInChildren<AirshipAnimalTransport>(true) : null;
        }
        /// <summary>
        /// Idempotent setup that every entry point calls first. RPC handlers are registered once
        /// per component. The destroyed-ZDO hook is removed from an old manager before being added
        /// to the new one, so the handler never fires twice. It returns false while the ship view
        /// is invalid, and callers then do nothing.
        /// </summary>
        private bool Initialize()
        {
            if (!Live) return false;
            if (!registered)
            {
                view.Register<int, long>(RequestRpc, OnRequest);
                view.Register<int, int, ZDOID, bool, string>(AckRpc, OnAck);
                view.Register<string>(NoticeRpc, OnNotice);
                registered = true;
            }
            if (subscribed != ZDOMan.instance)
            {
                if (subscribed != null) subscribed.m_onZDODestroyed -= OnZdoDestroyed;
                subscribed = ZDOMan.instance;
                if (subscribed != null) subscribed.m_onZDODestroyed += OnZdoDestroyed;
            }
            return true;
        }
        /// <summary>
        /// Runs only on the ship owner, at most every 0.25 s, and advances each occupied slot's
        /// pending state from what the animal's ZDO reports.
        /// </summary>
        private void Update()
        {
            if (!Initialize() || !view.IsOwner() || Time.time < reconcileAt) return;
            reconcileAt = Time.time + 0.25f;
            for (int slot = 0; slot < AirshipAnimalCageLayout.Count; slot++)
            {
                ZDOID animal = Occupant(slot);
                if (animal.IsNone()) continue;
                Character loaded = LoadedAnimal(slot);
                ZDO zdo = ZDOMan.instance.GetZDO(animal);
                // A dead animal that is loaded locally frees its slot at once, whatever action is
                // pending.
                if (loaded && loaded.IsDead()) { ClearSlot(slot); continue; }
                if (zdo == null)
                {
                    // A missing animal ZDO is cleared only by the server, and only after 15 s
                    // since level load. Until then the slot is left alone, so a ZDO that hasn't
                    // arrived yet doesn't empty the cage.
                    if (ZNet.instance && ZNet.instance.IsServer() && Time.timeSinceLevelLoad > 15f) ClearSlot(slot);
                    continue;
                }
                // Mounted means the animal's own ZDO points back to this ship and to this exact
                // slot. A stale pointer to a different slot counts as not mounted.
                bool mounted = zdo.GetZDOID(AnimalShipKey) == Data.m_uid && zdo.GetInt(AnimalSlotKey, -1) == slot;
                // Refreshes the stored mass while the animal is present, so AdditionalPayload has
                // a current fallback once the animal leaves this client's scene.
                if (mounted && loaded) Data.Set(MassKey(slot), (float)MassOf(loaded));
                int pending = Data.GetInt(PendingKey(slot), 0);
                // The order of tests is significant. Load pending plus mounted completes the load,
                // and release pending plus not mounted completes the release (Complete then clears
                // the slot). Idle plus not mounted drops a stale occupant. Any other pending case
                // resends once retryAt passes. Idle plus mounted is the steady loaded state and
                // does nothing.
                if (pending == 1 && mounted) Complete(slot, true, "Животное размещено в клетке");
                else if (pending == 2 && !mounted) Complete(slot, true, "Животное выпущено на землю");
                else if (pending == 0 && !mounted) ClearSlot(slot);
                else if (pending != 0 && Time.time >= retryAt[slot]) SendPassengerRequest(slot);
            }
        }
        /// <summary>
        /// Returns ZDOID.None for an invalid slot or a dead view, so callers can use IsNone as the
        /// "empty" test.
        /// </summary>
        internal ZDOID Occupant(int slot)
        {
            return Live && ValidSlot(slot) ? Data.GetZDOID(OccupantKey(slot)) : ZDOID.None;
        }
        /// <summary>
        /// Null when the slot is empty or the occupant isn't instantiated in this client's scene,
        /// even if the slot is occupied.
        /// </summary>
        internal Character LoadedAnimal(int slot)
        {
            ZDOID id = Occupant(slot);
            GameObject go = !id.IsNone() && ZNetScene.instance ? ZNetScene.instance.FindInstance(id) : null;
            return go ? go.GetComponent<Character>() : null;
        }
        /// <summary>
        /// True whenever the pending action is non-zero, i.e. a load or release is in progress.
        /// </summary>
        internal bool Busy(int slot) { return Live && ValidSlot(slot) && Data.GetInt(PendingKey(slot), 0) != 0; }
        /// <summary>
        /// Builds the hover text. Slot 0 gets its own title, and other slots are numbered from one,
        /// e.g. slot 2 shows 3. A busy slot shows only a waiting line. Otherwise the text shows the
        /// animal's name, an "occupied" tag when the occupant isn't loaded, or "free". The action
        /// hint depends only on whether an occupant ID exists. Localize resolves the $KEY_Use
        /// token.
        /// </summary>
        internal string Hover(int slot)
        {
            if (!ValidSlot(slot)) return "Клетка";
            string title = (slot == 0 ? "Большая клетка" : "Клетка " + (slot + 1));
            if (Busy(slot)) return title + "\nОжидание владельца животного";
            Character animal = LoadedAnimal(slot);
            return Localization.instance.Localize(title + (animal ? " · " + animal.GetHoverName() : !Occupant(slot).IsNone() ? " · занята" : " · свободна") +
                "\n[<color=yellow><b>$KEY_Use</b></color>] " + (Occupant(slot).IsNone() ? "Поместить животное" : "Выпустить на землю"));
        }
        /// <summary>
        /// Only the local, live player standing near the cage's controls can send. A true result
        /// means the RPC was sent, not that it was accepted. OnRequest ignores it on any peer that
        /// isn't the ship owner.
        /// </summary>
        internal bool Request(Player player, int slot)
        {
            if (!player || player != Player.m_localPlayer || !Initialize() || !ValidSlot(slot) || !NearControl(player, slot)) return false;
            view.InvokeRPC(RequestRpc, slot, player.GetPlayerID());
            return true;
        }
        private static bool ValidSlot(int slot) { return slot >= 0 && slot < AirshipAnimalCageLayout.Count; }
        /// <summary>
        /// Accepts a player within 4 m of the slot's handle. Otherwise it accepts one within 2.5 m
        /// of the helm standing point when the ship has a Ship component and
        /// AirshipHelmArea.OnPhysicalDeck agrees. Both points are converted from model space to
        /// world space.
        /// </summary>
        private bool NearControl(Player player, int slot)
        {
            if (!player || player.IsDead() || player.IsTeleporting()) return false;
            if (Vector3.Distance(player.transform.position, model.TransformPoint(AirshipAnimalCageLayout.Handle(slot))) < 4f) return true;
            Ship ship = shipRoot.GetComponent<Ship>();
            return ship && Vector3.Distance(player.transform.position, model.TransformPoint(CaravanLayout.HelmStanding)) < 2.5f &&
                AirshipHelmArea.OnPhysicalDeck(ship, player);
        }
        /// <summary>
        /// Linear speed under 0.5 and angular speed under 0.12. With no rigidbody the ship always
        /// counts as stopped.
        /// </summary>
        internal bool Stopped
        {
            get
            {
                return body ? body.linearVelocity.magnitude < 0.5f && body.angularVelocity.magnitude < 0.12f : true;
            }
        }

        /// <summary>
        /// Owner-side handler. The player is resolved from the sender and the claimed player ID,
        /// then rechecked for proximity. Requests within 0.2 s of the last accepted one are dropped
        /// silently. Failures are reported back to the sender with a notice, and a successful check
        /// ends with a new nonce and the first passenger RPC.
        /// </summary>
        private void OnRequest(long sender, int slot, long playerId)
        {
            if (!Initialize() || !view.IsOwner() || !ValidSlot(slot)) return;
            Player player = GameAccess.PlayerForSender(sender, playerId);
            if (!NearControl(player, slot) || Time.time - lastRequestAt < 0.2f) return;
            lastRequestAt = Time.time;
            if (Busy(slot)) { Notice(sender, "Дождитесь завершения работы клетки"); return; }
            if (!Stopped) { Notice(sender, "Для работы с клеткой остановите корабль"); return; }
            // An empty slot means load: pick an animal, then reserve the slot by writing mass,
            // occupant and pending = 1 before anything moves.
            if (Occupant(slot).IsNone())
            {
                if (PlayerInside(slot)) { Notice(sender, "Освободите клетку перед посадкой животного"); return; }
                string failReason;
                Character chosen = ChooseAnimal(player, slot, out failReason);
                if (!chosen) { Notice(sender, failReason); return; }
                if (OtherAnimalInside(slot, chosen)) { Notice(sender, "Уберите другое животное из клетки"); return; }
                Data.Set(MassKey(slot), (float)MassOf(chosen));
                Data.Set(OccupantKey(slot), chosen.GetZDOID());
                Data.Set(PendingKey(slot), 1);
            }
            else
            {
                // An occupied slot means release. It needs the animal instantiated locally and a
                // free landing spot. The computed spot is only tested here and is not stored.
                Character animal = LoadedAnimal(slot);
                if (!animal) { Notice(sender, "Дождитесь загрузки животного"); return; }
                Vector3 releaseLocal; Quaternion releaseRotation; string reason;
                if (!TryReleasePoint(animal, slot, out releaseLocal, out releaseRotation, out reason))
                { Notice(sender, reason); return; }
                Data.Set(PendingKey(slot), 2);
            }
            // Each operation gets the next nonce, so replies carrying an older nonce no longer
            // match. If the increment wraps past int.MaxValue to a negative value, the counter
            // restarts at 1, so 0 (the missing-key default) is never issued.
            int nonce = Data.GetInt(OperationKey(slot), 0) + 1;
            if (nonce <= 0) nonce = 1;
            Data.Set(OperationKey(slot), nonce);
            // The operator's peer and player ID are stored so Complete can notify them and
            // AuthorizePassenger can recheck their proximity later.
            Data.Set(OperatorKey(slot), sender);
            Data.Set(PlayerKey(slot), playerId);
            SendPassengerRequest(slot);
        }
        /// <summary>
        /// Picks among non-player characters within 12 m of the player that pass Eligible and
        /// TryFit. The lowest squared distance wins, minus 1000 for an animal following this
        /// player. Since candidates are at most 12 m away (144 squared), any follower beats any
        /// non-follower: a follower at 10 m scores -900 and a stranger at 1 m scores 1. If eligible
        /// animals were seen but none fit, the last fit failure becomes the reason.
        /// </summary>
        private Character ChooseAnimal(Player player, int slot, out string reason)
        {
            Character best = null; float bestDistance = float.MaxValue; string lastFit = null;
            bool sawAnimal = false;
            foreach (Character animal in Character.GetAllCharacters())
            {
                string animalReason;
                if (!animal || animal.IsPlayer() || Vector3.Distance(animal.transform.position, player.transform.position) > 12f ||
                    !Eligible(animal, out animalReason)) continue;
                sawAnimal = true;
                Vector3 fit;
                string fitReason;
                if (!TryFit(animal, slot, out fit, out fitReason)) { lastFit = fitReason; continue; }
                MonsterAI ai = animal.GetComponent<MonsterAI>();
                float distance = Vector3.SqrMagnitude(animal.transform.position - player.transform.position) -
                    (ai && ai.GetFollowTarget() == player.gameObject ? 1000 : 0);
                if (distance < bestDistance) { bestDistance = distance; best = animal; }
            }
            reason = best ? null : sawAnimal && lastFit != null ? lastFit : "Подведите приручённое животное ближе (до 12 м)";
            return best;
        }
        /// <summary>
        /// The generic reason stays unless a later, more specific check fails. The ZDO must be
        /// persistent, the animal must be free of riders, attachments and any parent transform, and
        /// it must not already point to a ship.
        /// </summary>
        internal static bool Eligible(Character animal, out string reason)
        {
            reason = "Нужно живое приручённое животное";
            if (!animal || animal.IsPlayer() || animal.IsBoss() || animal.IsDead() || animal.GetHealth() <= 0) return false;
            Tameable tame = animal.GetComponent<Tameable>();
            ZNetView view = animal.GetComponent<ZNetView>();
            if (!tame || !tame.IsTamed() || !view || !view.IsValid()) return false;
            if (!view.GetZDO().Persistent)
            {
                reason = "Это животное не сохраняется в мире; перевозка недоступна";
                return false;
            }
            if (animal.HaveRider() || animal.IsRiding() || animal.IsAttached() || animal.transform.parent)
            {
                reason = "Сначала освободите животное от всадника или крепления";
                return false;
            }
            if (!view.GetZDO().GetZDOID(AnimalShipKey).IsNone())
            {
                reason = "Это животное уже находится в клетке";
                return false;
            }
            reason = null; return true;
        }
        /// <summary>
        /// The slot interior's size is grown by 0.4 before testing, so players standing just
        /// outside the bars also count. Each live player's capsule, or a 1×1.8×1 box centred 0.9 m
        /// above the feet, is converted into model space and tested axis-aligned.
        /// </summary>
        internal bool PlayerInside(int slot)
        {
            Bounds interior = AirshipAnimalCageLayout.Interior(slot);
            interior.Expand(0.4f);
            foreach (Player player in Player.GetAllPlayers())
            {
                if (!player || player.IsDead()) continue;
                CapsuleCollider capsuleCollider = player.GetComponent<CapsuleCollider>();
                Bounds playerBounds = capsuleCollider ? CaravanMovingParts.CapsuleBounds(capsuleCollider) :
                    new Bounds(player.transform.position + Vector3.up * 0.9f, new Vector3(1f, 1.8f, 1f));
                if (interior.Intersects(TransformBounds(model.worldToLocalMatrix, playerBounds))) return true;
            }
            return false;
        }
        /// <summary>
        /// Uses the unexpanded interior. Characters without a CapsuleCollider, the animal being
        /// loaded, players and dead characters are ignored.
        /// </summary>
        private bool OtherAnimalInside(int slot, Character loading)
        {
            Bounds interior = AirshipAnimalCageLayout.Interior(slot);
            foreach (Character animal in Character.GetAllCharacters())
            {
                CapsuleCollider c;
                if (animal && animal != loading && !animal.IsPlayer() && !animal.IsDead() &&
                    (c = animal.GetComponent<CapsuleCollider>()) && interior.Intersects(TransformBounds(
                    model.worldToLocalMatrix, CaravanMovingParts.CapsuleBounds(c)))) return true;
            }
            return false;
        }

        /// <summary>
        /// Fits using the union of capsule and renderer bounds, measured in the animal's scaled
        /// local frame. Each axis of that union must be at least 0.05 smaller than the pen. The
        /// output is the root offset that puts the union's horizontal centre over the pen centre
        /// and the lowest foot point on the floor. For example, pen centre x 0, union centre x 0.2,
        /// floor 1.065 and foot -0.1 give x -0.2 and y 1.165.
        /// </summary>
        internal bool TryFit(Character animal, int slot, out Vector3 localPosition, out string reason)
        {
            localPosition = Vector3.zero;
            reason = "Животное не помещается в эту клетку";
            Bounds physical, visible;
            if (!ValidSlot(slot) || !AnimalBounds(animal, out physical, out visible)) { reason = "Не удалось проверить размеры животного"; return false; }
            const float margin = 0.05f;
            Bounds pen = AirshipAnimalCageLayout.Interior(slot);
            Bounds all = physical; all.Encapsulate(visible);
            if (all.size.x > pen.size.x - margin || all.size.y > pen.size.y - margin || all.size.z > pen.size.z - margin) return false;
            float foot; int footVertices;
            // Prefers the lowest baked skin vertex as the foot. When baking fails, it falls back
            // to the bottom of the capsule bounds and logs a warning.
            if (!BakedFoot(animal, out foot, out footVertices))
            {
                foot = physical.min.y;
                Plugin.Log.LogWarning("Animal cage foot probe unavailable for " + animal.name + "; using the native capsule foot.");
            }
            // The floor is the slot centre's height plus 0.015 for slot 0 and 0.065 for the
            // others.
            float floor = AirshipAnimalCageLayout.Centers[slot].y + (slot == 0 ? 0.015f : 0.065f);
            localPosition = new Vector3(pen.center.x - all.center.x, floor - foot, pen.center.z - all.center.z);
            if (!Finite(localPosition)) return false;
            const float roofClearance = 0.025f;
            // After placement, the top of the union must stay at least 0.025 below the pen's roof.
            // Failing this returns the generic "doesn't fit" reason after logging diagnostics.
            if (all.max.y + localPosition.y > pen.max.y - roofClearance)
            {
                LogRoofFitFailure(animal, slot, physical, visible, pen, all, foot, footVertices, localPosition);
                return false;
            }
            reason = null;
            return true;
        }
        /// <summary>
        /// Diagnostic only. It returns immediately unless the process was started with the
        /// smoke-test argument. It logs the fit inputs, each animator's state and, for every
        /// skinned renderer, both raw and animal-frame baked vertex ranges. Exceptions become a
        /// warning, and the temporary mesh is always destroyed.
        /// </summary>
        private static void LogRoofFitFailure(Character animal, int slot, Bounds physical, Bounds visible,
            Bounds pen, Bounds all, float foot, int footVertices, Vector3 position)
        {
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-airships-smoke-test") < 0) return;
            Plugin.Log.LogInfo("LOCAL QA ANIMAL FIT ROOF slot=" + slot + "; animal=" + animal.name +
                "; frame=" + Time.frameCount + "; rootScale=" + FitVector(animal.transform.localScale) +
                "; lossyScale=" + FitVector(animal.transform.lossyScale) +
                "; physicalMin=" + FitVector(physical.min) + "; physicalMax=" + FitVector(physical.max) +
                "; visibleMin=" + FitVector(visible.min) + "; visibleMax=" + FitVector(visible.max) +
                "; allMin=" + FitVector(all.min) + "; allMax=" + FitVector(all.max) +
                "; penMin=" + FitVector(pen.min) + "; penMax=" + FitVector(pen.max) +
                "; bakedFoot=" + FitNumber(foot) + "; bakedFootVertices=" + footVertices +
                "; localPosition=" + FitVector(position) +
                "; finalTop=" + FitNumber(all.max.y + position.y) + "; roofLimit=" + FitNumber(pen.max.y - 0.025f));

            Animator[] animators = animal.GetComponentsInChildren<Animator>(true);
            foreach (Animator animator in animators)
            {
                string stateSummary = "uninitialized";
                if (animator.isInitialized && animator.layerCount > 0)
                {
                    AnimatorStateInfo state = animator.GetCurrentAnimatorStateInfo(0);
                    stateSummary = "hash:" + state.fullPathHash +
                        ",time:" + FitNumber(state.normalizedTime) +
                        ",transition:" + animator.IsInTransition(0);
                }
                Plugin.Log.LogInfo("LOCAL QA ANIMAL FIT ANIMATOR path=" + FitPath(animator.transform, animal.transform) +
                    "; enabled=" + animator.enabled + "; active=" + animator.gameObject.activeInHierarchy +
                    "; initialized=" + animator.isInitialized +
                    "; culling=" + animator.cullingMode + "; updateMode=" + animator.updateMode +
                    "; speed=" + FitNumber(animator.speed) +
                    "; controller=" + (animator.runtimeAnimatorController ? animator.runtimeAnimatorController.name : "none") +
                    "; state=" + stateSummary);
            }

            Mesh mesh = null;
            try
            {
                mesh = new Mesh();
                mesh.name = "MA_AnimalFitRoofDiagnostic";
                mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                // World-to-animal-local removes the animal's scale, and multiplying by the
                // absolute lossy scale puts it back. The result is metres in the animal's rotated
                // frame. For example, with lossyScale 2 a vertex 1 m above the root becomes 0.5 in
                // local space and 1.0 after rescaling.
                Matrix4x4 toAnimalLocal = Matrix4x4.Scale(Abs(animal.transform.lossyScale)) * animal.transform.worldToLocalMatrix;
                foreach (SkinnedMeshRenderer renderer in animal.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    bool eligible = renderer.enabled && renderer.gameObject.activeInHierarchy &&
                        renderer.sharedMesh && !EffectRenderer(renderer.transform, animal.transform);
                    string prefix = "LOCAL QA ANIMAL FIT SKIN path=" + FitPath(renderer.transform, animal.transform) +
                        "; eligible=" + eligible + "; enabled=" + renderer.enabled +
                        "; active=" + renderer.gameObject.activeInHierarchy +
                        "; offscreen=" + renderer.updateWhenOffscreen + "; visible=" + renderer.isVisible +
                        "; rendererScale=" + FitVector(renderer.transform.lossyScale) +
                        "; rootBone=" + (renderer.rootBone ? FitPath(renderer.rootBone, animal.transform) : "none") +
                        "; boneScale=" + (renderer.rootBone ? FitVector(renderer.rootBone.lossyScale) : "none") +
                        "; localBoundsMin=" + FitVector(renderer.localBounds.min) +
                        "; localBoundsMax=" + FitVector(renderer.localBounds.max) +
                        "; worldBoundsMin=" + FitVector(renderer.bounds.min) +
                        "; worldBoundsMax=" + FitVector(renderer.bounds.max);
                    if (!eligible)
                    {
                        Plugin.Log.LogInfo(prefix + "; baked=False");
                        continue;
                    }
                    mesh.Clear();
                    // BakeMesh with useScale false yields vertices without the renderer's scale,
                    // which is why the matrix below uses only the renderer's position and
                    // rotation.
                    renderer.BakeMesh(mesh, false);
                    Vector3[] vertices = mesh.vertices;
                    if (vertices.Length == 0)
                    {
                        Plugin.Log.LogInfo(prefix + "; baked=True; vertices=0");
                        continue;
                    }
                    Matrix4x4 actual = toAnimalLocal * Matrix4x4.TRS(renderer.transform.position, renderer.transform.rotation, Vector3.one);
                    Bounds raw = new Bounds(vertices[0], Vector3.zero);
                    Bounds transformed = new Bounds(actual.MultiplyPoint3x4(vertices[0]), Vector3.zero);
                    foreach (Vector3 vertex in vertices)
                    {
                        raw.Encapsulate(vertex);
                        transformed.Encapsulate(actual.MultiplyPoint3x4(vertex));
                    }
                    // Shared-mesh bounds in the same animal frame, shown for comparison against
                    // the baked pose.
                    Bounds meshBounds = TransformBounds(toAnimalLocal * renderer.transform.localToWorldMatrix, renderer.sharedMesh.bounds);
                    Plugin.Log.LogInfo(prefix + "; baked=True; useScale=False; vertices=" + vertices.Length +
                        "; rawMin=" + FitVector(raw.min) + "; rawMax=" + FitVector(raw.max) +
                        "; actualMin=" + FitVector(transformed.min) + "; actualMax=" + FitVector(transformed.max) +
                        "; sharedMeshRootMin=" + FitVector(meshBounds.min) +
                        "; sharedMeshRootMax=" + FitVector(meshBounds.max));
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Animal roof fit diagnostic failed: " + ex.GetType().Name + ": " + ex.Message);
            }
            finally
            {
                if (mesh) UnityEngine.Object.Destroy(mesh);
            }
        }
        /// <summary>
        /// Six decimals with the invariant culture, so log numbers never use a locale comma.
        /// </summary>
        private static string FitNumber(float value)
        {
            return value.ToString("F6", System.Globalization.CultureInfo.InvariantCulture);
        }
        private static string FitVector(Vector3 value)
        {
            return "(" + FitNumber(value.x) + "," + FitNumber(value.y) + "," + FitNumber(value.z) + ")";
        }
        /// <summary>
        /// Builds a slash-separated path from the root (inclusive) down to the node. It stops early
        /// if the node has no parent before reaching root.
        /// </summary>
        private static string FitPath(Transform node, Transform root)
        {
            string result = node.name;
            while (node.parent && node != root)
            {
                node = node.parent;
                result = node.name + "/" + result;
            }
            return result;
        }

        /// <summary>
        /// Returns the lowest y, in the animal's scaled frame, over all baked vertices of enabled,
        /// active, non-effect skinned renderers. Any non-finite vertex, zero vertices or an
        /// exception gives false. The temporary mesh is destroyed in every case.
        /// </summary>
        internal static bool BakedFoot(Character animal, out float minimum, out int vertexCount)
        {
            minimum = float.PositiveInfinity; vertexCount = 0;
            if (!animal) return false;
            Mesh mesh = null;
            try
            {
                mesh = new Mesh();
                mesh.name = "MA_AnimalFootProbe";
                mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                Matrix4x4 toAnimalLocal = Matrix4x4.Scale(Abs(animal.transform.lossyScale)) * animal.transform.worldToLocalMatrix;
                foreach (SkinnedMeshRenderer renderer in animal.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    if (!renderer.enabled || !renderer.gameObject.activeInHierarchy || !renderer.sharedMesh ||
                        EffectRenderer(renderer.transform, animal.transform)) continue;
                    mesh.Clear();
                    renderer.BakeMesh(mesh, false);
                    Matrix4x4 actual = toAnimalLocal * Matrix4x4.TRS(
                        renderer.transform.position, renderer.transform.rotation, Vector3.one);
                    Vector3[] vertices = mesh.vertices;
                    foreach (Vector3 vertex in vertices)
                    {
                        Vector3 value = actual.MultiplyPoint3x4(vertex);
                        if (!Finite(value)) return false;
                        minimum = Mathf.Min(minimum, value.y); vertexCount++;
                    }
                }
                return vertexCount > 0 && !float.IsInfinity(minimum) && !float.IsNaN(minimum);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Native animal skin foot probe failed: " + ex.GetType().Name + ": " + ex.Message);
                return false;
            }
            finally { if (mesh) UnityEngine.Object.Destroy(mesh); }
        }

        /// <summary>
        /// Physical bounds come from the capsule's two sphere centres, each grown by the diameter.
        /// Visible bounds merge mesh and skinned renderers on active, non-effect objects. Skinned
        /// renderers use localBounds relative to the root bone when one exists. Boxes with a
        /// squared size under 0.0001 are skipped, but any non-finite box fails the whole call. With
        /// no usable renderer, visible equals physical. A radius of 0.01 or less also fails.
        /// </summary>
        internal static bool AnimalBounds(Character animal, out Bounds physical, out Bounds visible)
        {
            visible = physical = default(Bounds);
            if (!animal) return false;
            CapsuleCollider collider = animal.GetComponent<CapsuleCollider>();
            if (!collider) return false;
            Matrix4x4 toAnimalLocal = Matrix4x4.Scale(Abs(animal.transform.lossyScale)) * animal.transform.worldToLocalMatrix;
            Vector3 a, b; float radius;
            CapsuleShape(toAnimalLocal * collider.transform.localToWorldMatrix, collider, out a, out b, out radius);
            physical = new Bounds(a, Vector3.one * radius * 2f); physical.Encapsulate(new Bounds(b, Vector3.one * radius * 2f));
            bool foundVisual = false;
            Renderer[] renderers = animal.GetComponentsInChildren<Renderer>(true);
            foreach (Renderer renderer in renderers)
            {
                if (!(renderer is SkinnedMeshRenderer || renderer is MeshRenderer) || !renderer.gameObject.activeInHierarchy || EffectRenderer(renderer.transform, animal.transform)) continue;
                Bounds bounds;
                Matrix4x4 transform = renderer.transform.localToWorldMatrix;
                SkinnedMeshRenderer skinned = renderer as SkinnedMeshRenderer;
                if (skinned)
                {
                    bounds = skinned.localBounds;
                    if (skinned.rootBone) transform = skinned.rootBone.localToWorldMatrix;
                }
                else
                {
                    MeshFilter filter = renderer.GetComponent<MeshFilter>();
                    if (!filter || !filter.sharedMesh) continue;
                    bounds = filter.sharedMesh.bounds;
                }
                if (!Finite(bounds.center) || !Finite(bounds.size)) return false;
                if (bounds.size.sqrMagnitude < 0.0001f) continue;
                Bounds world = TransformBounds(toAnimalLocal * transform, bounds);
                if (!foundVisual) { visible = world; foundVisual = true; }
                else visible.Encapsulate(world);
            }
            if (!foundVisual) visible = physical;
            return radius > 0.01f && Finite(physical.center) && Finite(physical.size) && Finite(visible.center) && Finite(visible.size);
        }
        /// <summary>
        /// Walks from the node up to, but not including, stop. Any name on the way that starts with
        /// "vfx" or "sfx", or contains "ragdoll" or "particle", marks the renderer as an effect
        /// (case-insensitive).
        /// </summary>
        private static bool EffectRenderer(Transform node, Transform stop)
        {
            for (; node && node != stop; node = node.parent)
            {
                string name = node.name.ToLowerInvariant();
                if (name.StartsWith("vfx", StringComparison.Ordinal) || name.StartsWith("sfx", StringComparison.Ordinal) ||
                    name.Contains("ragdoll") || name.Contains("particle")) return true;
            }
            return false;
        }
        /// <summary>
        /// Transforms all eight corners and returns the axis-aligned box enclosing them. A rotation
        /// therefore inflates the box: a unit cube turned 45° about y becomes about 1.414 wide on x
        /// and z.
        /// </summary>
        internal static Bounds TransformBounds(Matrix4x4 matrix, Bounds source)
        {
            Bounds result = new Bounds(matrix.MultiplyPoint3x4(source.center), Vector3.zero);
            for (int x = -1; x <= 1; x += 2)
                for (int y = -1; y <= 1; y += 2)
                    for (int z = -1; z <= 1; z += 2)
                        result.Encapsulate(matrix.MultiplyPoint3x4(source.center + Vector3.Scale(source.extents, new Vector3(x, y, z))));
            return result;
        }
        /// <summary>
        /// Capsule direction 0/1/2 selects local x/y/z. The radius is scaled by the larger of the
        /// two perpendicular axis lengths. Each endpoint sits half the scaled height minus the
        /// radius from the centre, clamped at 0. For example, radius 0.5, height 2 and scale 1 give
        /// endpoints 0.5 either side of the centre. A height below twice the radius collapses both
        /// endpoints to the centre.
        /// </summary>
        internal static void CapsuleShape(Matrix4x4 matrix, CapsuleCollider capsule, out Vector3 first, out Vector3 second, out float radius)
        {
            Vector3[] axes = { matrix.MultiplyVector(Vector3.right), matrix.MultiplyVector(Vector3.up), matrix.MultiplyVector(Vector3.forward) };
            int axis = capsule.direction;
            Vector3 axial = axes[axis];
            radius = capsule.radius * Mathf.Max(axes[(axis + 1) % 3].magnitude, axes[(axis + 2) % 3].magnitude);
            Vector3 direction = axial.normalized * Mathf.Max(0f, capsule.height * axial.magnitude * 0.5f - radius);
            Vector3 center = matrix.MultiplyPoint3x4(capsule.center);
            first = center + direction; second = center - direction;
        }
        internal static Vector3 Abs(Vector3 v)
        {
            return new Vector3(Mathf.Abs(v.x), Mathf.Abs(v.y), Mathf.Abs(v.z));
        }
        /// <summary>
        /// Tests the sum of the components, so a NaN or infinity in any component, or +∞ and -∞
        /// together, makes the result non-finite.
        /// </summary>
        private static bool Finite(Vector3 value)
        {
            return !float.IsNaN(value.x + value.y + value.z) && !float.IsInfinity(value.x + value.y + value.z);
        }

        /// <summary>
        /// Checked against the ship's state: the sender must be the ship owner, the animal must be
        /// this slot's occupant and the nonce must be current. Loads recheck distance, eligibility,
        /// cage contents and fit, and return the fitted position. Releases require that the
        /// animal's ZDO still points to this ship and slot. Any failure leaves the "stale request"
        /// reason unless a check sets its own.
        /// </summary>
        internal bool AuthorizePassenger(long sender, Character animal, int slot, int nonce,
            out int action, out Vector3 localPosition, out string reason)
        {
            action = 0; localPosition = Vector3.zero; reason = "Запрос клетки устарел";
            if (!Initialize() || sender != Data.GetOwner() || !ValidSlot(slot) || !animal ||
                Occupant(slot) != animal.GetZDOID() || Data.GetInt(OperationKey(slot), 0) != nonce) return false;
            action = Data.GetInt(PendingKey(slot), 0);
            if (action != 1 && action != 2) return false;
            // Proximity is rechecked for the operator stored when the request was accepted, not
            // for whoever asks now.
            Player player = GameAccess.PlayerForSender(Data.GetLong(OperatorKey(slot), 0), Data.GetLong(PlayerKey(slot), 0));
            if (!NearControl(player, slot)) { reason = "Подойдите к управлению клеткой"; return false; }
            if (!Stopped) { reason = "Для работы с клеткой остановите корабль"; return false; }
            if (action == 1)
            {
                if (Vector3.Distance(animal.transform.position, player.transform.position) > 12f) { reason = "Животное слишком далеко"; return false; }
                if (!Eligible(animal, out reason)) return false;
                if (PlayerInside(slot)) { reason = "Освободите клетку перед посадкой животного"; return false; }
                if (OtherAnimalInside(slot, animal)) { reason = "Уберите другое животное из клетки"; return false; }
                return TryFit(animal, slot, out localPosition, out reason);
            }
            ZDO animalZdo = animal.GetComponent<ZNetView>().GetZDO();
            if (animalZdo.GetZDOID(AnimalShipKey) != Data.m_uid || animalZdo.GetInt(AnimalSlotKey, -1) != slot) return false;
            return true;
        }
        /// <summary>
        /// The same identity, ownership, busy and nonce checks as AuthorizePassenger, without the
        /// proximity, motion or geometry checks.
        /// </summary>
        internal bool MatchingReservation(long sender, ZDOID animal, int slot, int nonce)
        {
            return Live && sender == Data.GetOwner() && ValidSlot(slot) && Occupant(slot) == animal && Busy(slot) && Data.GetInt(OperationKey(slot), 0) == nonce;
        }
        internal int PendingAction(int slot)
        {
            return Live && ValidSlot(slot) ? Data.GetInt(PendingKey(slot), 0) : 0;
        }
        /// <summary>
        /// Does nothing until the animal is instantiated locally, AirshipAnimalPassenger.Ensure
        /// succeeds and its view is valid. In those cases retryAt isn't advanced, so Update tries
        /// again on its next 0.25 s pass. After a send, the next retry waits 2 s.
        /// </summary>
        private void SendPassengerRequest(int slot)
        {
            Character animal = LoadedAnimal(slot);
            if (!animal) return;
            if (!AirshipAnimalPassenger.Ensure(animal)) return;
            ZNetView animalView = animal.GetComponent<ZNetView>();
            if (!animalView || !animalView.IsValid()) return;
            retryAt[slot] = Time.time + 2f;
            animalView.InvokeRPC(AnimalRpc, Data.m_uid, slot, Data.GetInt(OperationKey(slot), 0));
        }
        /// <summary>
        /// A null reason is sent as an empty string.
        /// </summary>
        internal void Acknowledge(int slot, int nonce, ZDOID animal, bool success, string reason)
        {
            if (Live) view.InvokeRPC(AckRpc, slot, nonce, animal, success, reason ?? "");
        }
        /// <summary>
        /// Accepted only on the ship owner, only from the current owner of the animal's ZDO, and
        /// only for the slot's current occupant, nonce and busy state. Success acks change nothing,
        /// because Update completes slots by observing the animal's ZDO. Failures end the operation
        /// at once.
        /// </summary>
        private void OnAck(long sender, int slot, int nonce, ZDOID animal, bool success, string reason)
        {
            if (!Live || !view.IsOwner() || !ValidSlot(slot) || Occupant(slot) != animal ||
                Data.GetInt(OperationKey(slot), 0) != nonce || !Busy(slot)) return;
            ZDO actor = ZDOMan.instance.GetZDO(animal);
            if (actor == null || sender != actor.GetOwner()) return;
            if (!success) Complete(slot, false, reason);
        }
        /// <summary>
        /// A failed load or a successful release clears the slot. A successful load or a failed
        /// release keeps the occupant. Pending is reset to 0 either way, and the stored operator
        /// gets the given reason or a default success/failure message.
        /// </summary>
        private void Complete(int slot, bool success, string reason)
        {
            int action = Data.GetInt(PendingKey(slot), 0); long peer = Data.GetLong(OperatorKey(slot), 0);
            if ((action == 1 && !success) || (action == 2 && success)) ClearSlot(slot);
            Data.Set(PendingKey(slot), 0);
            if (peer != 0) Notice(peer, string.IsNullOrEmpty(reason) ? (success ? "Клетка готова" : "Действие не выполнено") : reason);
        }
        /// <summary>
        /// Owner-only. Resets occupant, pending action and mass together so no half-cleared slot
        /// remains.
        /// </summary>
        private void ClearSlot(int slot)
        {
            if (!Live || !view.IsOwner()) return;
            Data.Set(OccupantKey(slot), ZDOID.None); Data.Set(PendingKey(slot), 0); Data.Set(MassKey(slot), 0f);
        }
        /// <summary>
        /// Sent only to the given peer.
        /// </summary>
        private void Notice(long peer, string message) { if (Live) view.InvokeRPC(peer, NoticeRpc, message); }
        /// <summary>
        /// Shown only if it came from the current ship owner and is under 200 characters.
        /// </summary>
        private void OnNotice(long sender, string message)
        {
            if (Live && sender == Data.GetOwner() && Player.m_localPlayer && message != null && message.Length < 200)
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, message);
        }
        /// <summary>
        /// When the occupant's ZDO is destroyed anywhere, the owner frees every slot holding that
        /// ID.
        /// </summary>
        private void OnZdoDestroyed(ZDO destroyed)
        {
            if (!Live || !view.IsOwner()) return;
            for (int slot = 0; slot < AirshipAnimalCageLayout.Count; slot++)
                if (Occupant(slot) == destroyed.m_uid) ClearSlot(slot);
        }
        /// <summary>
        /// Removes the hook from whichever manager was subscribed, so the event never calls into a
        /// destroyed component.
        /// </summary>
        private void OnDestroy() { if (subscribed != null) subscribed.m_onZDODestroyed -= OnZdoDestroyed; }

        /// <summary>
        /// Tries six spots in order: left and right of the slot, the same pair 3 m further along
        /// the model's z, then ahead of the bow and behind the stern. Side offsets are 4.9 m plus
        /// the animal's half-width, and end offsets add half its length. The animal faces along the
        /// ship's yaw. The first clear spot wins.
        /// </summary>
        internal bool TryReleasePoint(Character animal, int slot, out Vector3 position, out Quaternion rotation, out string reason)
        {
            position = Vector3.zero; rotation = Quaternion.Euler(0, shipRoot.eulerAngles.y, 0);
            reason = "Для выпуска приземлитесь: нужна свободная земля рядом (до 8 м ниже палубы)";
            if (!Stopped) return false;
            Bounds boundPhysical, boundVisible;
            if (!AnimalBounds(animal, out boundPhysical, out boundVisible)) return false;
            CapsuleCollider collider = animal.GetComponent<CapsuleCollider>();
            float sideOffset = 4.9f +
                Mathf.Max(boundPhysical.extents.x, boundVisible.extents.x);
            float zLocal = AirshipAnimalCageLayout.Centers[slot].z;
            Vector3[] samples = { new Vector3(sideOffset, 0, zLocal), new Vector3(-sideOffset, 0, zLocal),
                new Vector3(sideOffset, 0, zLocal + 3f), new Vector3(-sideOffset, 0, zLocal + 3f),
                new Vector3(0, 0, 18.3f + boundVisible.extents.z), new Vector3(0, 0, -15.1f - boundVisible.extents.z) };
            int mask = LayerMask.GetMask("terrain", "piece", "static_solid", "Default", "Default_small",
                "vehicle", "character", "character_net");
            Vector3 local = AirshipAnimalCageLayout.Centers[slot]; local.y = 0;
            float deckY = model.TransformPoint(local).y;
            // Falls back to a water level of 30 when no ZoneSystem exists.
            float waterY = ZoneSystem.instance ? ZoneSystem.instance.m_waterLevel : 30f;
            foreach (Vector3 localXZ in samples)
            {
                Vector3 world = model.TransformPoint(localXZ);
                // Rays start 1 m above deck level and reach 10 m down, enough to cover the 8 m
                // limit below. The hits are sorted nearest-first.
                RaycastHit[] hits = Physics.RaycastAll(new Vector3(world.x, deckY + 1f, world.z), Vector3.down,
                    10f, mask, QueryTriggerInteraction.Ignore);
                Array.Sort(hits, delegate(RaycastHit a, RaycastHit b) { return a.distance.CompareTo(b.distance); });
                foreach (RaycastHit hit in hits)
                {
                    // Skips other characters, ships, this cage and non-kinematic rigidbodies, so
                    // only static ground or built pieces count.
                    Collider c = hit.collider; if (!c || c.GetComponentInParent<Character>() || c.GetComponentInParent<Ship>() ||
                        c.GetComponentInParent<AirshipAnimalTransport>()) continue;
                    if (c.attachedRigidbody && !c.attachedRigidbody.isKinematic) continue;
                    // The surface must be sloped less than about 45.6° (normal y ≥ 0.7), at most 8
                    // m below and 0.6 m above the deck, and above water by at least 0.1 m.
                    if (hit.normal.y < 0.7f || (deckY - hit.point.y) > 8f || (hit.point.y - deckY) > .6f || hit.point.y < waterY + .1f) continue;
                    // Places the animal so its capsule bottom sits 0.07 m above the hit point.
                    Vector3 candidate = new Vector3(world.x, hit.point.y - boundPhysical.min.y + 0.07f, world.z);
                    Vector3 a, b; float r;
                    CapsuleShape(Matrix4x4.TRS(candidate, rotation, Abs(animal.transform.lossyScale)) *
                        animal.transform.worldToLocalMatrix * collider.transform.localToWorldMatrix, collider, out a, out b, out r);
                    bool blocked = false;
                    // The capsule is shrunk by 0.025 for the overlap test. Colliders belonging to
                    // the animal itself don't block it.
                    Collider[] overlaps = Physics.OverlapCapsule(a, b, Mathf.Max(0.01f, r - 0.025f), mask, QueryTriggerInteraction.Ignore);
                    foreach (Collider o in overlaps) if (o && !o.transform.IsChildOf(animal.transform)) { blocked = true; break; }
                    if (blocked) continue;
                    position = candidate; reason = null;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Adds the mass of each distinct mounted occupant. Mounted means its ZDO points here, or
        /// its ZDO is unknown while no load is pending. A locally present animal contributes its
        /// live mass, which the owner also stores, and it is added only if alreadyCounted didn't
        /// already hold it. The caller's set is modified. An absent animal contributes its stored
        /// mass if positive and finite, unless a character with the same ZDOID was already counted.
        /// </summary>
        internal double AdditionalPayload(HashSet<Character> alreadyCounted)
        {
            if (!Live) return 0;
            double total = 0; countedPayloadIds.Clear();
            for (int slot = 0; slot < AirshipAnimalCageLayout.Count; slot++)
            {
                ZDOID id = Occupant(slot); if (id.IsNone() || !countedPayloadIds.Add(id)) continue;
                ZDO saved = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
                bool mounted = (saved != null && saved.GetZDOID(AnimalShipKey) == Data.m_uid && saved.GetInt(AnimalSlotKey, -1) == slot) ||
                    (saved == null && Data.GetInt(PendingKey(slot), 0) != 1);
                if (!mounted) continue;
                Character animal = LoadedAnimal(slot);
                if (animal)
                {
                    if (animal.IsDead()) continue;
                    double loadedMass = MassOf(animal);
                    if (view.IsOwner()) Data.Set(MassKey(slot), (float)loadedMass);
                    if (alreadyCounted.Add(animal)) total += loadedMass;
                }
                else
                {
                    bool loadedCounted = false;
                    foreach (Character other in alreadyCounted)
                        if (other && other.GetZDOID() == id) { loadedCounted = true; break; }
                    if (loadedCounted) continue;
                    float fallbackMass = Data.GetFloat(MassKey(slot), 0);
                    if (fallbackMass > 0 && !float.IsNaN(fallbackMass) && !float.IsInfinity(fallbackMass))
                        total += fallbackMass;
                }
            }
            return total;
        }
        /// <summary>
        /// Matches substrings of the lowercased object name in a fixed order, so the first match
        /// wins. For example, a name containing "lox" gives 1000, and one containing both "hen" and
        /// "wolf" gives 10. Unmatched names use Plugin.AnimalMass.
        /// </summary>
        internal static double MassOf(Character animal)
        {
            if (!animal) return 0;
            string name = animal.name.ToLowerInvariant();
            if (name.Contains("hen") || name.Contains("chicken")) return 10;
            if (name.Contains("lox")) return 1000;
            if (name.Contains("boar")) return 100;
            if (name.Contains("wolf")) return 150;
            return Plugin.AnimalMass;
        }
    }
}
