/*
 * Makes a floating ship fly. The network owner turns pilot input, hold modes, the anchor winch,
 * fuel burn and measured payload into a target velocity and a turn response, and AirshipDynamics
 * applies them on each physics step. Every peer reads the shared ZDO values to animate the visuals
 * and fill the pilot HUD. Start caches the components, turns gravity off on the body and its sync
 * component, registers three RPCs and loads state. Any exception in setup or in the frame loops
 * goes to Fail, which stops flight on that instance and puts back the saved body and sync
 * settings. Owner-only fields are written to "ma_"-prefixed ZDO keys by SaveState and read back by
 * LoadState when an instance becomes owner.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Airships.Core;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using Component = UnityEngine.Component;
using Stopwatch = System.Diagnostics.Stopwatch;
using Object = UnityEngine.Object;

namespace ValheimAirships
{
    public sealed class SkitaletsController : MonoBehaviour
    {
        /// <summary>
        /// Every ZDO key this controller reads or writes starts with this prefix, so a value saved
        /// by one owner is found under the same name by every other peer.
        /// </summary>
        private const string Prefix = "ma_";
        /// <summary>
        /// The fuel load now burning. Its kind, energy and original weight are saved to the ZDO,
        /// and the bunker refills it in FixedUpdate when it runs empty while the burner is
        /// energized.
        /// </summary>
        private readonly EnergyTank tank = new EnergyTank();
        /// <summary>
        /// Holds the smoothed rudder deflection and yaw rate. Step turns steering input into a turn
        /// response each physics step, and LoadState restores both values from the ZDO.
        /// </summary>
        private readonly ShipSteering rudder = new ShipSteering();
        /// <summary>
        /// Fuel kind the bunker loads first. Action 2 switches it between Coal and Wood.
        /// </summary>
        private FuelKind preference = FuelKind.Coal;
        /// <summary>
        /// Scratch sets that CalculatePayload clears and refills on each weighing. An animal or
        /// drop touched by several overlapping colliders is counted only once, and the character
        /// set is also passed to the animal transport.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<Character> weighedCharacters =
            new System.Collections.Generic.HashSet<Character>();
        private readonly System.Collections.Generic.HashSet<ItemDrop> weighedDrops =
            new System.Collections.Generic.HashSet<ItemDrop>();

        private ZNetView view;
        private Ship ship;
        private ShipControlls helm;
        private Rigidbody body;
        private ZSyncTransform sync;
        /// <summary>
        /// motionPrepared is set only after the original gravity, interpolation and sync values
        /// have been captured, so Fail restores them only when they hold real originals.
        /// </summary>
        private bool motionPrepared, originalSyncGravity, originalSyncBodyVelocity;
        private RigidbodyInterpolation originalInterpolation;
        private Container cargo;
        private AirshipBunker bunker;
        private WearNTear wear;
        private Bounds hullLocal;
        private AirshipDynamics flight;
        private AirshipHud instruments;
        private AirshipVisualRig visuals;
        /// <summary>
        /// Probe offsets in units of 0.65 times the hull half-extents: the keel centre plus the
        /// four corners.
        /// </summary>
        private static readonly Vector2[] SurfaceProbePoints = new Vector2[]
        {
            Vector2.zero,
            new Vector2(-1f, -1f),
            new Vector2(-1f, 1f),
            new Vector2(1f, -1f),
            new Vector2(1f, 1f)
        };
        /// <summary>
        /// ready means setup succeeded. lastOwner means owner state has been loaded for the current
        /// ownership. anchored means seated on solid support, while anchorDeployed means the cable
        /// is out or paying out. timedOut is set once input has been missing for more than 0.8 s.
        /// </summary>
        private bool ready, lastOwner, originalGravity, burner, anchored, anchorDeployed, failed, visualIssue, timedOut;
        /// <summary>
        /// lastPilot is the helm user recorded on the last accepted input or action.
        /// observedHelmUser is the helm user last seen by FixedUpdate, used to time the grace
        /// before a stale seat is cleared.
        /// </summary>
        private long lastPilot, observedHelmUser;
        private float helmGraceUntil;
        /// <summary>
        /// Box-overlap buffer for payload weighing. When a query fills all 256 slots, an allocating
        /// query replaces its results.
        /// </summary>
        private readonly Collider[] overlap = new Collider[256];
        /// <summary>
        /// Upper size of the reusable surface-hit buffer. At this size SurfaceRaycast switches to
        /// an allocating cast.
        /// </summary>
        private const int MaximumSurfaceHits = 4096;
        // Grow the reusable cast buffer on demand for topography outside the normal hull probe.
        private RaycastHit[] surfaceHits = new RaycastHit[64];
        /// <summary>
        /// lastCommand and lastImpact start at -100 s, so the input timeout and the one-second
        /// impact cooldown both count as already elapsed on the first frames.
        /// </summary>
        private float payload, lastCommand = -100f, lastImpact = -100f, throttle, steering, climb;
        private float localThrottle;
        /// <summary>
        /// 0 is manual flight. 1 holds course: it flies at holdThrottle, keeps holdAltitude and
        /// steers to holdHeading. 2 holds position: it has no forward throttle and steers back to
        /// holdPoint at holdAltitude and holdHeading.
        /// </summary>
        private int holdMode;
        private float holdThrottle, holdAltitude, holdHeading;
        /// <summary>
        /// Next times at which input is sent (every 0.15 s), state is saved (every 0.25 s) and
        /// payload is weighed (every 0.5 s).
        /// </summary>
        private float sendAt, saveAt, weighAt;
        private Vector3 anchorPoint;
        private Vector3 holdPoint;
        /// <summary>
        /// Target cable length from the socket to the anchor point. anchorPayout is the cable
        /// actually out, which the winch moves toward this value while deployed and toward zero
        /// otherwise.
        /// </summary>
        private float cableLength;
        private float anchorPayout;
        /// <summary>
        /// Shared network record of this ship. It is only meaningful while view is valid, which
        /// every caller checks first or implies through ready.
        /// </summary>
        private ZDO Data { get { return view.GetZDO(); } }
        // Saved winch endpoints are clamped by each deployed airship's own limit.
        private float RestoredAnchorLength(float saved)
        {
            // Each saved cable value passes through AnchorRules.RestoreLength with this ship's
            // MaxAnchorCable, so the owner, the HUD and the visuals all read the same lengths.
            return (float)AnchorRules.RestoreLength(saved, MaxAnchorCable);
        }
        private float MaxAnchorCable { get { return definition.AnchorCableLength; } }
        private bool craneParking;
        private float craneNoticeAt;
        /// <summary>
        /// Seated, with the cable paid out to within 0.03 m of its target. For example, with a 12 m
        /// cable the ship is ready from a payout of 11.97 m. Only then are the tether correction
        /// and the wind drift at anchor applied.
        /// </summary>
        private bool AnchorReady
        {
            get { return anchored && anchorPayout >= cableLength - 0.03f; }
        }
        private Vector3 AnchorSocket
        {
            get
            {
                // World point at the top centre of the hull plus an offset:
                // CaravanLayout.AnchorSocket for large ships, otherwise a fixed (1.35, 0.45, 1.4).
                // Anchor casts, the cable visuals and the tether all start here.
                return transform.TransformPoint(new Vector3(hullLocal.center.x, hullLocal.max.y, hullLocal.center.z) + (definition.Large ? CaravanLayout.AnchorSocket : new Vector3(1.35f, 0.45f, 1.4f)));
            }
        }
        private float[] visualEngineHealth;
        private AirshipDefinition definition;
        private Airships.Core.FlightSpec Spec { get { return definition.Spec; } }
        /// <summary>
        /// True only after setup finished and no later exception has reached Fail.
        /// </summary>
        public bool OverridesShipPhysics { get { return ready && !failed; } }
        public bool Stationary
        {
            get
            {
                // Built from ZDO values so that any peer can evaluate it, not only the owner. It
                // needs synced settings, less than 0.5 m/s, the burner off and a surface within
                // 0.3 m. Over open water the anchor must also be seated with its cable fully out.
                if (!OverridesShipPhysics || !Plugin.BalanceReady ||
                    !body || body.velocity.magnitude >= 0.5f ||
                    Data.GetBool(Prefix + "burner", false)) return false;
                Vector3 surface; bool water;
                return ProbeSurface(out surface, out water) <= 0.3f &&
                    (!water || (Data.GetBool(Prefix + "anchor", false) &&
                        RestoredAnchorLength(Data.GetFloat(Prefix + "anchor_payout", 0f)) >= RestoredAnchorLength(Data.GetFloat(Prefix + "cable_length", MaxAnchorCable)) - 0.03f));
            }
        }
        internal bool HasBurningFuel
        {
            get
            {
                // The owner reads its live tank after loading state. Other peers fall back to the
                // last energy value saved to the ZDO.
                EnsureOwnerState();
                return view.IsOwner() ? tank.Energy > 0 : Data.GetFloat(Prefix + "energy", 0f) > 0f;
            }
        }
        internal bool CanRemove
        {
            get
            {
                AirshipAnimalTransport transport = GetComponentInChildren<AirshipAnimalTransport>(true);
                // Removal needs every store to be empty: stationary, empty bunker, no burning
                // fuel, no cargo and no transported animals.
                return Stationary && bunker.Empty && !HasBurningFuel &&
                    cargo.GetInventory().NrOfItems() == 0 &&
                    (!transport || !transport.HasAnimals);
            }
        }
        /// <summary>
        /// Falls back to level 2 while the definition is not yet resolved.
        /// </summary>
        internal int ForgeLevel { get { return definition != null ? definition.ForgeLevel : 2; } }
        private void Start()
        {
            // Setup runs in three timed phases (controller, visuals, dynamics), and
            // LogInitialization reports how long each one took.
            long begun = Stopwatch.GetTimestamp();
            try
            {
                definition = AirshipDefinition.For(gameObject);
                visualEngineHealth = new float[Spec.Engines];
                view = GetComponent<ZNetView>();
                ship = GetComponent<Ship>();
                // Without a float collider the hull cannot be measured, so the component stays
                // inactive with ready false and logs nothing.
                if (!ship || !ship.m_floatCollider) return;
                AirshipGeometry.HideInheritedVisuals(gameObject);
                hullLocal = PrototypeVisuals.HullBounds(transform, ship.m_floatCollider);

                // An invalid view marks a placement preview. It gets visuals only, and no RPCs,
                // state or physics.
                if (!view || !view.IsValid())
                {
                    try
                    {
                        visuals = PrototypeVisuals.Create(transform, hullLocal, definition);
                        // Preview instances have no network owner and never
                        // feed physics. Disable colliders explicitly so collision
                        // proxies cannot intercept placement rays or attach checks.
                        foreach (Collider collider in visuals.GetComponentsInChildren<Collider>()) collider.enabled = false;
                    }
                    catch (Exception ex)
                    {
                        PrototypeVisuals.Discard(transform);
                        Plugin.Log.LogWarning("Airship preview unavailable: " + ex.Message);
                    }
                    return;
                }
                body = GetComponent<Rigidbody>();
                cargo = GetComponentInChildren<Container>(true);
                bunker = GetComponent<AirshipBunker>();
                helm = GetComponentInChildren<ShipControlls>(true);
                wear = GetComponent<WearNTear>();
                // Any missing runtime component is treated as a setup failure and goes to Fail
                // through the catch below.
                if (!body || !ship.m_floatCollider || !cargo || !bunker || !helm || !wear)
                    throw new InvalidOperationException("Missing ship runtime components");
                // The originals are captured before anything changes, so Fail can put the body and
                // the sync component back as they were.
                originalGravity = body.useGravity;
                originalInterpolation = body.interpolation;
                sync = GetComponent<ZSyncTransform>();
                if (sync)
                {
                    originalSyncGravity = GameAccess.Read<bool>(sync, "m_useGravity");
                    originalSyncBodyVelocity = sync.m_syncBodyVelocity;
                    // Velocity sync is forced on, and gravity is turned off in both the body and
                    // the sync component, so that vertical motion comes only from the controller's
                    // dynamics.
                    sync.m_syncBodyVelocity = true;
                    GameAccess.Write(sync, "m_useGravity", false);
                }
                motionPrepared = true;

                body.useGravity = false;
                body.interpolation = RigidbodyInterpolation.Interpolate;
                hullLocal = PrototypeVisuals.HullBounds(transform, ship.m_floatCollider);
                // These names must match the InvokeRPC calls in Update and RequestPartsRepair.
                view.Register<float, float, float>("MA_FlightInput", OnInput);
                view.Register<int>("MA_FlightAction", OnAction);
                view.Register<long>("MA_RepairParts", OnPartsRepair);
                bunker.Initialize();
                // LoadState reads the body and the view, so it runs after they are cached and
                // before ready lets the frame loops start.
                LoadState();
                ready = true;
                // FixedUpdate sets this hull health again on each owner physics step, so the
                // owner's hull stays at the spec value while the envelope and engines take damage
                // through the part-health keys.
                wear.m_health = (float)Spec.HullHealth;
                Plugin.Log.LogInfo(definition.Name + " controller ready; hull " + hullLocal.size + "; engines " + Spec.Engines);
            }
            catch (Exception ex) { Fail(ex); }
            long controllerReady = Stopwatch.GetTimestamp();

            // A failed setup still logs its timing when it got as far as a valid network view. The
            // later phases are reported as zero-length.
            if (!ready)
            {
                if (definition != null && view && view.IsValid()) LogInitialization(begun, controllerReady, controllerReady, controllerReady);
                return;
            }
            // A visuals failure does not stop flight. It only sets visualIssue, which the HUD
            // reports, and leaves HandleDamage with no part map.
            try { visuals = PrototypeVisuals.Create(transform, hullLocal, definition); }
            catch (Exception ex)
            {
                visualIssue = true;
                PrototypeVisuals.Discard(transform);
                Plugin.Log.LogWarning(definition.Name + " visuals unavailable; controls remain active. " + ex);
            }
            long visualsReady = Stopwatch.GetTimestamp();
            try
            {
                // A dynamics failure is fatal through Fail. The log line that follows then reports
                // physicsReady=false.
                flight = new AirshipDynamics(body, transform, hullLocal, definition.Large);
            }
            catch (Exception ex) { Fail(ex); }
            LogInitialization(begun, controllerReady, visualsReady, Stopwatch.GetTimestamp());
        }
        private void LogInitialization(long started, long controllerReady, long visualsReady, long finished)
        {
            // The role comes from the network instance: guest on clients; dedicated on dedicated
            // servers; headless-server without a graphics device; otherwise listen or local,
            // depending on whether the server is open.
            ZNet network = ZNet.instance; string role = "unknown";
            if (network)
            {
                if (!network.IsServer()) role = "guest";
                else if (network.IsDedicated()) role = "dedicated";
                else if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) role = "headless-server";
                else role = ZNet.IsOpenServer() ? "listen" : "local";
            }
            // Converts stopwatch ticks to milliseconds. For example, at a frequency of 10,000,000
            // ticks per second each tick is 0.0001 ms, so 25,000 ticks print as 2.50.
            double millisecondsPerTick = 1000.0 / Stopwatch.Frequency;
            string elapsed = FormattableString.Invariant(
                $"controllerMs={(controllerReady - started) * millisecondsPerTick:F2}; visualMs={(visualsReady - controllerReady) * millisecondsPerTick:F2}; dynamicsMs={(finished - visualsReady) * millisecondsPerTick:F2}; totalMs={(finished - started) * millisecondsPerTick:F2}");
            Plugin.Log.LogInfo(
                $"AIRSHIP INIT utc={DateTime.UtcNow:O}; type={(definition.Large ? "Caravan" : "Skitalets")}; " +
                $"role={role}; owner={view && view.IsOwner()}; physicsReady={OverridesShipPhysics}; " +
                $"visualsReady={visuals && !visualIssue}; {elapsed}");
        }
        private void Fail(Exception e)
        {
            // Clearing ready and setting failed makes OverridesShipPhysics false, so Update,
            // FixedUpdate and LateUpdate stop driving the ship on this instance. The dynamics
            // object is disposed so that it stops stepping.
            failed = true; ready = false;
            if (flight != null) { flight.Dispose(); flight = null; }
            if (motionPrepared)
            {
                if (body) { body.useGravity = originalGravity; body.interpolation = originalInterpolation; }
                if (sync) { GameAccess.Write(sync, "m_useGravity", originalSyncGravity); sync.m_syncBodyVelocity = originalSyncBodyVelocity; }
            }
            Plugin.Log.LogError("Airship flight disabled on this instance. " + e);
        }
        private void LoadState()
        {
            // Reads the owner's working state from the ZDO, with defaults for keys that have never
            // been written.
            burner = Data.GetBool(Prefix + "burner", false);
            anchored = Data.GetBool(Prefix + "anchor", false);
            // Data without an anchor_deployed key treats a seated anchor as deployed.
            anchorDeployed = Data.GetBool(Prefix + "anchor_deployed", anchored);
            anchorPoint = Data.GetVec3(Prefix + "anchor_point", transform.position);
            cableLength = RestoredAnchorLength(Data.GetFloat(Prefix + "cable_length", 0f));
            anchorPayout = RestoredAnchorLength(Data.GetFloat(Prefix + "anchor_payout", 0f));
            // A missing version key reads as 0. SaveState always writes version 2, so this re-seat
            // runs only for anchors saved without a version.
            if (anchored && Data.GetInt(Prefix + "anchor_version", 0) == 0)
            {
                // Unversioned anchors are re-seated against the current surface.
                anchored = TryAnchorPoint(out anchorPoint, out cableLength);
                anchorDeployed = anchored;
                anchorPayout = anchored ? cableLength : 0f;
            }
            // Any stored value other than Wood becomes Coal.
            preference = Data.GetInt(Prefix + "preferred", (int)FuelKind.Coal) == (int)FuelKind.Wood ? FuelKind.Wood : FuelKind.Coal;
            tank.Restore((FuelKind)Data.GetInt(Prefix + "fuel_kind", (int)FuelKind.None), Data.GetFloat(Prefix + "energy", 0f), Data.GetFloat(Prefix + "fuel_weight", 0f));
            // Out-of-range hold modes are clamped into 0 to 2.
            holdMode = Mathf.Clamp(Data.GetInt(Prefix + "hold_mode", 0), 0, 2);
            holdHeading = Data.GetFloat(Prefix + "hold_heading", body.rotation.eulerAngles.y);
            // Spin is restored only on an owner with a dynamic body. Non-finite vectors are
            // skipped, and finite ones are capped at 1.5 rad/s.
            if (view.IsOwner() && !body.isKinematic)
            {
                Vector3 spin = Data.GetVec3(Prefix + "angular_velocity", body.angularVelocity);
                if (Rules.Finite(spin.x) && Rules.Finite(spin.y) && Rules.Finite(spin.z))
                    body.angularVelocity = Vector3.ClampMagnitude(spin, 1.5f);
            }
            holdPoint = Data.GetVec3(Prefix + "hold_point", transform.position);
            holdAltitude = Data.GetFloat(Prefix + "hold_altitude", Altitude());
            holdThrottle = Mathf.Clamp(Data.GetFloat(Prefix + "hold_throttle", 0f), -0.25f, 1f);
            lastPilot = Data.GetLong(Prefix + "last_pilot", 0L);
            // Transient input is cleared so a new owner does not act on stale commands. With
            // lastCommand at -100, the first FixedUpdate times out at once, and in manual mode it
            // records the current altitude to hold.
            throttle = steering = climb = 0f; lastCommand = -100f; timedOut = false;
            rudder.Restore(Data.GetFloat(Prefix + "rudder", 0f), Data.GetFloat(Prefix + "yaw_rate", 0f), Spec.TurnRate);
        }
        private void SaveState()
        {
            // Only the owner writes. Non-owners keep the values the owner last wrote.
            if (!view || !view.IsValid() || !view.IsOwner()) return;
            Data.Set(Prefix + "burner", burner); Data.Set(Prefix + "anchor", anchored);
            Data.Set(Prefix + "anchor_point", anchorPoint); Data.Set(Prefix + "cable_length", cableLength);
            Data.Set(Prefix + "anchor_payout", anchorPayout);
            Data.Set(Prefix + "anchor_version", 2); Data.Set(Prefix + "anchor_deployed", anchorDeployed);
            Data.Set(Prefix + "preferred", (int)preference); Data.Set(Prefix + "fuel_kind", (int)tank.Kind);
            Data.Set(Prefix + "energy", (float)tank.Energy); Data.Set(Prefix + "fuel_weight", (float)tank.OriginalWeight);
            // "throttle" stores the effective throttle: 0 in position hold, holdThrottle in course
            // hold, otherwise manual throttle. This is what the HUD and the engine visuals show.
            Data.Set(Prefix + "payload", payload); Data.Set(Prefix + "throttle", holdMode == 2 ? 0f : holdMode == 1 ? holdThrottle : throttle);
            Data.Set(Prefix + "steering", (float)rudder.Rudder);
            Data.Set(Prefix + "climb", climb);
            // The input indicator reads zero during holds and after the input timeout, when the
            // rudder is not following the pilot's keys.
            Data.Set(Prefix + "rudder_input", holdMode == 0 && !timedOut ? steering : 0f);
            Data.Set(Prefix + "rudder", (float)rudder.Rudder);
            Data.Set(Prefix + "yaw_rate", (float)rudder.YawRate);
            Data.Set(Prefix + "hold_mode", holdMode);
            Data.Set(Prefix + "hold_point", holdPoint);
            Data.Set(Prefix + "hold_altitude", holdAltitude);
            Data.Set(Prefix + "hold_throttle", holdThrottle);
            Data.Set(Prefix + "hold_heading", holdHeading);
            Data.Set(Prefix + "angular_velocity", body.angularVelocity);
            Data.Set(Prefix + "last_pilot", lastPilot);
        }
        internal void EnsureOwnerState()
        {
            // Loads the ZDO state once per ownership period. RefreshOwnership and the non-owner
            // branch of FixedUpdate clear lastOwner, so the next time this instance gains
            // ownership it loads again.
            if (!ready || !view || !view.IsValid() || !view.IsOwner() || lastOwner) return;
            LoadState();
            lastOwner = true;
        }

        internal void SaveBeforeOwnerTransfer()
        {
            // Loading first ensures SaveState writes real owner values rather than fields left
            // over from earlier.
            EnsureOwnerState();
            SaveState();
        }
        internal void RefreshOwnership()
        {
            // Marks the loaded state stale after ownership moves elsewhere.
            if (view && view.IsValid() && !view.IsOwner()) lastOwner = false;
        }
        private void OnInput(long sender, float forward, float turn, float vertical)
        {
            // Input is accepted only on the owner, after settings are synced, and from a sender
            // that GameAccess recognizes as this ship's pilot. A message with any non-finite axis
            // is dropped whole.
            if (!ready || !view.IsOwner() || !Plugin.BalanceReady || !GameAccess.ValidPilotSender(this, sender)) return;
            EnsureOwnerState();
            if (!Rules.Finite(forward) || !Rules.Finite(turn) || !Rules.Finite(vertical)) return;
            AirshipCrane crane = AirshipCrane.For(transform);
            // While crane cargo is lowered, every axis is zeroed but the command still counts as
            // input, so it refreshes lastCommand and does not let the ship time out.
            if (crane && crane.HasLoweredCargo)
            {
                // While crane cargo is lowered all flight commands are ignored.
                if (Mathf.Abs(forward) > 0.01f || Mathf.Abs(turn) > 0.01f ||
                    Mathf.Abs(vertical) > 0.01f)
                {
                    if (Time.time >= craneNoticeAt)
                    {
                        // The notice goes only to the sender, at most once every 3 seconds.
                        view.InvokeRPC(sender, "MA_CraneNotice", "Поднимите груз крана перед полётом");
                        craneNoticeAt = Time.time + 3f;
                    }
                }
                forward = turn = vertical = 0f;
            }
            // Turning ends any hold. Forward input ends only position hold; course hold instead
            // takes the new throttle as its holdThrottle below.
            if (holdMode != 0 && (Mathf.Abs(turn) > 0.01f || (holdMode == 2 && Mathf.Abs(forward) > 0.01f)))
            {
                holdMode = 0;
                holdAltitude = Altitude();
                Data.Set(Prefix + "hold_mode", 0);
            }
            // Reverse is capped at a quarter of full throttle: the forward range is -0.25 to 1.
            throttle = Mathf.Clamp(forward, -0.25f, 1f);
            steering = Mathf.Clamp(turn, -1f, 1f);
            climb = Mathf.Clamp(vertical, -1f, 1f);
            lastCommand = Time.time;
            timedOut = false;
            // The pilot is taken from the helm's current user, not from the RPC sender.
            lastPilot = helm.GetUser();
            if (holdMode == 1) holdThrottle = throttle;
            // Climb or descent input re-records the altitude, so releasing the key holds the new
            // height.
            if (climb != 0f) holdAltitude = Altitude();
        }
        private void OnAction(long sender, int action)
        {
            // Action codes: 0 burner, 1 anchor, 2 preferred fuel, 3 course hold, 4 position hold.
            // Each accepted action is saved at once at the end.
            if (!ready || !view.IsOwner() || !Plugin.BalanceReady || !GameAccess.ValidPilotSender(this, sender)) return;
            EnsureOwnerState();
            lastPilot = helm.GetUser();
            if (action == 0)
            {
                burner = !burner;
                // Turning the burner off zeroes every throttle, so re-lighting it does not restart
                // at the old speed.
                if (!burner) throttle = holdThrottle = localThrottle = 0f;
                Plugin.Log.LogInfo(definition.Name + " burner " + (burner ? "ON" : "OFF") + " (accepted by owner).");
            }
            else if (action == 1)
            {
                // Retracting needs only the flags cleared. FixedUpdate then winches the payout
                // back to zero and posts the raised notice.
                if (anchorDeployed)
                {
                    anchorDeployed = anchored = false;
                    AnchorNotice("Якорь поднимается");
                }
                else if (body.velocity.magnitude >= 0.5f)
                {
                    // The anchor can be dropped only below 0.5 m/s, the same limit Stationary
                    // uses.
                    AnchorNotice("Для якоря остановитесь: скорость должна быть ниже 0,5 м/с");
                }
                else
                {
                    Vector3 eye; float length;
                    if (TryAnchorPoint(out eye, out length))
                    {
                        anchorPoint = eye; cableLength = length;
                        // Seating the anchor cancels any hold mode and zeroes throttle, the pilot's
                        // set throttle too (the helm's user owns the ship), or its next input restores it.
                        anchorDeployed = anchored = true; holdMode = 0; throttle = holdThrottle = localThrottle = 0f;
                        AnchorNotice("Якорь опускается");
                    }
                    else
                    {
                        // No solid support in reach: pay out the full cable without securing the ship.
                        anchorDeployed = true; anchored = false;
                        cableLength = MaxAnchorCable;
                        // Here the anchor point hangs straight below the socket at full cable
                        // length. Because anchored is false, the tether correction and the
                        // anchored velocity rules are not applied.
                        anchorPoint = AnchorSocket + Vector3.down * cableLength;
                        AnchorNotice("Якорь опускается на " + cableLength.ToString("0.#") + " м; без твёрдой опоры корабль не закреплён");
                    }
                }
            }
            else if (action == 2) preference = preference == FuelKind.Coal ? FuelKind.Wood : FuelKind.Coal;
            else if (action == 3 || action == 4)
            {
                // Example: in course hold (1), pressing 3 returns to manual (0), and pressing 4
                // switches to position hold (2). From manual, 3 gives 1 and 4 gives 2.
                int requested = action == 3 ? 1 : 2;
                // Pressing the active hold's key again returns to manual. Either way the point,
                // altitude, throttle and heading are re-recorded. Position hold zeroes throttle, the
                // pilot's set throttle too, or its next input leaves the hold.
                holdMode = holdMode == requested ? 0 : requested;
                holdPoint = transform.position; holdAltitude = Altitude();
                holdThrottle = throttle; holdHeading = body.rotation.eulerAngles.y;
                if (holdMode == 2) throttle = localThrottle = 0f;
            }
            SaveState();
        }
        private void Update()
        {
            // Runs on every peer. It handles local keys for the local pilot and animates visuals
            // from the ZDO for everyone.
            if (!ready || !view.IsValid()) return;
            try
            {
                // A local player who still has the helm as doodad controller but is no longer at
                // its attach point has control stopped.
                bool pilot = GameAccess.LocalPiloting(this);
                Player localPlayer = Player.m_localPlayer;
                if (!pilot && localPlayer && ReferenceEquals(localPlayer.GetDoodadController(), helm) &&
                    !GameAccess.AttachedAt(localPlayer, helm.m_attachPoint, helm.m_attachAnimation))
                    localPlayer.StopDoodadControl();
                // Text, menus, console, chat, bunker and inventory must never command
                // the ship. Sending a zero vector is deliberate so input is released.
                bool modal = TextInput.IsVisible() || Menu.IsVisible() || Console.IsVisible() ||
                    (Chat.instance && Chat.instance.HasFocus()) || AirshipBunker.IsOpen;
                // Inventory alone blocks turning, climbing and the action keys but keeps throttle.
                // The modal screens also force the sent throttle to zero.
                bool suppressFlight = InventoryGui.IsVisible() || modal;
                Player player = Player.m_localPlayer;
                // The bunker key closes this ship's open bunker, or opens it for a player on deck
                // when no suppressing screen is up.
                if (ReferenceEquals(AirshipBunker.Active, bunker) && Input.GetKeyDown(Plugin.BunkerKey.Value))
                    bunker.Close();
                else if (!suppressFlight && player && IsOnDeck(player.transform.position) &&
                    Input.GetKeyDown(Plugin.BunkerKey.Value))
                    bunker.RequestOpen();
                if (pilot && !suppressFlight && Plugin.BalanceReady)
                {
                    // Throttle changes in steps of 0.25 within -0.25 to 1. For example, from 0 one
                    // step down gives -0.25 and further presses stay there, while five steps up
                    // from -0.25 reach 1.
                    if (Input.GetKeyDown(Plugin.ThrottleUpKey.Value))
                        localThrottle = Mathf.Clamp(localThrottle + 0.25f, -0.25f, 1f);
                    if (Input.GetKeyDown(Plugin.ThrottleDownKey.Value))
                        localThrottle = Mathf.Clamp(localThrottle - 0.25f, -0.25f, 1f);
                    if (Input.GetKeyDown(Plugin.BurnerKey.Value)) view.InvokeRPC("MA_FlightAction", 0);
                    if (Input.GetKeyDown(Plugin.AnchorKey.Value)) view.InvokeRPC("MA_FlightAction", 1);
                    if (Input.GetKeyDown(Plugin.FuelKey.Value)) view.InvokeRPC("MA_FlightAction", 2);
                    if (Input.GetKeyDown(Plugin.HoldCourseKey.Value)) view.InvokeRPC("MA_FlightAction", 3);
                    if (Input.GetKeyDown(Plugin.HoldPositionKey.Value)) view.InvokeRPC("MA_FlightAction", 4);
                }
                // Input is sent every 0.15 s even when it is all zero. Those repeats keep the
                // owner's 0.8 s timeout from zeroing the controls while the pilot is at the helm.
                if (pilot && Time.time >= sendAt && Plugin.BalanceReady)
                {
                    AirshipCrane crane = AirshipCrane.For(transform);
                    if (crane && crane.HasLoweredCargo) localThrottle = 0f;
                    // Right minus left, so holding both keys gives 0. The same applies to up and
                    // down below.
                    float turning = suppressFlight ? 0f :
                        (Input.GetKey(Plugin.RightKey.Value) ? 1f : 0f) -
                        (Input.GetKey(Plugin.LeftKey.Value) ? 1f : 0f);
                    float vertical = suppressFlight ? 0f :
                        (Input.GetKey(Plugin.UpKey.Value) ? 1f : 0f) -
                        (Input.GetKey(Plugin.DownKey.Value) ? 1f : 0f);
                    view.InvokeRPC("MA_FlightInput", modal ? 0f : localThrottle, turning, vertical);
                    sendAt = Time.time + 0.15f;
                }
                // Leaving the helm drops the local throttle, so the next time the pilot takes the
                // helm it starts from zero.
                if (!pilot) localThrottle = 0f;
                if (visuals)
                {
                    // Engines are parts 1 to Engines, and part 0 is the envelope. Each value is a
                    // 0 to 1 fraction of EngineHealth.
                    for (int p = 0; p < visualEngineHealth.Length; p++) visualEngineHealth[p] = PartHealth(p + 1) / (float)Spec.EngineHealth;
                    // Everything passed to the visuals comes from the ZDO, so all peers animate
                    // the same burner, throttle, rudder, engines and anchor cable.
                    visuals.Animate(Data.GetBool(Prefix + "burner", false) && Data.GetFloat(Prefix + "energy", 0f) > 0f,
                    Data.GetFloat(Prefix + "throttle", 0f), Data.GetFloat(Prefix + "steering", 0f), visualEngineHealth,
                    RestoredAnchorLength(Data.GetFloat(Prefix + "anchor_payout", 0f)), Data.GetBool(Prefix + "anchor", false),
                    Data.GetBool(Prefix + "anchor_deployed", Data.GetBool(Prefix + "anchor", false)), RestoredAnchorLength(Data.GetFloat(Prefix + "cable_length", 0f)), AnchorSocket,
                    Data.GetVec3(Prefix + "anchor_point", transform.position),
                    Data.GetFloat(Prefix + "climb", 0f));
                }
            }
            catch (Exception ex) { Fail(ex); }
        }
        private void FixedUpdate()
        {
            // Owner-only step. In order it handles crane parking, the winch, weighing, input
            // timeout, pilot loss, vertical command, fuel burn, horizontal target, tether, rudder,
            // the dynamics step and the periodic save.
            if (!OverridesShipPhysics || !view || !view.IsValid()) return;
            try
            {
                // Non-owners skip physics and mark their loaded state stale.
                if (!view.IsOwner()) { lastOwner = false; return; }
                if (!Plugin.BalanceReady)
                {
                    // Before host synchronization the hull stays inert.
                    body.useGravity = false;
                    body.velocity = Vector3.zero;
                    return;
                }
                EnsureOwnerState();
                // Gravity is turned off again on each step, and hull health is set back to the
                // spec value.
                body.useGravity = false; wear.m_health = (float)Spec.HullHealth;
                AirshipCrane crane = AirshipCrane.For(transform);
                bool cargoLifting = crane && crane.HasLoweredCargo;
                // While crane cargo is lowered the ship is forced into position hold with all
                // inputs zero. The park point is recorded only on the first such step, which the
                // previous craneParking value detects.
                if (cargoLifting)
                {
                    if (!craneParking)
                    {
                        // Park at the position, altitude and heading where the cargo was lowered.
                        holdPoint = transform.position;
                        holdAltitude = Altitude();
                        holdHeading = body.rotation.eulerAngles.y;
                    }
                    holdMode = 2;
                    throttle = holdThrottle = steering = climb = 0f;
                }
                craneParking = cargoLifting;
                float previousPayout = anchorPayout;
                // The winch moves the payout by WinchSpeed times the step length toward the cable
                // length when deployed, or toward zero when retracting.
                anchorPayout = Mathf.MoveTowards(anchorPayout, anchorDeployed ? cableLength : 0f, (float)AnchorRules.WinchSpeed * Time.fixedDeltaTime);
                // Each notice fires once, on the step where the payout crosses its end.
                if (anchorDeployed && previousPayout < cableLength && anchorPayout >= cableLength)
                {
                    AnchorNotice(anchored ? "Якорь на опоре"
                                          : "Якорь висит на " + cableLength.ToString("0.#") + " м; корабль не закреплён");
                }
                if (!anchorDeployed && previousPayout > 0f && anchorPayout == 0f)
                    AnchorNotice("Якорь поднят");
                if (Time.time >= weighAt) { payload = CalculatePayload(); weighAt = Time.time + 0.5f; }
                // 0.8 s is about five missed input sends. Controls zero, and on the first timeout
                // step manual mode records the current altitude to hold.
                if (Time.time - lastCommand > 0.8f)
                {
                    throttle = steering = climb = 0f;
                    if (!timedOut) { if (holdMode == 0) holdAltitude = Altitude(); timedOut = true; }
                }
                // A recorded pilot who is no longer at the helm puts a manually flown ship into
                // position hold where it is. An existing hold is kept.
                if (lastPilot != 0L && !PilotStillAttached())
                {
                    // A pilot who left the helm leaves the ship holding its position.
                    if (holdMode == 0)
                    {
                        holdMode = 2; holdPoint = transform.position; holdAltitude = Altitude();
                        holdHeading = body.rotation.eulerAngles.y;
                    }
                    throttle = steering = climb = 0f; lastPilot = 0L;
                }
                // Each change of helm user starts a 2 s grace. After it, a user not seated at the
                // helm is cleared from the ZDO so the helm is free again.
                long user = helm.GetUser(); if (user != observedHelmUser)
                {
                    // A newly observed helm user gets a short grace before a stale seat is cleared.
                    observedHelmUser = user; helmGraceUntil = Time.time + 2f;
                }
                if (user != 0 && Time.time > helmGraceUntil && !PilotAttached(user))
                {
                    Data.Set(ZDOVars.s_user, 0L);
                    observedHelmUser = 0L;
                }
                bool overWater;
                // On the surface means within 0.3 m of ground or sea below the keel.
                bool onSurface = ProbeSurface(out _, out overWater) <= 0.3f;
                float upward = climb;
                // Without climb input, hold modes and lost input keep the recorded altitude.
                if (climb == 0f && (holdMode != 0 || timedOut))
                    upward = Mathf.Clamp((holdAltitude - Altitude()) * 0.5f, -1f, 1f);
                // Fuel burns only when airborne or climbing off the surface. A ship resting with
                // the burner on uses nothing.
                bool energized = burner && (!onSurface || upward > 0.01f);
                if (energized && tank.Energy <= 0 && bunker.LoadFuel(tank, preference)) SaveState();
                // The anchor and position hold both remove forward throttle. Course hold uses its
                // recorded throttle.
                float forward = anchored ? 0f : (holdMode == 2 ? 0f : (holdMode == 1 ? holdThrottle : throttle));
                Envelope envelope = Rules.Evaluate(Spec, payload, tank.Kind, forward, upward);
                float health = PartHealth(0) / (float)Spec.EnvelopeHealth, liftFactor = (float)Rules.LiftFactor(health);
                // Envelope damage lowers the ceiling: a lift factor of 1 keeps the full ceiling,
                // and 0 halves it.
                double ceiling = envelope.Ceiling * (0.5 + 0.5 * liftFactor);
                float burn = 0f;
                if (energized && tank.Energy > 0)
                {
                    // EnergyRate is divided by 60, so it is treated as a per-minute rate. Position
                    // hold costs 25% more. For example, a rate of 6 over a 0.02 s step requests
                    // 0.002.
                    double requested = envelope.EnergyRate * (holdMode == 2 ? 1.25 : 1.0) * Time.fixedDeltaTime / 60.0;
                    // burn is the share of the request the tank delivered, so a nearly empty tank
                    // scales lift and thrust down for that step.
                    burn = requested > 0 ? (float)(tank.Consume(requested) / requested) : 0f;
                    SaveState();
                }
                float vertical;
                // No lift, no fuel, overload or a ruined envelope gives the emergency descent.
                // Well above the ceiling the ship sinks at 0.6. At the ceiling, climbing stops.
                // Otherwise climb scales with burn and lift, and descent uses the spec speed.
                if (!energized || burn == 0f || envelope.Overloaded || liftFactor == 0f)
                    vertical = onSurface ? 0f : -(float)Rules.EmergencyDescent(health);
                else if (Altitude() > ceiling + 0.5) vertical = onSurface ? 0f : -0.6f;
                else if (upward > 0f && Altitude() >= ceiling) vertical = 0f;
                else vertical = upward >= 0f ? upward * (float)envelope.AscentSpeed * burn * liftFactor : upward * (float)Spec.DescentSpeed;

                // The second engine's health counts only on two-engine ships.
                float enginePower = (float)Rules.EnginePower(Spec.Engines, PartHealth(1) / Spec.EngineHealth,
                    Spec.Engines == 2 ? PartHealth(2) / Spec.EngineHealth : 0.0);
                Vector3 forwardVector = Vector3.ProjectOnPlane(transform.forward, Vector3.up).normalized;
                Vector3 desired = forwardVector * (energized ? forward * (float)envelope.ForwardSpeed * burn * enginePower : 0f);
                if (!onSurface && !anchored)
                {
                    Vector3 wind = EnvMan.instance ? EnvMan.instance.GetWindDir() * EnvMan.instance.GetWindIntensity() * (float)Spec.WindDrift : Vector3.zero; wind.y = 0f;
                    // Position hold aims at 0.5 m/s per metre of offset from holdPoint, less the
                    // wind, capped at the available speed; the wind is added back below. For
                    // example, at 4 m off in calm air the target is 2 m/s, and at the point itself
                    // it is exactly zero.
                    if (holdMode == 2 && burn > 0f && enginePower > 0f)
                    {
                        // Compensate observed drift while retaining an exactly zero
                        // target when calm and arriving at the recorded point.
                        Vector3 returnTo = (holdPoint - transform.position) * 0.5f;
                        returnTo.y = 0f;
                        desired = Vector3.ClampMagnitude(returnTo - wind, (float)envelope.ForwardSpeed * burn * enginePower);
                    }
                    desired += wind;
                }
                if (anchored)
                {
                    // At anchor only wind drift remains, and only once the cable is fully out and
                    // the ship is airborne. Until the anchor is ready, upward motion is also
                    // blocked.
                    desired = AnchorReady && !onSurface && EnvMan.instance ? EnvMan.instance.GetWindDir() * EnvMan.instance.GetWindIntensity() * (float)Spec.WindDrift : Vector3.zero;
                    desired.y = 0f;
                    if (!AnchorReady && vertical > 0f) vertical = 0f;
                }
                // Resting on the surface without upward motion removes all drift and thrust.
                if (onSurface && vertical <= 0f) { desired = Vector3.zero; vertical = 0f; }
                Vector3 existing = body.velocity, flatVelocity = new Vector3(existing.x, 0f, existing.z);
                // Braking time is used when the target is slower than the current flat speed,
                // otherwise acceleration time divided by 0.9. For example, Speed 10 with
                // BrakingSeconds 2 gives 5 m/s².
                float acceleration = (float)(Spec.Speed / (desired.magnitude < flatVelocity.magnitude ?
                    Spec.BrakingSeconds : Spec.AccelerationSeconds / 0.9));
                Vector3 current = body.linearVelocity;

                // Once the anchor is ready, the socket's radial velocity is replaced by the speed
                // AnchorRules.RadialSpeed returns for the current distance and cable length.
                if (AnchorReady)
                {
                    Vector3 separation = AnchorSocket - anchorPoint;
                    float distance = separation.magnitude;
                    if (distance > 0.001f)
                    {
                        Vector3 outward = separation / distance;
                        float radial = Vector3.Dot(body.GetPointVelocity(AnchorSocket), outward);
                        float target = (float)AnchorRules.RadialSpeed(radial, distance, cableLength, Time.fixedDeltaTime, MaxAnchorCable);
                        body.linearVelocity += outward * (target - radial);
                    }
                }

                // Wind is subtracted so the rudder works from the speed through the air rather
                // than over the ground.
                Vector3 controlledVelocity = current; if (!onSurface && EnvMan.instance)
                {
                    Vector3 wind = EnvMan.instance.GetWindDir() * EnvMan.instance.GetWindIntensity() * (float)Spec.WindDrift;
                    wind.y = 0f; controlledVelocity -= wind;
                }
                float forwardSpeed = Vector3.Dot(controlledVelocity, forwardVector);
                float turnRate = (float)Spec.TurnRate;
                // Rudder input counts only in manual mode. The last argument is set when anchored,
                // resting on the surface or in any hold.
                float response = (float)rudder.Step(holdMode == 0 ? steering : 0f, forwardSpeed, Spec.Speed,
                    Spec.TurnRate, envelope.LoadRatio, Time.fixedDeltaTime, anchored || (onSurface && vertical <= 0f) || holdMode != 0);
                // Hold modes steer back to the recorded heading.
                if ((holdMode != 0 && !anchored && !onSurface))
                {
                    // Airborne holds steer to holdHeading at 0.4 per degree of error, capped at
                    // the turn rate. For example, 10° off gives 4, clamped to TurnRate if that is
                    // lower.
                    response = Mathf.Clamp(Mathf.DeltaAngle(body.rotation.eulerAngles.y, holdHeading) * 0.4f, -turnRate, turnRate);
                }
                // The forward component of this step's velocity change, after limiting it to one
                // step's acceleration.
                float alongRequest = Vector3.Dot(Vector3.ClampMagnitude(desired - flatVelocity, acceleration), forwardVector);
                if (flight != null)
                {
                    flight.Step(desired + Vector3.up * vertical, acceleration, response, envelope.LoadRatio, payload,
                        onSurface && vertical <= 0f, overWater, AnchorReady, alongRequest, forwardSpeed,
                        (float)Spec.Speed, (float)Spec.TurnRate, SeaLevel());
                }
                // Periodic save every 0.25 s, on top of the saves made on every burning step and
                // on fuel loads.
                if (Time.time >= saveAt) { SaveState(); saveAt = Time.time + 0.25f; }
            }
            catch (Exception ex) { Fail(ex); }
        }
        private bool PilotStillAttached()
        {
            return PilotAttached(lastPilot);
        }
        private bool PilotAttached(long id)
        {
            // A matching player must be at the helm's attach point. For the local player the helm
            // must also be the active doodad controller.
            foreach (Player pilot in Player.GetAllPlayers())
                if (pilot.GetPlayerID() == id) return GameAccess.AttachedAt(pilot, helm.m_attachPoint, helm.m_attachAnimation) && (!ReferenceEquals(pilot, Player.m_localPlayer) || ReferenceEquals(pilot.GetDoodadController(), helm));
            return false;
        }
        /// <summary>
        /// Water level is read through GameAccess from the zone system instance.
        /// </summary>
        private float SeaLevel() { return Convert.ToSingle(GameAccess.Read(GameAccess.Read(typeof(ZoneSystem), "instance"), "m_waterLevel")); }
        /// <summary>
        /// Altitude is the height of the hull top centre above sea level, and it drives the
        /// altitude holds, the ceiling and the HUD.
        /// </summary>
        private float Altitude() { return transform.TransformPoint(new Vector3(hullLocal.center.x, hullLocal.max.y, hullLocal.center.z)).y - SeaLevel(); }
        private float KeelY() { return transform.TransformPoint(new Vector3(hullLocal.center.x, hullLocal.min.y, hullLocal.center.z)).y; }
        /// <summary>
        /// Notices go through the ZDO so every peer can show them.
        /// </summary>
        private void AnchorNotice(string text) { Data.Set(Prefix + "anchor_notice", text); Plugin.Log.LogInfo(definition.Name + ": " + text); }

        // Cast down from the anchor socket and take the nearest solid, level enough
        // surface; the ship itself, bodies, characters, drops and other ships are skipped.
        private bool TryAnchorPoint(out Vector3 eye, out float length)
        {
            // Only hits outside this ship that are static, not characters, drops or other ships,
            // and level enough (normal y ≥ 0.35, about 69° of slope at most) count. The anchor
            // point is 0.88 m above the hit and must lie at least 0.4 m below the socket.
            Vector3 origin = AnchorSocket; eye = origin; length = 0f; float best = float.MaxValue;
            RaycastHit[] cast = Physics.RaycastAll(origin, Vector3.down, MaxAnchorCable,
                Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            for (int hit = 0; hit < cast.Length; hit++)
            {
                RaycastHit found = cast[hit];
                if (found.collider.transform.IsChildOf(transform) || found.collider.attachedRigidbody ||
                    found.collider.GetComponentInParent<Character>() || found.collider.GetComponentInParent<ItemDrop>() ||
                    found.collider.GetComponentInParent<Ship>() || found.normal.y < 0.35f) continue;
                Vector3 deck = found.point + Vector3.up * 0.88f;
                if (deck.y >= origin.y - 0.4f || found.distance >= best) continue;
                best = found.distance; eye = deck; length = Vector3.Distance(origin, eye);
            }
            // Returns false when no hit qualified. eye then stays at the socket and length at 0.
            return best < float.MaxValue;
        }
        // Five downward probes across the keel: the nearest hit outside the ship
        // wins, otherwise the sea surface below the keel is reported.
        private float ProbeSurface(out Vector3 surface, out bool water)
        {
            // The starting minimum is the keel's height above sea level, or 0 when the keel is
            // below it, so a solid hit wins only when it is no farther than the water.
            Vector3 center = transform.TransformPoint(new Vector3(hullLocal.center.x, hullLocal.min.y, hullLocal.center.z));
            float seaLevel = SeaLevel(), minimum = Mathf.Max(0f, center.y - seaLevel);
            surface = new Vector3(center.x, seaLevel, center.z); water = true;
            foreach (Vector2 tip in SurfaceProbePoints)
            {
                Vector3 start = transform.TransformPoint(new Vector3(hullLocal.center.x + tip.x * hullLocal.extents.x * 0.65f, hullLocal.min.y + 0.3f, hullLocal.center.z + tip.y * hullLocal.extents.z * 0.65f));
                int count;
                RaycastHit[] cast = SurfaceRaycast(start, out count);
                for (int hit = 0; hit < count; hit++)
                {
                    RaycastHit found = cast[hit];
                    if (found.collider.transform.IsChildOf(transform) || found.collider.GetComponentInParent<Character>() ||
                        found.collider.GetComponentInParent<ItemDrop>() || found.collider.GetComponentInParent<Ship>()) continue;
                    // The rays start 0.3 m above the keel, so that offset is taken back off. For
                    // example, a hit 1.0 m down measures 0.7 m.
                    float measured = Mathf.Max(0f, found.distance - 0.3f);
                    if (measured > minimum) continue;
                    minimum = measured; surface = found.point; water = false;
                }
            }
            return minimum;
        }
        private RaycastHit[] SurfaceRaycast(Vector3 origin, out int count)
        {
            // A full buffer may have cut off hits, so the buffer doubles and the cast repeats: 64,
            // 128 and so on up to 4096. Beyond that an allocating cast returns every hit.
            while (true)
            {
                count = Physics.RaycastNonAlloc(origin, Vector3.down, surfaceHits, 8.3f,
                    Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
                if (count < surfaceHits.Length) return surfaceHits;
                if (surfaceHits.Length >= MaximumSurfaceHits)
                {
                    // An exceptionally dense pathological terrain stack is bounded
                    // per-ray; the allocating fallback avoids reporting a false gap.
                    RaycastHit[] overflow = Physics.RaycastAll(origin, Vector3.down, 8.3f,
                        Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
                    count = overflow.Length;
                    return overflow;
                }
                surfaceHits = new RaycastHit[Mathf.Min(surfaceHits.Length * 2, MaximumSurfaceHits)];
            }
        }
        internal bool IsOnDeck(Vector3 point)
        {
            // Hull bounds with 0.2 m of side margin, reaching 3.5 m above the hull top so standing
            // players and deck cargo count.
            Vector3 local = transform.InverseTransformPoint(point);
            return local.x >= hullLocal.min.x - 0.2f && local.x <= hullLocal.max.x + 0.2f &&
                local.z >= hullLocal.min.z - 0.2f && local.z <= hullLocal.max.z + 0.2f &&
                local.y >= hullLocal.min.y && local.y <= hullLocal.max.y + 3.5f;
        }
        private float CalculatePayload()
        {
            // Payload is cargo, bunker and residual tank weight, plus 80 for each player on deck
            // with their inventory. Players standing on another ship are left out.
            double sum = cargo.GetInventory().GetTotalWeight() + bunker.Weight + tank.ResidualWeight;
            foreach (Player candidate in Player.GetAllPlayers())
            {
                Ship standing = candidate.GetStandingOnShip();
                if (!IsOnDeck(candidate.transform.position) || (standing && !ReferenceEquals(standing, ship))) continue;
                sum += 80.0 + candidate.GetInventory().GetTotalWeight();
            }
            Vector3 deckCenter = transform.TransformPoint(hullLocal.center + Vector3.up * 1.5f);
            Vector3 deckHalf = new Vector3(hullLocal.extents.x + 0.2f, 2.5f, hullLocal.extents.z + 0.2f);
            int overlapCount = Physics.OverlapBoxNonAlloc(deckCenter, deckHalf, overlap, transform.rotation);
            // A full buffer may be missing colliders, so an allocating query replaces it and its
            // length becomes the count.
            Collider[] located = overlapCount == overlap.Length
                ? Physics.OverlapBox(deckCenter, deckHalf, transform.rotation) : overlap;
            if (!ReferenceEquals(located, overlap)) overlapCount = located.Length; // cannot truncate when full
            weighedCharacters.Clear(); weighedDrops.Clear();
            for (int i = 0; i < overlapCount; i++)
            {
                Character creature = located[i].GetComponentInParent<Character>();
                // Of non-player characters on deck, only hens, chickens or tamed animals add their
                // mass.
                if (creature && !(creature is Player) && IsOnDeck(creature.transform.position) && weighedCharacters.Add(creature))
                {
                    string name = creature.name.ToLowerInvariant();
                    if (name.Contains("hen") || name.Contains("chicken") || creature.IsTamed())
                        sum += AirshipAnimalTransport.MassOf(creature);
                }
                ItemDrop dropped = located[i].GetComponentInParent<ItemDrop>();
                if (dropped && IsOnDeck(dropped.transform.position) && weighedDrops.Add(dropped))
                    sum += dropped.m_itemData.GetWeight(-1);
            }
            AirshipAnimalTransport transport = GetComponentInChildren<AirshipAnimalTransport>(true);
            if (transport) sum += transport.AdditionalPayload(weighedCharacters);
            return (float)sum;
        }
        /// <summary>
        /// Part 0 is the envelope. Parts 1 and up are engines with their own keys.
        /// </summary>
        private string PartKey(int part) { return part == 0 ? Prefix + "shell_hp" : Prefix + "engine_hp_" + part; }
        internal float PartHealth(int part)
        {
            // A missing key reads as full health. Values are clamped to 0 through the part's
            // maximum.
            return Mathf.Clamp(Data.GetFloat(PartKey(part), (float)(part == 0 ? Spec.EnvelopeHealth : Spec.EngineHealth)), 0f, (float)(part == 0 ? Spec.EnvelopeHealth : Spec.EngineHealth));
        }
        internal bool HandleDamage(HitData hit)
        {
            // Returns true when the hit landed on an envelope or engine part, which then takes the
            // damage. A hit too weak for the tool tier is still reported as handled, but changes
            // nothing.
            if (!ready || !view.IsOwner() || !visuals) return false;
            int part = visuals.PartAt(transform.InverseTransformPoint(hit.m_point));
            if (part < 0) return false;
            if (hit.CheckToolTier(wear.m_minToolTier, true))
            {
                HitData.DamageModifier modifier; hit.ApplyResistance(wear.m_damages, out modifier);
                Data.Set(PartKey(part), Mathf.Max(0f, PartHealth(part) - hit.GetTotalDamage()));
            }
            return true;
        }
        private void OnCollisionEnter(Collision collision)
        {
            if (ready && view && view.IsValid() && view.IsOwner() && flight != null) flight.Contact(collision, true);
            // Impact damage is applied by the owner only, ignores characters and is limited to one
            // impact per second.
            if (!ready || !view || !view.IsValid() || !view.IsOwner() || collision.collider.GetComponentInParent<Character>() || Time.time - lastImpact < 1f) return;
            float speed = collision.relativeVelocity.magnitude; if (speed <= 3f) return;
            lastImpact = Time.time;
            // 25 HP per m/s above 3 m/s.
            float damage = (speed - 3f) * 25f;
            int part = visuals && collision.contactCount > 0 ? visuals.PartAt(transform.InverseTransformPoint(collision.GetContact(0).point)) : -1;
            // Impacts that hit no part, or any impact when there are no visuals, damage the hull
            // through WearNTear instead.
            if (part < 0) { wear.ApplyDamage(damage, null); return; }
            Data.Set(PartKey(part), Mathf.Max(0f, PartHealth(part) - damage));
        }
        private void OnCollisionStay(Collision collision)
        {
            if (ready && view && view.IsValid() && view.IsOwner() && flight != null) flight.Contact(collision, false);
        }
        internal bool HasPartDamage
        {
            get
            {
                if (!ready) return false;
                if (PartHealth(0) < Spec.EnvelopeHealth) return true;
                for (int engine = 1; engine <= Spec.Engines; engine++)
                    if (PartHealth(engine) < Spec.EngineHealth) return true;
                return false;
            }
        }
        internal bool RepairAllowed(Player player)
        {
            // Repairs need a stationary ship and a player who has a forge of the ship's forge
            // level.
            return player && Stationary && AirshipBuildRules.HasForge(player, ForgeLevel);
        }
        internal void RequestPartsRepair()
        {
            if (ready && Player.m_localPlayer)
                view.InvokeRPC("MA_RepairParts", Player.m_localPlayer.GetPlayerID());
        }
        private void OnPartsRepair(long sender, long playerId)
        {
            if (!ready || !view.IsOwner()) return;
            Player player = GameAccess.PlayerForSender(sender, playerId);
            // The owner checks the requesting player again and requires them within 20 m before
            // restoring every part to full.
            if (!RepairAllowed(player) || Vector3.Distance(player.transform.position, transform.position) > 20f) return;
            Data.Set(PartKey(0), (float)Spec.EnvelopeHealth);
            for (int engine = 1; engine <= Spec.Engines; engine++) Data.Set(PartKey(engine), (float)Spec.EngineHealth);
        }
        private void LateUpdate()
        {
            if (!ready || !view || !view.IsValid())
            {
                if (instruments != null) instruments.Hide();
                return;
            }
            // The HUD is shown only to the local pilot while the game HUD is visible and no
            // inventory, menu, console, map or bunker is open.
            bool show = Player.m_localPlayer && Hud.instance && Hud.instance.IsVisible() && GameAccess.LocalPiloting(this) &&
                !InventoryGui.IsVisible() && !Menu.IsVisible() && !Console.IsVisible() && !Minimap.IsOpen() && !AirshipBunker.IsOpen;
            if (!show)
            {
                if (instruments != null) instruments.Hide();
                return;
            }
            if (instruments == null) instruments = new AirshipHud();
            float mass = Data.GetFloat(Prefix + "payload", 0f);
            float shownThrottle = Data.GetFloat(Prefix + "throttle", 0f);
            FuelKind kind = (FuelKind)Data.GetInt(Prefix + "fuel_kind", (int)FuelKind.None);
            Envelope envelope = Rules.Evaluate(Spec, mass, kind, shownThrottle, Data.GetFloat(Prefix + "climb", 0f));
            int mode = Data.GetInt(Prefix + "hold_mode", 0);
            float payout = RestoredAnchorLength(Data.GetFloat(Prefix + "anchor_payout", 0f));
            float cable = RestoredAnchorLength(Data.GetFloat(Prefix + "cable_length", 0f));
            bool seated = Data.GetBool(Prefix + "anchor", false);
            bool deployed = Data.GetBool(Prefix + "anchor_deployed", seated);
            // Shown fuel is the bunker's stored energy plus the tank's synced energy.
            double fuel = bunker.StoredEnergy + Data.GetFloat(Prefix + "energy", 0f);
            // Only the first matching warning is shown: waiting for settings, then the model
            // error, overload, envelope below 10%, and finally no fuel with the burner on.
            string warning = !Plugin.BalanceReady ? "Ожидание настроек хоста" :
                visualIssue ? "Ошибка модели — см. журнал" :
                mass > Spec.PayloadLimit ? "ПЕРЕГРУЗ — ПОДЪЁМ НЕДОСТУПЕН" :
                PartHealth(0) < Spec.EnvelopeHealth * 0.1 ? "ОБОЛОЧКА ПОВРЕЖДЕНА — СНИЖЕНИЕ" :
                Data.GetBool(Prefix + "burner", false) && fuel <= 0d ? "НЕТ ТОПЛИВА" : "";
            instruments.Show(new AirshipReadings
            {
                Name = definition.Name,
                Altitude = Altitude(),
                Ceiling = (float)(envelope.Ceiling * (0.5 + 0.5 * Rules.LiftFactor(PartHealth(0) / Spec.EnvelopeHealth))),
                Speed = body.linearVelocity.magnitude,
                Heading = transform.eulerAngles.y,
                Rudder = Data.GetFloat(Prefix + "steering", 0f),
                RudderInput = Data.GetFloat(Prefix + "rudder_input", 0f),
                Throttle = shownThrottle,
                Mass = mass,
                Limit = (float)Spec.PayloadLimit,
                Minutes = (float)Rules.FuelMinutes(fuel, envelope.EnergyRate * (mode == 2 ? 1.25 : 1.0)),
                Hull = Data.GetFloat(ZDOVars.s_health, (float)Spec.HullHealth) / (float)Spec.HullHealth,
                Shell = PartHealth(0) / (float)Spec.EnvelopeHealth,
                Coal = bunker.Coal,
                Wood = bunker.Wood,
                Mode = mode,
                Preferred = Data.GetInt(Prefix + "preferred", (int)FuelKind.Coal),
                Burner = Data.GetBool(Prefix + "burner", false),
                Anchor = deployed ? (payout < cable - 0.03f ? "ОПУСКАЕТСЯ" : seated ? "НА ОПОРЕ" : "БЕЗ ОПОРЫ")
                                  : (payout > 0.03f ? "ПОДНИМАЕТСЯ" : "ПОДНЯТ"),
                Payout = payout,
                Warning = warning,
                Pilot = GameAccess.LocalPiloting(this)
            });
        }
        private void OnDestroy()
        {
            try
            {
                // The owner saves its final state so the next owner loads current values. Cleanup
                // in the finally block runs even if the save throws.
                if (ready && view && view.IsValid() && view.IsOwner()) { EnsureOwnerState(); SaveState(); }
            }
            finally
            {
                if (flight != null) flight.Dispose();
                if (instruments != null) instruments.Dispose();
                PrototypeVisuals.Release(transform);
            }
        }
    }
}
