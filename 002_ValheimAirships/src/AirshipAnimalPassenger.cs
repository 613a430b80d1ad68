/*
 * Keeps a tameable creature frozen at a stored pose inside a ship for as long as its ZDO holds a
 * ship id, and undoes this on release, on death or when the ship disappears. The ZDO owner handles
 * the "MA_AnimalCagePassenger" request. It checks the request with AirshipAnimalTransport, writes
 * the local pose and slot before the ship id, and sends back an acknowledgement. Every peer reads
 * that replicated binding each frame, freezes physics through Prepare and places the animal
 * through ApplyPose. RestoreRuntime puts back the values Prepare saved, and does nothing unless
 * Prepare ran first. Harmony patches add the component in Character.Awake, skip vanilla motion,
 * growth and procreation while bound, and report the ship as the parent for relative-position
 * sync.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ValheimAirships;

// Keeps a cage passenger synchronized on every peer without emulating player input.
internal sealed class AirshipAnimalPassenger : MonoBehaviour
{
    Character animal;
    ZNetView view;
    Rigidbody body;
    BaseAI ai;
    ZSyncTransform sync;
    bool registered;
    /// <summary>
    /// True between Prepare and RestoreRuntime; the original* fields below hold meaningful values
    /// only while it is set.
    /// </summary>
    bool prepared;
    bool originalAi;
    bool originalGravity;
    bool originalKinematic;
    bool originalDisableSleeping;
    bool originalSyncGravity;
    bool originalParentSync;
    RigidbodyInterpolation originalInterpolation;
    /// <summary>
    /// Each child collider mapped to its enabled state at Prepare time, so RestoreRuntime can give
    /// back exactly that state.
    /// </summary>
    readonly Dictionary<Collider, bool> colliders = new Dictionary<Collider, bool>();
    /// <summary>
    /// The ZDOMan whose destroy event is hooked; Initialize compares it with the current instance
    /// and moves the hook when they differ.
    /// </summary>
    ZDOMan subscribed;
    /// <summary>
    /// Id of a ship seen destroyed or judged gone; a binding that points at it is ignored and
    /// released.
    /// </summary>
    ZDOID destroyedShip = ZDOID.None;
    /// <summary>
    /// Ship velocity at the animal's position, taken while the ship object is loaded; it becomes
    /// the body's velocity on release so the animal keeps the ship's momentum.
    /// </summary>
    Vector3 lastShipVelocity;
    /// <summary>
    /// Ownership at the last check; a change to owner makes ApplyPose rewrite the idle animation
    /// values.
    /// </summary>
    bool lastOwner;

    ZDO Data => view.GetZDO();
    internal bool Bound =>
        view && view.IsValid() && !Data.GetZDOID("ma_animal_ship").IsNone();
    internal ZDOID BoundShip => Bound ? Data.GetZDOID("ma_animal_ship") : ZDOID.None;
    internal int BoundSlot => Bound ? Data.GetInt("ma_animal_slot", -1) : -1;

    /// <summary>
    /// Returns null for players and for characters without Tameable. It reuses an existing
    /// component, so repeated calls never add a second one.
    /// </summary>
    internal static AirshipAnimalPassenger Ensure(Character character)
    {
        if (!character || character.IsPlayer() || !character.GetComponent<Tameable>())
            return null;
        AirshipAnimalPassenger component = character.GetComponent<AirshipAnimalPassenger>();
        if (!component) component = character.gameObject.AddComponent<AirshipAnimalPassenger>();
        component.Initialize();
        return component;
    }

    void Awake()
    {
        Initialize();
    }

    /// <summary>
    /// Idempotent setup called at the top of every entry point. Components and the death hook are
    /// cached once, the RPC is registered once, and false is returned until the view is valid and a
    /// Rigidbody exists, so skipped work is retried on later frames.
    /// </summary>
    bool Initialize()
    {
        if (!animal)
        {
            animal = GetComponent<Character>();
            view = GetComponent<ZNetView>();
            body = GetComponent<Rigidbody>();
            ai = GetComponent<BaseAI>();
            sync = GetComponent<ZSyncTransform>();
            if (animal) animal.m_onDeath += OnDeath;
        }
        if (!animal || !view || !view.IsValid() || !body) return false;
        if (!registered)
        {
            view.Register<ZDOID, int, int>("MA_AnimalCagePassenger", OnRequest);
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

    void Update()
    {
        if (!Initialize()) return;
        // A binding to a destroyed ship: the owner clears it in the ZDO, while other peers cannot
        // write it and only undo their local physics changes.
        if (Bound && BoundShip == destroyedShip)
        {
            if (view.IsOwner()) ReleaseOwner(false, Vector3.zero, Quaternion.identity);
            else if (prepared) RestoreRuntime(false, Vector3.zero, Quaternion.identity);
            return;
        }
        if (Bound && !animal.IsDead())
        {
            Prepare();
            return;
        }
        // Reached when the binding is gone, for example after another peer released it, or the
        // animal is dead, so local changes are undone.
        if (prepared) RestoreRuntime(false, Vector3.zero, Quaternion.identity);
    }

    void FixedUpdate()
    {
        // Apply the cabin pose for physics and again before rendering, so the pet never
        // appears detached from the ship.
        ApplyPose(false);
    }

    void LateUpdate()
    {
        ApplyPose(true);
    }

    /// <summary>
    /// Runs only on the owner. The sender's request must match a reservation in the transport for
    /// this animal's uid, slot and operation, otherwise it is silently dropped.
    /// </summary>
    void OnRequest(long sender, ZDOID shipId, int slot, int operation)
    {
        if (!Initialize() || !view.IsOwner()) return;
        AirshipAnimalTransport transport = AirshipAnimalTransport.Find(shipId);
        if (!transport || !transport.MatchingReservation(sender, Data.m_uid, slot, operation)) return;

        int action = transport.PendingAction(slot);
        // Requests already satisfied succeed without changes: action 1 when already bound to this
        // ship and slot, action 2 when already unbound. This makes a repeated request harmless.
        if (action == 1 && BoundShip == shipId && BoundSlot == slot)
        {
            transport.Acknowledge(slot, operation, Data.m_uid, true, "");
            return;
        }
        if (action == 2 && !Bound)
        {
            transport.Acknowledge(slot, operation, Data.m_uid, true, "");
            return;
        }

        int authorizedAction;
        Vector3 modelPosition;
        string reason;
        if (!transport.AuthorizePassenger(sender, animal, slot, operation,
                out authorizedAction, out modelPosition, out reason))
        {
            transport.Acknowledge(slot, operation, Data.m_uid, false, reason);
            return;
        }
        // An authorized action of 1 binds the animal; any other value releases it.
        if (authorizedAction == 1)
        {
            // The slot point goes from model space to world space and then into ship-root space.
            // The rotation is the model's rotation relative to the root, so the stored pose
            // follows the ship root even if the model moves within it.
            Vector3 localPosition = transport.ShipRoot.InverseTransformPoint(transport.Model.TransformPoint(modelPosition));
            Quaternion localRotation = Quaternion.Inverse(transport.ShipRoot.rotation) * transport.Model.rotation;
            Data.Set("ma_animal_local_position", localPosition);
            Data.Set("ma_animal_local_rotation", localRotation);
            Data.Set("ma_animal_slot", slot);
            Data.Set("ma_animal_operation", operation);
            // Parent only after the common pose above is complete.
            Data.Set("ma_animal_ship", shipId);
            // The pose is applied at once and SyncNow pushes it out, instead of waiting for the
            // next physics tick.
            Prepare();
            ApplyPose(false);
            if (sync) sync.SyncNow();
        }
        else
        {
            Vector3 releaseWorldPosition;
            Quaternion releaseWorldRotation;
            // Without a usable release point the request is refused and the binding stays.
            if (!transport.TryReleasePoint(animal, slot, out releaseWorldPosition, out releaseWorldRotation, out reason))
            {
                transport.Acknowledge(slot, operation, Data.m_uid, false, reason);
                return;
            }
            ReleaseOwner(true, releaseWorldPosition, releaseWorldRotation);
            if (sync) sync.SyncNow();
        }
        transport.Acknowledge(slot, operation, Data.m_uid, true,
            authorizedAction == 1 ? "Животное размещено в клетке" : "Животное выпущено на землю");
    }

    /// <summary>
    /// Saves the original state only once; the prepared guard stops a second call from recording
    /// the frozen values as originals.
    /// </summary>
    void Prepare()
    {
        if (prepared || !Bound || !body) return;
        originalGravity = body.useGravity;
        originalKinematic = body.isKinematic;
        originalInterpolation = body.interpolation;
        originalDisableSleeping = animal.m_disableWhileSleeping;
        originalAi = ai && ai.enabled;
        if (sync)
        {
            // The sync's private gravity flag is read and written by name; parent sync is switched
            // on while bound.
            originalSyncGravity = GameAccess.Read<bool>(sync, "m_useGravity");
            originalParentSync = sync.m_characterParentSync;
            GameAccess.Write(sync, "m_useGravity", false);
            sync.m_characterParentSync = true;
        }
        colliders.Clear();
        // The true argument includes colliders on inactive children, so all of them are disabled
        // while bound.
        foreach (Collider collider in animal.GetComponentsInChildren<Collider>(true))
        {
            colliders[collider] = collider.enabled;
            collider.enabled = false;
        }
        if (ai)
        {
            ai.StopMoving();
            ai.enabled = false;
        }
        animal.SetMoveDir(Vector3.zero);
        animal.m_disableWhileSleeping = false;
        // Velocities are zeroed only while the body is still dynamic, before it is made kinematic.
        if (!body.isKinematic)
        {
            body.linearVelocity = Vector3.zero;
            body.angularVelocity = Vector3.zero;
        }
        body.useGravity = false;
        body.isKinematic = true;
        // With interpolation off, the pose written each tick is shown as it is, without blending
        // from the previous physics state.
        body.interpolation = RigidbodyInterpolation.None;
        lastOwner = view.IsOwner();
        prepared = true;
        ResetGround();
        IdleAnimation();
    }

    /// <summary>
    /// rendered is true only from LateUpdate, which moves just the transform; physics ticks also
    /// set the Rigidbody pose.
    /// </summary>
    void ApplyPose(bool rendered)
    {
        if (!Initialize() || !Bound || BoundShip == destroyedShip) return;
        if (animal.IsDead())
        {
            if (view.IsOwner()) ReleaseOwner(false, Vector3.zero, Quaternion.identity);
            return;
        }
        Prepare();
        ZDOID shipId = BoundShip;
        // The pose comes from the loaded ship object if there is one, otherwise from the ship's
        // replicated ZDO. If neither exists, the ship counts as missing.
        GameObject shipObject = ZNetScene.instance
            ? ZNetScene.instance.FindInstance(shipId)
            : null;
        ZDO shipData = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(shipId) : null;
        if (!shipObject && shipData == null)
        {
            // Only the server treats a missing ship as gone, and only after a warmup, so a brief
            // loading gap does not free the passenger.
            if (ZNet.instance && ZNet.instance.IsServer() && Time.timeSinceLevelLoad > 15f)
            {
                // Example: on the server, 16 seconds after level load, a ship with no object and
                // no ZDO is marked destroyed; at 10 seconds the frame is just skipped.
                destroyedShip = shipId;
                if (view.IsOwner()) ReleaseOwner(false, Vector3.zero, Quaternion.identity);
            }
            return;
        }
        Vector3 localPosition = Data.GetVec3("ma_animal_local_position", Vector3.zero);
        Quaternion localRotation = Data.GetQuaternion("ma_animal_local_rotation", Quaternion.identity);
        Vector3 position;
        Quaternion rotation;
        if (shipObject)
        {
            position = shipObject.transform.TransformPoint(localPosition);
            rotation = shipObject.transform.rotation * localRotation;
            Rigidbody shipBody = shipObject.GetComponent<Rigidbody>();
            // Only updated from a loaded ship with a Rigidbody; the ZDO path keeps the last value.
            if (shipBody) lastShipVelocity = shipBody.GetPointVelocity(position);
        }
        else
        {
            // Without a loaded ship object, compute the pose from the replicated ship ZDO.
            position = shipData.GetPosition()
                + shipData.GetRotation() * localPosition;
            rotation = shipData.GetRotation() * localRotation;
        }
        // Kinematic and no gravity are set again on every pose, not only in Prepare.
        body.isKinematic = true;
        body.useGravity = false;
        if (rendered) animal.transform.SetPositionAndRotation(position, rotation);
        else
        {
            body.position = position;
            body.rotation = rotation;
            animal.transform.SetPositionAndRotation(position, rotation);
        }
        // When ownership moves here, the new owner writes the idle animation values, since only
        // the owner writes them in IdleAnimation.
        if (view.IsOwner() != lastOwner)
        {
            lastOwner = view.IsOwner();
            if (lastOwner) IdleAnimation();
        }
    }

    // Called from the Character.UpdateMotion hook; returning true skips vanilla motion.
    internal bool SuppressMotion()
    {
        // Returns false when unbound, dead or bound to a destroyed ship, so the vanilla motion
        // runs. Otherwise it pins the pose and idle state each motion step.
        if (!Initialize() || !Bound || BoundShip == destroyedShip || animal.IsDead()) return false;
        Prepare();
        ApplyPose(false);
        animal.SetMoveDir(Vector3.zero);
        IdleAnimation();
        return true;
    }

    /// <summary>
    /// Only the owner writes the synced animation values: zero speeds, on ground, not in water.
    /// </summary>
    void IdleAnimation()
    {
        if (!view || !view.IsValid() || !view.IsOwner()) return;
        ZSyncAnimation zsync = animal.GetComponent<ZSyncAnimation>();
        if (!zsync) return;
        zsync.SetFloat("forward_speed", 0f);
        zsync.SetFloat("sideway_speed", 0f);
        zsync.SetFloat("turn_speed", 0f);
        zsync.SetBool("onGround", true);
        zsync.SetBool("inWater", false);
    }

    /// <summary>
    /// Owner only. The ship id and slot are cleared first; once this replicates, Bound turns false
    /// on every peer, and their Update undoes their local changes.
    /// </summary>
    void ReleaseOwner(bool move, Vector3 position, Quaternion rotation)
    {
        if (!view || !view.IsValid() || !view.IsOwner()) return;
        ZDOID previousShip = Data.GetZDOID("ma_animal_ship");
        Data.Set("ma_animal_ship", ZDOID.None);
        Data.Set("ma_animal_slot", -1);
        // Clear the attach connection only when it points to this ship; any other parent is kept.
        ZDOID attachedParent = Data.GetConnectionZDOID(ZDOExtraData.ConnectionType.Attached);
        bool removedPassengerConnection = !previousShip.IsNone() && attachedParent == previousShip;
        if (removedPassengerConnection)
        {
            Data.UpdateConnection(ZDOExtraData.ConnectionType.Attached, ZDOID.None);
            Data.Set(ZDOVars.s_attachJointHash, "");
        }
        // The sync's cached temporary parent fields are cleared only when they still name the
        // previous ship.
        if (sync)
        {
            if (!previousShip.IsNone()
                && GameAccess.Read<ZDOID>(sync, "m_tempParent") == previousShip)
                GameAccess.Write(sync, "m_tempParent", ZDOID.None);
            if (!previousShip.IsNone()
                && GameAccess.Read<ZDOID>(sync, "m_tempParentCached") == previousShip)
                GameAccess.Write(sync, "m_tempParentCached", ZDOID.None);
            // The relative-position flag is dropped when the ship connection was removed or there
            // is no attach parent at all; another remaining parent keeps it.
            if (removedPassengerConnection || attachedParent.IsNone())
                GameAccess.Write(sync, "m_haveTempRelPos", false);
        }
        RestoreRuntime(move, position, rotation);
    }

    /// <summary>
    /// Does nothing unless prepared, so death, destroy and update paths can each call it without
    /// undoing anything twice.
    /// </summary>
    void RestoreRuntime(bool move, Vector3 position, Quaternion rotation)
    {
        if (!prepared) return;
        if (body)
        {
            if (move)
            {
                body.position = position;
                body.rotation = rotation;
                animal.transform.SetPositionAndRotation(position, rotation);
            }
            body.isKinematic = originalKinematic;
            body.useGravity = originalGravity;
            body.interpolation = originalInterpolation;
            // Example: a ship moving at 5 m/s releases an animal whose body is dynamic again; the
            // animal starts at 5 m/s with no spin.
            if (!body.isKinematic)
            {
                body.linearVelocity = lastShipVelocity;
                body.angularVelocity = Vector3.zero;
            }
        }
        foreach (KeyValuePair<Collider, bool> pair in colliders)
        {
            if (pair.Key) pair.Key.enabled = pair.Value;
        }
        colliders.Clear();
        if (ai) ai.enabled = originalAi;
        // After a moved release, the owner's AI gets a patrol point at the new spot, unless it is
        // a MonsterAI that has a follow target.
        if (move && ai && view && view.IsValid() && view.IsOwner())
        {
            MonsterAI monster = ai as MonsterAI;
            if (!monster || !monster.GetFollowTarget()) ai.SetPatrolPoint();
        }
        if (animal)
        {
            animal.m_disableWhileSleeping = originalDisableSleeping;
            animal.SetMoveDir(Vector3.zero);
            ResetGround();
        }
        if (sync)
        {
            GameAccess.Write(sync, "m_useGravity", originalSyncGravity);
            sync.m_characterParentSync = originalParentSync;
        }
        prepared = false;
        // Pushes the transform changes to the physics scene before the next physics query.
        Physics.SyncTransforms();
    }

    /// <summary>
    /// Clears cached ground and attach bodies so the ship is not kept as ground, and starts fall
    /// tracking from the current height with a zero fall timer.
    /// </summary>
    void ResetGround()
    {
        if (!animal) return;
        GameAccess.Write(animal, "m_lastAttachBody", null);
        GameAccess.Write(animal, "m_lastGroundBody", null);
        GameAccess.Write(animal, "m_lastGroundCollider", null);
        GameAccess.Write(animal, "m_lastGroundTouch", 999f);
        GameAccess.Write(animal, "m_maxAirAltitude", animal.transform.position.y);
        GameAccess.Write(animal, "m_fallTimer", 0f);
        // Reset stale fall and ground-touch state.
        AccessTools.Method(typeof(Character), "ResetGroundContact").Invoke(animal, null);
    }

    /// <summary>
    /// Reports the ship as the parent together with the stored local pose, an empty joint and zero
    /// velocity. It returns false when unbound, so the caller uses vanilla behaviour.
    /// </summary>
    internal bool RelativePosition(out ZDOID parent, out string joint, out Vector3 position, out Quaternion rotation, out Vector3 velocity)
    {
        parent = BoundShip;
        joint = "";
        position = Vector3.zero;
        rotation = Quaternion.identity;
        velocity = Vector3.zero;
        if (parent.IsNone()) return false;
        position = Data.GetVec3("ma_animal_local_position", Vector3.zero);
        rotation = Data.GetQuaternion("ma_animal_local_rotation", Quaternion.identity);
        return true;
    }

    void OnDeath()
    {
        // Only the owner can clear the binding; other peers restore once the cleared binding
        // replicates to them.
        if (Bound && view.IsOwner()) ReleaseOwner(false, Vector3.zero, Quaternion.identity);
    }

    // Release the passenger as soon as the ZDO of its ship is destroyed.
    void OnZdoDestroyed(ZDO destroyed)
    {
        if (!Bound || destroyed.m_uid != BoundShip) return;
        // Recording the id also makes Update and ApplyPose ignore this binding from now on.
        destroyedShip = BoundShip;
        if (view.IsOwner()) ReleaseOwner(false, Vector3.zero, Quaternion.identity);
        else RestoreRuntime(false, Vector3.zero, Quaternion.identity);
    }

    /// <summary>
    /// Unhooks both events and undoes local physics changes without writing to the ZDO.
    /// </summary>
    void OnDestroy()
    {
        if (subscribed != null) subscribed.m_onZDODestroyed -= OnZdoDestroyed;
        if (animal) animal.m_onDeath -= OnDeath;
        // Local restoration only.
        RestoreRuntime(false, Vector3.zero, Quaternion.identity);
    }
}

[HarmonyPatch(typeof(Character), "Awake")]
static class AirshipAnimalPassengerAwakePatch
{
    /// <summary>
    /// Runs for every character; Ensure skips players and characters that cannot be tamed.
    /// </summary>
    static void Postfix(Character __instance) { AirshipAnimalPassenger.Ensure(__instance); }
}

[HarmonyPatch(typeof(Character), "UpdateMotion")]
static class AirshipAnimalPassengerMotionPatch
{
    /// <summary>
    /// Returning false skips vanilla UpdateMotion, which happens only when SuppressMotion has
    /// pinned the animal.
    /// </summary>
    static bool Prefix(Character __instance)
    {
        AirshipAnimalPassenger passenger = __instance.GetComponent<AirshipAnimalPassenger>();
        return !passenger || !passenger.SuppressMotion();
    }
}

[HarmonyPatch(typeof(Character), "GetRelativePosition")]
static class AirshipAnimalPassengerRelativePatch
{
    /// <summary>
    /// While bound, the out values come from the passenger, __result is set to true and the
    /// original method is skipped; otherwise the original runs unchanged.
    /// </summary>
    static bool Prefix(Character __instance, ref ZDOID parent, ref string attachJoint,
        ref Vector3 relativePos, ref Quaternion relativeRot, ref Vector3 relativeVel, ref bool __result)
    {
        AirshipAnimalPassenger passenger = __instance.GetComponent<AirshipAnimalPassenger>();
        if (!passenger || !passenger.RelativePosition(out parent, out attachJoint,
                out relativePos, out relativeRot, out relativeVel)) return true;
        __result = true;
        return false;
    }
}

// A bound cabin passenger neither grows up nor procreates.
[HarmonyPatch(typeof(Growup), "GrowUpdate")]
static class AirshipAnimalPassengerGrowupPatch
{
    static bool Prefix(Growup __instance)
    {
        // Without the component, or while unbound, the original GrowUpdate runs.
        AirshipAnimalPassenger passenger = __instance.GetComponent<AirshipAnimalPassenger>();
        return !passenger || !passenger.Bound;
    }
}

[HarmonyPatch(typeof(Procreation), "Procreate")]
static class AirshipAnimalPassengerProcreationPatch
{
    static bool Prefix(Procreation __instance)
    {
        // Same rule as growth: procreation is skipped only while the animal is bound.
        AirshipAnimalPassenger passenger = __instance.GetComponent<AirshipAnimalPassenger>();
        return !passenger || !passenger.Bound;
    }
}
