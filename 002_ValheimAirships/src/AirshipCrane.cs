/*
 * Lets players lower and raise a wooden crate from the airship's tail. The crate opens the ship's
 * existing cargo Container, and its state is shared between clients through the ship's ZDO.
 * Players use the deck lever or the crate-top control, which sends an RPC; only the ZDO owner acts
 * on it in OnAction and then moves the crate step by step in FixedUpdate. Other clients read the
 * saved travel and ease toward it in Update. Obstacle sweeps stop the crate, and a local rider
 * standing on the lid is moved with it. A Harmony patch keeps the inventory open across the rope
 * length, and a mesh filter strips the caravan model's own crate and hanging rope.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Airships.Core;
using BepInEx;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using static ValheimAirships.Plugin;

namespace ValheimAirships
{
    // A player-operated wooden crate beneath the tail. The carried state is still
    // the native Airship cargo Container.
    internal sealed class AirshipCrane : MonoBehaviour
    {
        /// <summary>
        /// Rope anchor on the boom, in the model's local space; each rope starts here, offset
        /// sideways.
        /// </summary>
        internal static readonly Vector3 BoomTip = new Vector3(-6.7375f, 4.5325f, 7.8750f);
        /// <summary>
        /// Crate centre at travel 0. The live centre is StowedCenter minus travel along local down,
        /// so travel 10 puts it at local y 0.9 - 10 = -9.1.
        /// </summary>
        internal static readonly Vector3 StowedCenter = new Vector3(-6.7375f, 0.9000f, 7.8750f);
        internal static readonly Vector3 LeverPosition = new Vector3(-2.8000f, 1.0000f, 7.0000f);
        /// <summary>
        /// Outer crate size, shared by the collider, NearBox, PathBlocked and the rider tests.
        /// </summary>
        internal static readonly Vector3 BoxSize = new Vector3(1.4f, 1.15f, 1.5f);
        /// <summary>
        /// Travel is metres below the stowed centre, kept in 0..MaximumTravel; at 1 m/s a full
        /// descent takes about 40 seconds of FixedUpdate steps.
        /// </summary>
        internal const float MaximumTravel = 40f;
        internal const float HoistSpeed = 1f;
        /// <summary>
        /// ZDO keys the owner writes in Save and Stop and other clients read: travel, command, the
        /// next direction and the last status text.
        /// </summary>
        private const string TravelKey = "ma_crane_travel";
        private const string CommandKey = "ma_crane_command";
        private const string NextKey = "ma_crane_next";
        private const string StatusKey = "ma_crane_status";
        /// <summary>
        /// RPC carrying an int action: 0 is a plain use, 1 is raise (Shift) and 2 is the stop a
        /// blocked rider asks for.
        /// </summary>
        private const string Rpc = "MA_CraneAction";
        /// <summary>
        /// Taken off rider capsule radii and added to their cast distance, so the lid a rider
        /// stands on does not block that rider's own sweep.
        /// </summary>
        private const float RiderSkin = 0.035f;
        /// <summary>
        /// Crane whose cargo this client last opened through the crate; InventoryDistance only
        /// widens the auto-close range for this crane.
        /// </summary>
        private static AirshipCrane activeCargoAccess;

        /// <summary>
        /// End of a 5 s grace window after OpenCargo; until then Update keeps activeCargoAccess
        /// even if the inventory GUI has not shown the cargo yet.
        /// </summary>
        private float accessPendingUntil;
        private Transform shipRoot;
        private Transform box;
        private Transform lever;
        private BoxCollider boxCollider;
        private BoxCollider leverCollider;
        private LineRenderer[] lines;
        private Rigidbody body;
        private ZNetView view;
        private Container cargo;
        private bool registered;
        private bool loaded;
        private bool wasOwner;
        private float travel;
        private float saveAt;
        /// <summary>
        /// -1 raises, 0 idles, +1 lowers; only the owner changes it, other clients copy it from
        /// CommandKey.
        /// </summary>
        private int command;
        /// <summary>
        /// Peer that sent the last accepted action; Stop sends it the reason text.
        /// </summary>
        private long operatorPeer;
        /// <summary>
        /// Throttles the action-2 stop request a blocked rider sends, to one every 0.25 s.
        /// </summary>
        private float riderStopAt;
        /// <summary>
        /// Time of the last accepted action. Requests within 0.15 s of it are dropped, whichever
        /// peer sent them.
        /// </summary>
        private float lastRequestAt = -1f;
        /// <summary>
        /// Direction of the next plain use. Stop sets it to the reverse of the motion it ended, so
        /// the lever alternates lowering and raising.
        /// </summary>
        private int nextDirection = 1;
        /// <summary>
        /// While true, the next live pose snaps the crate without carrying a rider; it is set on
        /// (re)load and after any non-live pose.
        /// </summary>
        private bool resetRiderPose = true;

        private ZDO Data { get { return this.view.GetZDO(); } }
        internal Container NativeCargo
        {
            get { return this.cargo; }
        }
        internal Transform CargoBox
        {
            get { return this.box; }
        }
        internal Transform Lever
        {
            get { return this.lever; }
        }
        internal float Travel
        {
            get { return this.travel; }
        }
        internal int Command
        {
            get { return this.command; }
        }
        internal bool HasLoweredCargo
        {
            get
            {
                // Reads the synced travel as well as the local one, so a crate still counts as
                // lowered while a non-owner eases toward it; a non-finite saved value is ignored.
                float saved = this.view && this.view.IsValid() ? this.Data.GetFloat(TravelKey, 0f) : 0f;
                return this.travel > 0.05f || Rules.Finite(saved) && saved > 0.05f;
            }
        }

        internal static AirshipCrane For(Transform root)
        {
            // Searches inactive children as well, so a disabled crane is still found.
            if (!root) return null;
            return root.GetComponentInChildren<AirshipCrane>(true);
        }

        /// <summary>
        /// The component sits on the model, while the ZNetView and Rigidbody come from the ship
        /// root. The crate is built at travel 0 with colliders off, and stays that way until
        /// Initialize can read networked state.
        /// </summary>
        internal static AirshipCrane Create(Transform model, Transform root, Material wood, Material metal, LineRenderer stockRope)
        {
            AirshipCrane crane = model.gameObject.AddComponent<AirshipCrane>();
            crane.shipRoot = root;
            crane.view = root.GetComponent<ZNetView>();
            crane.body = root.GetComponent<Rigidbody>();
            // The native calculator identifies the ramp cargo by the cargo layout
            // component, not merely by any container in the airship hierarchy. Keep
            // that cargo contract explicit in case the crane, mast, and layout ever
            // become prefab siblings again.
            AirshipCargoLayout nativeLayout = root.GetComponentInChildren<AirshipCargoLayout>(true);
            // Falls back to the first Container anywhere under the root when no cargo layout is
            // present.
            crane.cargo = nativeLayout ? nativeLayout.GetComponent<Container>() : root.GetComponentInChildren<Container>(true);

            crane.box = new GameObject("MA_CraneCargoBox").transform;
            crane.box.SetParent(model, false);
            // The collider starts off and is enabled only by a live pose. Interacting with it goes
            // to OpenCargo through the access component.
            crane.box.gameObject.layer = LayerMask.NameToLayer("piece");
            crane.boxCollider = crane.box.gameObject.AddComponent<BoxCollider>();
            crane.boxCollider.size = BoxSize;
            crane.boxCollider.enabled = false;
            crane.box.gameObject.AddComponent<AirshipCraneCargoAccess>().Owner = crane;

            // Four rows 0.25 apart from y -0.4 (-0.4, -0.15, 0.10, 0.35); each board is 0.235
            // tall, leaving a 0.015 gap between rows.
            for (int row = 0; row < 4; row++) {
                float y = -0.4f + row * 0.25f;
                Block(crane.box, "PortBoard" + row, new Vector3(-0.67f, y, 0f), new Vector3(0.06f, 0.235f, 1.5f), wood);
                Block(crane.box, "StarboardBoard" + row, new Vector3(0.67f, y, 0f), new Vector3(0.06f, 0.235f, 1.5f), wood);
                Block(crane.box, "BowBoard" + row, new Vector3(0f, y, 0.72f), new Vector3(1.28f, 0.235f, 0.06f), wood);
                Block(crane.box, "SternBoard" + row, new Vector3(0f, y, -0.72f), new Vector3(1.28f, 0.235f, 0.06f), wood);
            }
            // Lid and floor centres at ±0.53 with 0.09 thickness put the outer faces at ±0.575,
            // matching BoxSize.y of 1.15.
            Block(crane.box, "Lid", new Vector3(0f, 0.53f, 0f), new Vector3(1.4f, 0.09f, 1.5f), wood);
            Block(crane.box, "Floor", new Vector3(0f, -0.53f, 0f), new Vector3(1.4f, 0.09f, 1.5f), wood);
            // Iron straps and corner posts sit in two bands at z ±0.48, the same offsets the ropes
            // attach to in ApplyPose.
            foreach (float sideZ in new[] { -0.48f, 0.48f }) {
                Block(crane.box, "IronLidStrap", new Vector3(0f, 0.585f, sideZ), new Vector3(1.45f, 0.035f, 0.075f), metal);
                foreach (int lateral in new[] { -1, 1 }) {
                    Block(crane.box, "IronCorner", new Vector3(lateral * 0.715f, 0f, sideZ), new Vector3(0.045f, 1.15f, 0.075f), metal);
                }
            }

            // The lift control rides on the crate and keeps its own enabled collider. Its handle
            // calls Request, and its hover name changes because it is a child of CargoBox.
            Transform boxControl = new GameObject("MA_CraneLiftControl").transform;
            boxControl.SetParent(crane.box, false);
            boxControl.localPosition = new Vector3(0.53f, 0.76f, 0.57f);
            boxControl.gameObject.layer = LayerMask.NameToLayer("piece");
            boxControl.gameObject.AddComponent<BoxCollider>().size = new Vector3(0.24f, 0.34f, 0.26f);
            Block(boxControl, "Handle", Vector3.zero, new Vector3(0.06f, 0.33f, 0.06f), metal);
            Block(boxControl, "Grip", new Vector3(0f, 0.16f, 0f), new Vector3(0.22f, 0.07f, 0.07f), wood);
            boxControl.gameObject.AddComponent<AirshipCraneHandle>().Owner = crane;

            // The deck lever's collider stays off until a live pose; its handle calls Request just
            // like the crate-top control.
            crane.lever = new GameObject("MA_CraneLever").transform;
            crane.lever.SetParent(model, false);
            crane.lever.localPosition = LeverPosition;
            crane.lever.gameObject.layer = LayerMask.NameToLayer("piece");
            crane.leverCollider = crane.lever.gameObject.AddComponent<BoxCollider>();
            crane.leverCollider.size = new Vector3(0.42f, 0.65f, 0.42f);
            crane.leverCollider.enabled = false;
            Block(crane.lever, "Pedestal", new Vector3(0f, -0.17f, 0f), new Vector3(0.28f, 0.32f, 0.28f), wood);
            Block(crane.lever, "Handle", new Vector3(0f, 0.16f, 0f), new Vector3(0.09f, 0.43f, 0.09f), metal);
            Block(crane.lever, "Grip", new Vector3(0f, 0.34f, 0f), new Vector3(0.36f, 0.09f, 0.09f), wood);
            crane.lever.gameObject.AddComponent<AirshipCraneHandle>().Owner = crane;

            // Two ropes drawn in the model's local space with the stock rope's material; ApplyPose
            // sets both end points every pose.
            crane.lines = new LineRenderer[2];
            for (int i = 0; i < 2; i++) {
                GameObject go = new GameObject("MA_CraneRope" + i);
                go.transform.SetParent(model, false);
                LineRenderer line = go.AddComponent<LineRenderer>();
                line.sharedMaterial = stockRope.sharedMaterial;
                line.textureMode = stockRope.textureMode;
                line.useWorldSpace = false;
                line.positionCount = 2;
                line.startWidth = line.endWidth = 0.04f;
                line.shadowCastingMode = ShadowCastingMode.On;
                line.receiveShadows = true;
                crane.lines[i] = line;
            }

            crane.ApplyPose(false);
            return crane;
        }

        /// <summary>
        /// Builds a visual-only cube. The collider is disabled before Destroy because Destroy is
        /// deferred to the end of the frame, and otherwise the cube could still take part in
        /// physics queries that frame.
        /// </summary>
        private static void Block(Transform parent, string name, Vector3 position, Vector3 size, Material material)
        {
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.name = name;
            go.transform.SetParent(parent, false);
            go.transform.localPosition = position;
            go.transform.localScale = size;
            Collider collider = go.GetComponent<Collider>();
            collider.enabled = false;
            UnityEngine.Object.Destroy(collider);
            go.GetComponent<MeshRenderer>().sharedMaterial = material;
        }

        private bool Live
        {
            // Most paths quit when this is false: the view must be valid and the cargo must have
            // an inventory.
            get { return this.view && this.view.IsValid() && this.cargo && this.cargo.GetInventory() != null; }
        }

        /// <summary>
        /// Registers both RPC handlers once. State is reloaded from the ZDO on first use and
        /// whenever ownership changes. A new owner resets command to 0 and saves it, so motion is
        /// never inherited; a non-owner adopts the synced command. Bad or NaN travel becomes 0, and
        /// nextDirection becomes ±1.
        /// </summary>
        private bool Initialize()
        {
            if (!Live) return false;
            if (!this.registered) {
                this.view.Register<int>(Rpc, this.OnAction);
                this.view.Register<string>("MA_CraneNotice", this.OnNotice);
                this.registered = true;
            }
            bool owner = this.view.IsOwner();
            if (!this.loaded || owner != this.wasOwner) {
                float saved = this.Data.GetFloat(TravelKey, 0f);
                this.travel = Rules.Finite(saved) ? Mathf.Clamp(saved, 0f, MaximumTravel) : 0f;
                this.nextDirection = this.Data.GetInt(NextKey, 1) < 0 ? -1 : 1;
                this.command = owner ? 0 : Mathf.Clamp(this.Data.GetInt(CommandKey, 0), -1, 1);
                this.loaded = true;
                this.wasOwner = owner;
                this.resetRiderPose = true;
                if (owner) this.Save();
            }
            return true;
        }

        private void Update()
        {
            // With no networked state, the crate is shown stowed with colliders off.
            if (!this.Initialize()) { this.ApplyPose(false); return; }
            if (!this.view.IsOwner()) {
                // Non-owners chase the saved travel at 1.25 m/s, faster than the owner's 1 m/s
                // hoist so they catch up. For example, 1 m behind with deltaTime 0.02 closes 0.025
                // m per frame.
                float saved = this.Data.GetFloat(TravelKey, this.travel);
                if (Rules.Finite(saved))
                    this.travel = Mathf.MoveTowards(this.travel, Mathf.Clamp(saved, 0f, MaximumTravel), HoistSpeed * 1.25f * Time.deltaTime);
                this.command = Mathf.Clamp(this.Data.GetInt(CommandKey, 0), -1, 1);
            }
            this.ApplyPose(true);
            // After the grace window, the access record is dropped once the inventory GUI shows
            // any container other than this cargo.
            if (activeCargoAccess == this && Time.time > this.accessPendingUntil) {
                var current = InventoryGui.instance
                    ? GameAccess.Read<Container>(InventoryGui.instance, "m_currentContainer")
                    : null;
                if (current != this.cargo) activeCargoAccess = null;
            }
        }

        /// <summary>
        /// Only the owner moves the crate, and only while a command is set. The checks run in
        /// order: open cargo, then ship motion, then reaching a limit, then obstacles; the new
        /// travel is committed only after all of them pass.
        /// </summary>
        private void FixedUpdate()
        {
            if (!this.Initialize() || !this.view.IsOwner() || this.command == 0) return;
            if (this.CargoInUse()) { this.Stop("Закройте грузовой сундук перед работой крана"); return; }
            if (this.body) {
                // The crane halts if the ship drifts faster than 0.5 m/s or turns faster than 0.08
                // rad/s.
                if (this.body.linearVelocity.magnitude > 0.5f || this.body.angularVelocity.magnitude > 0.08f) {
                    this.Stop("Кран остановлен: остановите дирижабль");
                    return;
                }
            }
            float proposed = Mathf.Clamp(this.travel + this.command * HoistSpeed * Time.fixedDeltaTime, 0f, MaximumTravel);
            // No progress means a limit was already reached; a travel under 0.05 is reported as
            // raised, otherwise as the rope limit.
            if (Mathf.Abs(proposed - this.travel) < 0.00001f) {
                this.Stop(this.travel < 0.05f ? "Ящик поднят" : "Достигнут предел троса");
                return;
            }
            if (this.PathBlocked(proposed)) {
                this.Stop("Кран остановлен: земля, препятствие или персонаж под грузом");
                return;
            }
            this.travel = proposed;
            this.ApplyPose(true);
            if (Time.time >= this.saveAt) {
                this.Save();
                // 0.1 s is response-smooth without saving every physics frame.
                this.saveAt = Time.time + 0.1f;
            }
            // Stops in the same step the crate reaches either end, so the next step never has to
            // detect a zero move.
            if (this.travel <= 0f || this.travel >= MaximumTravel)
                this.Stop(this.travel <= 0f ? "Ящик поднят" : "Достигнут предел троса");
        }

        private bool CargoInUse()
        {
            // A local Container cannot see a player stored in the synchronized
            // m_inUse field; non-owners must use their last synchronized value.
            return this.view.IsOwner()
                ? this.cargo.IsInUse()
                : this.Data.GetInt(ZDOVars.s_inUse, 0) != 0;
        }

        /// <summary>
        /// Only the owner writes, and all three keys are written together.
        /// </summary>
        private void Save()
        {
            if (!this.Live || !this.view.IsOwner()) return;
            this.Data.Set(TravelKey, this.travel);
            this.Data.Set(CommandKey, this.command);
            this.Data.Set(NextKey, this.nextDirection);
        }

        /// <summary>
        /// Reverses the stopped direction into nextDirection, records the status and tells the last
        /// operator. Callers that already cleared command keep their own nextDirection.
        /// </summary>
        private void Stop(string reason)
        {
            if (this.command != 0) this.nextDirection = -this.command;
            this.command = 0;
            this.Data.Set(StatusKey, reason);
            this.Save();
            if (this.operatorPeer != 0L) this.view.InvokeRPC(this.operatorPeer, "MA_CraneNotice", reason);
        }

        private void OnNotice(long sender, string message)
        {
            // Accepts notices only from the ZDO's current owner and at most 160 characters long,
            // then shows them centre screen.
            if (!Live || sender != Data.GetOwner() || !Player.m_localPlayer
                || message == null || message.Length > 160) return;
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, message);
        }

        /// <summary>
        /// Only the local player near a control may send; raise is sent as action 1, a plain use as
        /// 0, and OnAction acts only on the owner.
        /// </summary>
        internal bool Request(Player player, bool raise)
        {
            if (!player || player != Player.m_localPlayer || !Initialize() || !this.NearControl(player)) return false;
            this.view.InvokeRPC(Rpc, raise ? 1 : 0);
            return true;
        }

        /// <summary>
        /// The owner re-checks the sender's proximity itself. A plain use while moving stops the
        /// crane, and action 2 only stops a moving crane. Otherwise raise forces -1, and a plain
        /// use takes nextDirection; for example, an idle stowed crate with nextDirection 1 starts
        /// lowering.
        /// </summary>
        private void OnAction(long sender, int action)
        {
            if (!Initialize() || !this.view.IsOwner() || action < 0 || action > 2) return;
            Player player = GameAccess.PlayerForSender(sender);
            if (!player || !NearControl(player) || Time.time - lastRequestAt < 0.15f) return;
            lastRequestAt = Time.time;
            operatorPeer = sender;
            if (action == 2) {
                if (command != 0) Stop("Кран остановлен: препятствие возле пассажира");
                return;
            }
            if (command != 0) { Stop("Кран остановлен"); return; }
            if (CargoInUse()) {
                Stop("Закройте грузовой сундук перед работой крана");
                return;
            }
            if (this.body) {
                if (this.body.linearVelocity.magnitude > 0.5f || this.body.angularVelocity.magnitude > 0.08f) {
                    Stop("Для крана остановите дирижабль");
                    return;
                }
            }
            command = action == 1 ? -1 : this.nextDirection;
            // Command is cleared before Stop so Stop does not flip nextDirection; a crate already
            // up therefore lowers on the next plain use.
            if (command < 0 && this.travel <= 0.001f) { command = 0; this.nextDirection = 1; Stop("Ящик уже поднят"); return; }
            if (command > 0 && travel >= MaximumTravel) { command = 0; this.nextDirection = -1; Stop("Достигнут предел троса"); return; }
            // Positive command lowers, so the status reads lowering for +1 and raising for -1.
            Data.Set(StatusKey, command > 0 ? "Ящик опускается" : "Ящик поднимается");
            Save();
        }

        private bool NearControl(Player player)
        {
            if (!player || player.IsDead()) return false;
            var ship = this.shipRoot.GetComponent<Ship>();
            // Read as (ship, within 4 m of the lever and on the physical deck) or near the crate,
            // so a player beside the lowered crate can work the crane without a Ship.
            return ship && Vector3.Distance(player.transform.position, this.lever.position) < 4f
                && AirshipHelmArea.OnPhysicalDeck(ship, player) || this.NearBox(player);
        }

        private bool NearBox(Player player)
        {
            if (!player || player.IsDead() || !this.boxCollider) return false;
            // A freshly supplied ZDO can lag the network peer that already loaded
            // this component. The controlling client has the authoritative local
            // travel for its synchronous inventory opening.
            float current = this.loaded && this.view.IsOwner()
                ? this.travel
                : this.Data.GetFloat(TravelKey, 0f);
            if (!Rules.Finite(current)) return false;
            // Box centre in the crane's local space at the current travel, with the same clamp as
            // travel itself.
            Vector3 center = StowedCenter + Vector3.down * Mathf.Clamp(current, 0f, MaximumTravel);
            // Measure from the player's chest to the nearest point of the crate.
            Vector3 localPlayer = this.transform.InverseTransformPoint(player.transform.position + Vector3.up * 0.7f);
            // Clamps the chest point to the crate's local bounds to get its nearest point, then
            // measures in world space. Example: travel 4 puts the box's y between -3.675 and
            // -2.525; a chest at local y -5 clamps to -3.675, which counts when within 3 m.
            Vector3 nearest = new Vector3(
                Mathf.Clamp(localPlayer.x, center.x - BoxSize.x * 0.5f, center.x + BoxSize.x * 0.5f),
                Mathf.Clamp(localPlayer.y, center.y - BoxSize.y * 0.5f, center.y + BoxSize.y * 0.5f),
                Mathf.Clamp(localPlayer.z, center.z - BoxSize.z * 0.5f, center.z + BoxSize.z * 0.5f));
            return Vector3.Distance(this.transform.TransformPoint(nearest), player.transform.position + Vector3.up * 0.7f) < 3f;
        }

        // The crane must rule out every code path before Valheim can even
        // attempt to add the client to Container.m_inUseObjects: unloading reads
        // m_inventory, and moving the crate or an item reads its ZDO.
        internal bool CargoAccessAllowed(Player player)
        {
            // No access while the crane moves. Otherwise a player must be near the crate, or
            // within 4 m of a child named MA_CargoHatch on the ship.
            if (!this.Live || !player || player.IsDead() || this.command != 0) return false;
            Transform hatch = this.shipRoot.Find("MA_CargoHatch");
            return this.NearBox(player) || hatch && Vector3.Distance(player.transform.position, hatch.position) < 4f;
        }

        // Opens the native cargo chest from the crate and remembers the access so
        // the inventory's auto-close distance can follow the lowered crate.
        internal bool OpenCargo(Player player)
        {
            // Records this crane before Interact, so the inventory patch sees it on the first
            // UpdateContainer after opening.
            if (!player || player != Player.m_localPlayer || !Initialize() || this.command != 0 || !this.NearBox(player)) return false;
            activeCargoAccess = this;
            this.accessPendingUntil = Time.time + 5f;
            return this.cargo.Interact(player, false, false);
        }

        internal string Status
        {
            get {
                if (!this.Live) return "Грузовой кран";
                // Positive command shows lowering, negative shows raising; an idle crate within
                // 0.05 of the top shows raised, otherwise stopped.
                string state = this.command > 0 ? "ОПУСКАЕТСЯ" : this.command < 0 ? "ПОДНИМАЕТСЯ" : this.travel <= 0.05f ? "ПОДНЯТ" : "ОСТАНОВЛЕН";
                return "Грузовой кран — " + state + " · " + this.travel.ToString("0.0") + " / " + MaximumTravel.ToString("0") + " м";
            }
        }

        internal string LeverHover()
        {
            // The main key shows the action OnAction would take next; Shift always raises,
            // matching action 1.
            string action = this.command != 0 ? "Остановить" : this.nextDirection > 0 ? "Опускать" : "Поднимать";
            return Localization.instance.Localize(this.Status + "\n[<color=yellow><b>$KEY_Use</b></color>] " + action + "   [<color=yellow>Shift + $KEY_Use</color>] Поднимать");
        }

        /// <summary>
        /// Positions the crate at the current travel. When MoveLiftPose refuses because a rider is
        /// blocked, the crate, colliders and ropes all keep their previous pose.
        /// </summary>
        private void ApplyPose(bool live)
        {
            if (!this.box) return;
            Vector3 next = StowedCenter + Vector3.down * this.travel;
            if (!this.MoveLiftPose(next, live))
                return;
            this.boxCollider.enabled = live;
            this.leverCollider.enabled = live;
            for (int i = 0; i < this.lines.Length; i++) {
                // Rope 0 runs from BoomTip shifted -0.144 in z to a point 0.615 above the crate
                // centre at z -0.48; rope 1 mirrors it on the positive side.
                float lateral = i == 0 ? -0.48f : 0.48f;
                this.lines[i].SetPosition(0, BoomTip + new Vector3(0f, 0f, lateral * 0.3f));
                this.lines[i].SetPosition(1, this.box.localPosition + new Vector3(0f, BoxSize.y * 0.5f + 0.04f, lateral));
            }
        }

        /// <summary>
        /// Returns true when the move to proposedTravel would hit anything. The checks run in
        /// order: an overlap at the target, a box sweep from the current position, a sweep for each
        /// rider's capsule, and a bounds test against all other players.
        /// </summary>
        private bool PathBlocked(float proposedTravel)
        {
            // Physics.* points stay in world space. Convert local centres/sizes,
            // sweep from the current world centre, and project directional extent
            // by the absolute rotated-axis components. Otherwise a pitched,
            // stretched vessel under-sizes the check along its actual local down.
            Vector3 nextCenter = this.transform.TransformPoint(StowedCenter + Vector3.down * proposedTravel);
            Vector3 current = this.box.position;
            Vector3 delta = nextCenter - current;
            Vector3 scale = this.transform.lossyScale;
            // Half extents shrink by 0.025 on each axis, so unscaled they are (0.675, 0.55,
            // 0.725), and are then scaled by the absolute world scale.
            Vector3 halfExtents = Vector3.Scale(
                BoxSize * 0.5f - new Vector3(0.025f, 0.025f, 0.025f),
                new Vector3(Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z)));
            int mask = LiftCollisionMask;
            List<Player> riders = this.Passengers();
            // The crate's own colliders are never obstacles, and riders are skipped because they
            // stand on the lid.
            foreach (var collider in Physics.OverlapBox(nextCenter, halfExtents, this.transform.rotation, mask, QueryTriggerInteraction.Ignore)) {
                if (this.Obstacle(collider) && !PassengerCollider(collider, riders)) return true;
            }
            // The sweep runs only for real motion, with 0.02 added beyond the target.
            if (delta.sqrMagnitude > 0.0000001f) {
                foreach (var hit in Physics.BoxCastAll(current, halfExtents, delta.normalized, this.transform.rotation, delta.magnitude + 0.02f, mask, QueryTriggerInteraction.Ignore)) {
                    if (this.Obstacle(hit.collider) && !PassengerCollider(hit.collider, riders)) return true;
                }
            }
            // Riders are supported by the crate, so the lowering box legitimately
            // overlaps their feet. Their own capsules are swept along the same path.
            foreach (var rider in riders) {
                if (this.PassengerPathBlocked(rider, delta, riders)) return true;
            }

            // Any other player whose bounds touch the swept crate envelope blocks it.
            var envelope = new Bounds(current, Vector3.zero);
            envelope.Encapsulate(nextCenter);
            Vector3 worldAxes = Abs(this.transform.right) * halfExtents.x
                + Abs(this.transform.up) * halfExtents.y
                + Abs(this.transform.forward) * halfExtents.z;
            envelope.Expand(worldAxes * 2f + Vector3.one * 0.12f);
            foreach (var player in Player.GetAllPlayers()) {
                if (!player || player.IsDead() || riders.Contains(player)) continue;
                CapsuleCollider capsule = player.GetComponent<CapsuleCollider>();
                if (!capsule) continue;
                // Capsule box in its own space: two radii across, height along its axis; its eight
                // corners are transformed into a world AABB.
                Vector3 size = Vector3.one * capsule.radius * 2f; size[capsule.direction] = capsule.height;
                Matrix4x4 localToWorld = capsule.transform.localToWorldMatrix;
                Bounds body = new Bounds(localToWorld.MultiplyPoint3x4(capsule.center), Vector3.zero);
                for (int x = -1; x <= 1; x += 2)
                for (int y = -1; y <= 1; y += 2)
                for (int z = -1; z <= 1; z += 2)
                    body.Encapsulate(localToWorld.MultiplyPoint3x4(capsule.center + Vector3.Scale(size * 0.5f, new Vector3(x, y, z))));
                if (envelope.Intersects(body)) return true;
            }
            return false;
        }

        private static Vector3 Abs(Vector3 value)
        {
            return new Vector3(Mathf.Abs(value.x), Mathf.Abs(value.y), Mathf.Abs(value.z));
        }

        /// <summary>
        /// Anything except the crate's own collider and its child cubes counts as an obstacle.
        /// </summary>
        private bool Obstacle(Collider collider)
        {
            return collider && collider != this.boxCollider && !collider.transform.IsChildOf(this.box);
        }

        private void OnDisable()
        {
            // Stores an idle command so other clients stop the crate when this one is disabled.
            if (this.Live && this.view.IsOwner()) { this.command = 0; this.Save(); }
        }

        private void OnDestroy()
        {
            if (activeCargoAccess == this) activeCargoAccess = null;
        }

        /// <summary>
        /// Harmony prefix for InventoryGui.UpdateContainer. previous stays NaN unless the range was
        /// widened, so the restore leaves it alone. The container is closed when the crane is not
        /// live, is not owned here, is moving, or the player has left the crate.
        /// </summary>
        internal static void InventoryDistance(InventoryGui gui, Player player, out float previous)
        {
            previous = float.NaN;
            AirshipCrane crane = activeCargoAccess;
            if (!crane) return;
            Container current = GameAccess.Read<Container>(gui, "m_currentContainer");
            if (current != crane.cargo) return;
            if (!crane.Live || !player || !crane.view.IsOwner() || crane.command != 0 || !crane.NearBox(player)) {
                GameAccess.Call(gui, "CloseContainer", Array.Empty<object>());
                activeCargoAccess = null;
                return;
            }
            previous = gui.m_autoCloseDistance;
            // The open cargo sits on the ship, so its distance to a player at the lowered crate
            // can be large. A player 25 m away gets a range of max(previous, 26) for this one
            // update.
            gui.m_autoCloseDistance = Mathf.Max(previous, Vector3.Distance(current.transform.position, player.transform.position) + 1f);
        }

        internal static void RestoreInventoryDistance(InventoryGui gui, float previous)
        {
            if (!float.IsNaN(previous)) gui.m_autoCloseDistance = previous;
        }

        /// <summary>
        /// Returning true lets the game's own cargo handler continue. Only the owner's check on
        /// this crane's cargo can refuse; it then sends the denial response to the sender and
        /// returns false.
        /// </summary>
        internal static bool CheckCargoRpc(Container container, long sender, long playerId, string response)
        {
            Ship ship = container.GetComponentInParent<Ship>();
            AirshipCrane crane = ship ? For(ship.transform) : null;
            if (!crane || crane.cargo != container || !crane.Live || !crane.view.IsOwner()) return true;
            Player player = GameAccess.PlayerForSender(sender, playerId);
            if (crane.CargoAccessAllowed(player)) return true;
            crane.view.InvokeRPC(sender, response, false);
            return false;
        }

        private static int LiftCollisionMask
        {
            // Layers the crate, passengers and other players are tested against.
            get { return LayerMask.GetMask("Default", "Default_small", "static_solid", "piece", "terrain", "vehicle", "character", "character_net"); }
        }

        internal bool IsRiding(Player player)
        {
            // A local rider needs real ground contact with the crate, not just foot position.
            return this.Live && this.SupportedPassenger(player, true);
        }

        /// <summary>
        /// A player counts as a passenger when free, with a vertical capsule, and with its foot
        /// within 0.03 of the lid outline. The foot's local y must be between 0.475 and 0.735. A
        /// downward ray must also hit the crate collider with a normal within about 32° of the
        /// crane's up.
        /// </summary>
        private bool SupportedPassenger(Player player, bool requireNativeContact)
        {
            if (!player || player.IsDead() || player.IsTeleporting() || player.IsAttached()
                || !this.boxCollider || !this.boxCollider.enabled)
                return false;
            CapsuleCollider capsule; Vector3 first, second; float radius;
            if (!PassengerCapsule(player, out capsule, out first, out second, out radius))
                return false;
            // Lowest point of the capsule: the centre of the lower sphere minus its radius.
            Vector3 foot = second - Vector3.up * radius;
            Vector3 local = this.box.InverseTransformPoint(foot);
            if (Mathf.Abs(local.x) > BoxSize.x * 0.5f + 0.03f
                || Mathf.Abs(local.z) > BoxSize.z * 0.5f + 0.03f
                || local.y < BoxSize.y * 0.5f - 0.10f || local.y > BoxSize.y * 0.5f + 0.16f)
                return false;
            var passengerView = player.GetComponent<ZNetView>();
            if (!passengerView || !passengerView.IsValid()) return false;
            // A locally controlled passenger uses stock PhysicsMove through
            // HoverSolidClosest/m_lastAttachBody. Such a rider can use this
            // contact reconciliation to move with the native lift.
            //
            // A remote character's stock update never reaches PhysicsMove, so it
            // stops counting as a rider once its synchronized velocity carries it
            // upward away from the crate.
            if (!passengerView.IsOwner()
                && Vector3.Dot(player.GetVelocity(), this.transform.up) > 1.5f)
                return false;
            // Passengers collected for sweeps skip this ground test for remote players, who have
            // no local ground contact.
            if (requireNativeContact || passengerView.IsOwner()) {
                Collider lastGroundCollider = player.GetLastGroundCollider();
                if (!player.IsOnGround() || !lastGroundCollider
                    || (lastGroundCollider != this.boxCollider
                        && !lastGroundCollider.transform.IsChildOf(this.box)))
                    return false;
            }
            RaycastHit hit;
            return this.boxCollider.Raycast(new Ray(foot + this.transform.up * 0.2f, -this.transform.up), out hit, 0.4f)
                && Vector3.Dot(hit.normal, this.transform.up) > 0.85f;
        }

        /// <summary>
        /// Every player standing on the lid, remote ones included, because requireNativeContact is
        /// false.
        /// </summary>
        private List<Player> Passengers()
        {
            List<Player> riders = new List<Player>();
            foreach (Player player in Player.GetAllPlayers()) {
                if (this.SupportedPassenger(player, false)) riders.Add(player);
            }
            return riders;
        }

        /// <summary>
        /// When the local player rides, the crate steps at most 0.05 per frame (local y -3.0 toward
        /// -3.2 gives -3.05). The rider's capsule is swept first; on a block the owner is asked to
        /// stop and false keeps everything in place. On success the rider's body is moved by the
        /// same world delta.
        /// </summary>
        private bool MoveLiftPose(Vector3 next, bool live)
        {
            Player player = Player.m_localPlayer;
            bool rideContact = live && !this.resetRiderPose && this.IsRiding(player);
            if (rideContact)
                next = Vector3.MoveTowards(this.box.localPosition, next, 0.05f);
            Vector3 worldDelta = this.transform.TransformVector(next - this.box.localPosition);
            bool carry = rideContact && worldDelta.sqrMagnitude > 1e-8f;
            if (carry) {
                List<Player> riders = Passengers();
                if (this.PassengerPathBlocked(player, worldDelta, riders)) {
                    // Ask the mast owner to stop only when the rider's path is
                    // blocked while the crane is actually moving.
                    if (this.Live && Time.time >= this.riderStopAt && this.command != 0) {
                        this.riderStopAt = Time.time + 0.25f;
                        this.view.InvokeRPC(Rpc, 2);
                    }
                    return false;
                }
            }
            this.box.localPosition = next;
            this.boxCollider.enabled = live;
            this.leverCollider.enabled = live;
            if (carry) {
                // Native HoverSolidClosest only subtracts the delta when its
                // cached attach owner matches. The crane therefore owns the body
                // motion; Humanoid.Update then samples the final transform.
                player.GetComponent<Rigidbody>().position += worldDelta;
                GameAccess.Write(player, "m_lastAttachBody", null);
            }
            // A non-live pose marks the next live pose to snap without carrying.
            this.resetRiderPose = !live;
            return true;
        }

        // Require an actual vertical standing capsule, not merely proximity above
        // the crate. Its spherical ends give a sound lateral distance even for a
        // character rotated to face a non-horizontal ship pitch.
        private static bool PassengerCapsule(Player player, out CapsuleCollider capsule, out Vector3 first, out Vector3 second, out float radius)
        {
            capsule = player ? player.GetComponent<CapsuleCollider>() : null;
            first = second = Vector3.zero;
            radius = 0f;
            if (!capsule || capsule.direction != 1) return false;
            Vector3 scale = Abs(capsule.transform.lossyScale);
            radius = capsule.radius * Mathf.Max(scale.x, scale.z);
            float height = Mathf.Max(capsule.height * scale.y, radius * 2f);
            Vector3 center = capsule.transform.TransformPoint(capsule.center);
            first = center + Vector3.up * (height * 0.5f - radius);
            second = center - Vector3.up * (height * 0.5f - radius);
            return radius > 0.01f;
        }

        /// <summary>
        /// A player without a usable capsule counts as blocked. Otherwise the shrunk capsule is
        /// tested at its destination and swept along delta plus the skin.
        /// </summary>
        private bool PassengerPathBlocked(Player player, Vector3 delta, List<Player> riders)
        {
            CapsuleCollider capsule; Vector3 first, second; float radius;
            if (!PassengerCapsule(player, out capsule, out first, out second, out radius))
                return true;
            radius = Mathf.Max(0.01f, radius - RiderSkin);
            foreach (var collider in Physics.OverlapCapsule(first + delta, second + delta, radius, LiftCollisionMask, QueryTriggerInteraction.Ignore)) {
                if (PassengerObstacle(collider, player, riders)) return true;
            }
            float distance = delta.magnitude;
            if (distance > 0.00001f) {
                foreach (var hit in Physics.CapsuleCastAll(first, second, radius, delta / distance, distance + RiderSkin, LiftCollisionMask, QueryTriggerInteraction.Ignore)) {
                    if (PassengerObstacle(hit.collider, player, riders)) return true;
                }
            }
            return false;
        }

        private bool PassengerObstacle(Collider collider, Player rider, List<Player> riders)
        {
            // The crate itself, the rider's own colliders and the other riders do not block a
            // rider.
            if (!this.Obstacle(collider) || collider.transform.IsChildOf(rider.transform)) return false;
            return !PassengerCollider(collider, riders);
        }

        /// <summary>
        /// True when the collider belongs to any listed rider's hierarchy.
        /// </summary>
        private static bool PassengerCollider(Collider collider, List<Player> riders)
        {
            if (!collider) return false;
            foreach (Player rider in riders) {
                if (rider && collider.transform.IsChildOf(rider.transform)) return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Shared by the deck lever and the crate-top control. Held input is ignored, and alt raises.
    /// </summary>
    internal sealed class AirshipCraneHandle:MonoBehaviour,Hoverable,Interactable {
      [SerializeField] internal AirshipCrane Owner;

      public string GetHoverName() { return Owner&&transform.IsChildOf(Owner.CargoBox)?"Управление подъёмником":"Грузовой кран"; }
      public float GetHoverOffset() { return 0; }
      public string GetHoverText() { return !Owner?"":Owner.LeverHover(); }
      public bool Interact(Humanoid user,bool hold,bool alt) { return !hold&&Owner&&Owner.Request(user as Player,alt); }
      public bool UseItem(Humanoid user,ItemDrop.ItemData item) { return false; }
    }

    /// <summary>
    /// A plain use opens the cargo; alt asks to raise, like Shift on the lever.
    /// </summary>
    internal sealed class AirshipCraneCargoAccess:MonoBehaviour,Hoverable,Interactable {
      [SerializeField] internal AirshipCrane Owner;

      public string GetHoverName() { return "Подвесной грузовой ящик"; }
      public float GetHoverOffset() { return 0; }
      public string GetHoverText() {
        return !Owner?"":Localization.instance.Localize("Подвесной ящик — общий грузовой склад\n"
          +"[<color=yellow><b>$KEY_Use</b></color>] Открыть   [<color=yellow>Shift + $KEY_Use</color>] Поднимать\n"+Owner.Status);
      }
      public bool Interact(Humanoid user,bool hold,bool alt) {
        if(!hold&&Owner)return alt?Owner.Request(user as Player,true):Owner.OpenCargo(user as Player);
        return false;
      }
      public bool UseItem(Humanoid user,ItemDrop.ItemData item) { return false; }
    }

    /// <summary>
    /// The prefix widens the auto-close distance. The postfix and the finalizer both restore it,
    /// and the finalizer returns the same exception, so an error cannot leave it widened.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui),"UpdateContainer",typeof(Player))]
    internal static class AirshipCraneInventoryDistancePatch {
      private static void Prefix(InventoryGui __instance,Player __0,out float __state) {
        AirshipCrane.InventoryDistance(__instance,__0,out __state);
      }
      private static void Postfix(InventoryGui __instance,float __state) {
        AirshipCrane.RestoreInventoryDistance(__instance,__state);
      }
      private static Exception Finalizer(InventoryGui __instance,float __state,Exception __exception) {
        AirshipCrane.RestoreInventoryDistance(__instance,__state);return __exception;
      }
    }

    /// <summary>
    /// Edits only the caravan model's rigging mesh: it removes the built-in crate and the hanging
    /// rope below the sheave, and caps the cut rope ends.
    /// </summary>
    internal static class AirshipCraneGeometry {
      private static readonly Vector3 OldBoxMinimum=new Vector3(-7.47f,.24f,7.1f);
      private static readonly Vector3 OldBoxMaximum=new Vector3(-6f,1.88f,8.65f);

      /// <summary>
      /// Any other model or part returns its indices unchanged. The mesh must match exact triangle
      /// and vertex counts with a zero offset, or an exception is thrown.
      /// </summary>
      internal static int[] RenderIndices(string modelName,ModelPart part) {
        bool large=modelName=="caravan",lod=modelName=="caravan_lod1";
        if((!large&&!lod)||part.Name!="Rigging")return part.Indices;
        int triangles=part.Indices.Length/3,perimeter=lod?4:6,expectedBoxTriangles=lod?578:1370;
        if(triangles!=(lod?29516:65136)||part.Vertices.Length!=(lod?55687:139712)
          ||part.X!=0||part.Y!=0||part.Z!=0)
          throw new InvalidDataException("Caravan crane render selection requires its audited source geometry");
        // Values are triangle numbers. Each rope run has 42 segments of perimeter × 2 triangles;
        // triangles from segment 31 to the run's end are dropped, plus perimeter - 2 end-cap
        // triangles after it. Full model: 504 - 372 + 4 = 136 per run, 272 in all; LOD: 90 per
        // run, 180 in all.
        int[] ropeRuns=lod?new[]{16260,16600}:new[]{45168,45680};
        var hangingRope=new HashSet<int>();
        var sheaveCap=new List<int>();
        foreach(int run in ropeRuns) {
          int runIndex=run,runLength=42*perimeter*2,tail=perimeter-2;
          for(int index=runIndex+31*perimeter*2;index<runIndex+runLength;index++)hangingRope.Add(index);
          for(int index=runIndex+runLength+tail;index<runIndex+runLength+2*tail;index++)hangingRope.Add(index);
          int[] cap=new int[perimeter];
          for(int index=0;index<perimeter;index++) {
            // Takes the first vertex of every other triangle at the cut ring; each must be in slot
            // 10 and inside a small window at the sheave.
            int source=part.Indices[(runIndex+31*perimeter*2+index*2)*3];
            ModelVertex vertex=part.Vertices[source];
            if(vertex.Slot!=10||vertex.X<-7.1f||vertex.X>-6.95f||vertex.Y<4.1f||vertex.Y>4.27f||vertex.Z<7.8f||vertex.Z>7.95f)
              throw new InvalidDataException("Caravan crane rope cut is no longer at the fixed sheave");
            cap[index]=source;
          }
          // Fans the ring into perimeter - 2 triangles per run: 8 in all for the full model, 4 for
          // the LOD.
          for(int index=1;index<perimeter-1;index++){sheaveCap.Add(cap[0]);sheaveCap.Add(cap[index]);sheaveCap.Add(cap[index+1]);}
        }
        var selected=new List<int>(part.Indices.Length);int removedBoxTriangles=0;
        for(int triangle=0;triangle<triangles;triangle++) {
          int index=triangle*3;int a=part.Indices[index],b=part.Indices[index+1],c=part.Indices[index+2];
          // Every dropped rope triangle must have all three vertices in slot 10.
          if(hangingRope.Contains(triangle)) {
            if(part.Vertices[a].Slot!=10||part.Vertices[b].Slot!=10||part.Vertices[c].Slot!=10)
              throw new InvalidDataException("Caravan crane rope selection contains non-rope geometry");
            continue;
          }
          // A triangle is dropped only when all three vertices are strictly inside the box.
          if(InOldBox(part.Vertices[a])&&InOldBox(part.Vertices[b])&&InOldBox(part.Vertices[c])) {
            string key=part.Vertices[a].Slot.ToString();
            if(key!="4"&&key!="8"&&key!="10")
              throw new InvalidDataException("Caravan decorative crate selection contains an unexpected material");
            removedBoxTriangles++;continue;
          }
          selected.Add(a);selected.Add(b);selected.Add(c);
        }
        selected.AddRange(sheaveCap);
        // Expected totals: 65136 - 272 - 1370 + 8 = 63502 for the full model, and 29516 - 180 -
        // 578 + 4 = 28762 for the LOD.
        if(removedBoxTriangles!=expectedBoxTriangles||hangingRope.Count!=(lod?180:272)||sheaveCap.Count/3!=(lod?4:8)||selected.Count/3!=(lod?28762:63502))
          throw new InvalidDataException("Caravan decorative crate removal did not match its audited bounds and rope islands");
        Plugin.Log.LogInfo("CRANE RENDER FILTER "+modelName+"; part=Rigging; sourceTriangles="+triangles
          +"; removedBoxTriangles="+removedBoxTriangles+"; removedHangingRopeTriangles="+hangingRope.Count
          +"; addedSheaveCapTriangles="+sheaveCap.Count/3+"; renderedTriangles="+(selected.Count/3)
          +"; remaining authored crate triangles=0; fixed winch leg and sheave wrap preserved");
        return selected.ToArray();
      }

      /// <summary>
      /// Strict bounds, so a vertex lying exactly on a face is outside.
      /// </summary>
      private static bool InOldBox(ModelVertex vertex) {
        return vertex.X>OldBoxMinimum.x&&vertex.X<OldBoxMaximum.x
          &&vertex.Y>OldBoxMinimum.y&&vertex.Y<OldBoxMaximum.y
          &&vertex.Z>OldBoxMinimum.z&&vertex.Z<OldBoxMaximum.z;
      }
    }
}
