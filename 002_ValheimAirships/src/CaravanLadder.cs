/*
 * Animates a large airship's folding boarding ladder and two cabin doors, and keeps them in step
 * across clients through the ship's ZDO. Create builds colliders and use handles on the model.
 * Update reads target flags from the ZDO, eases local phases toward them, lets the owner write
 * phases back, and calls Apply to pose transforms and switch colliders, the boarding Ladder and
 * the handles on or off. A player's use goes from the handle's Interact to Request for local
 * checks, then by RPC to OnRequest on the owner, which flips the target flag. Crew overlap checks
 * built from world-space bounds stop a door or the ladder from moving into a player.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ValheimAirships
{
    [HarmonyPatch(typeof(Piece), nameof(Piece.SetCreator))]
    internal static class CaravanLadderPlacementPatch
    {
        /// <summary>
        /// Runs after a creator is set on any piece; StartDeployment ignores everything except
        /// large airships.
        /// </summary>
        private static void Postfix(Piece __instance)
        {
            CaravanMovingParts.StartDeployment(__instance);
        }
    }

    internal sealed class CaravanMovingParts : MonoBehaviour
    {
        /// <summary>
        /// Filled by Create: ladder holds the five sections from pivot to tip, doors the two
        /// leaves, and handles the fold handle followed by the two door box objects, so a handle's
        /// index is its action number.
        /// </summary>
        [SerializeField] private Transform[] ladder = new Transform[0], doors = new Transform[0], handles = new Transform[0];
        [SerializeField] private BoxCollider[] ladderBoxes = new BoxCollider[0], doorBoxes = new BoxCollider[0];
        [SerializeField] private Transform shipRoot;
        [SerializeField] private Ladder boarding;
        /// <summary>
        /// Height of the tip section's box; Apply uses it to place the boarding ladder below the
        /// tip.
        /// </summary>
        [SerializeField] private float lastSectionLength = 0.75f;

        /// <summary>
        /// Phase 0 is fully deployed and 1 is fully folded, matching Update, which maps a set
        /// folded flag to target 1.
        /// </summary>
        internal bool Deployed => phase <= 0.001f;
        internal float Phase => phase;
        /// <summary>
        /// The folded flag is the requested state; the phase floats are the owner's last published
        /// progress, read by other clients and on load.
        /// </summary>
        private const string LadderTargetKey = "ma_v4_ladder_folded", LadderPhaseKey = "ma_v4_ladder_phase";
        private static readonly string[] DoorTargets = { "ma_v4_door_open0", "ma_v4_door_open1" };
        private static readonly string[] DoorPhases = { "ma_v4_door_phase0", "ma_v4_door_phase1" };
        private const string RpcName = "MA_CaravanMoving";
        /// <summary>
        /// Model-local positions of the fold handle and its foot; the vertical gap between them
        /// sets the size of the handle's hit box.
        /// </summary>
        internal static readonly Vector3 LadderControlPosition = new(-4.32f, 0.865f, 1.15f), LadderControlFoot = new(-4.32f, 0.735f, 1.15f);
        /// <summary>
        /// Keyframes for the fold: column 0 is a key time from 1 to 80, and columns 1 to 5 hold the
        /// rotation in degrees of ladder sections 0 to 4 about the back axis, as read by FoldAngle.
        /// </summary>
        private static readonly float[,] foldKeys =
        {
            { 1f, 12f, 0f, 0f, 0f, 0f }, { 15f, 90f, 0f, 0f, 0f, 0f }, { 27f, 90f, 0f, 0f, 0f, 180f },
            { 39f, 90f, 0f, 0f, -180f, 180f }, { 52f, 90f, 0f, 180f, -180f, 180f }, { 66f, 90f, -180f, 180f, -180f, 180f },
            { 80f, 180f, -180f, 180f, -180f, 180f }
        };
        private ZNetView view;
        private Rigidbody body;
        /// <summary>
        /// registered ensures the RPC is registered once; loaded is set after LoadPose reads the
        /// ZDO and gates everything Apply enables.
        /// </summary>
        private bool registered, loaded;
        /// <summary>
        /// saveAt limits the owner's phase writes to one per 0.1 s.
        /// </summary>
        private float phase, saveAt;
        /// <summary>
        /// Per door, 1 is fully open and 0 is closed.
        /// </summary>
        private readonly float[] doorPhase = new float[2];

        /// <summary>
        /// Only the owner of a large airship's valid view writes. A ZDO with no stored phase and no
        /// folded flag gets phase 1, so Update animates the ladder from folded down to deployed.
        /// Ships that already have a phase keep it.
        /// </summary>
        internal static void StartDeployment(Piece piece)
        {
            if (!piece.GetComponent<SkitaletsController>() || !AirshipDefinition.For(piece.gameObject).Large) return;
            ZNetView view = piece.GetComponent<ZNetView>();
            if (!view || !view.IsValid() || !view.IsOwner()) return;
            ZDO data = view.GetZDO();
            if (data.GetFloat(LadderPhaseKey, -1f) < 0f && !data.GetBool(LadderTargetKey))
                data.Set(LadderPhaseKey, 1f);
        }

        /// <summary>
        /// Builds the moving parts on the model's authored door and ladder nodes: a MA_COL_Moving_
        /// box under each CaravanLayout.MovingBoxParents node, the fold handle beside the ladder
        /// opening, and the two door leaves as their own use handles. Handles are indexed by action.
        /// </summary>
        internal static CaravanMovingParts Create(Transform model, Transform root, Dictionary<string, Transform> parts)
        {
            // The component sits on the model, but the network view and rigidbody come from the
            // ship root; boarding is null when the root has no such child.
            CaravanMovingParts moving = model.gameObject.AddComponent<CaravanMovingParts>();
            moving.shipRoot = root;
            moving.view = root.GetComponent<ZNetView>();
            moving.body = root.GetComponent<Rigidbody>();
            Transform boarding = root.Find("MA_BoardingLadder");
            moving.boarding = boarding ? boarding.GetComponent<Ladder>() : null;
            Transform[] nodes = new Transform[CaravanLayout.MovingBoxParents.Length];
            BoxCollider[] boxes = new BoxCollider[nodes.Length];
            for (int index = 0; index < nodes.Length; index++)
            {
                // Throws KeyNotFoundException if parts lacks any name in MovingBoxParents, so the
                // caller's dictionary must contain all of them.
                nodes[index] = parts[CaravanLayout.MovingBoxParents[index]];
                GameObject box = new("MA_COL_Moving_" + CaravanLayout.MovingBoxParents[index]);
                box.transform.SetParent(nodes[index], false);
                box.layer = LayerMask.NameToLayer("piece");
                boxes[index] = box.AddComponent<BoxCollider>();
                boxes[index].center = CaravanLayout.MovingBoxCenters[index];
                boxes[index].size = CaravanLayout.MovingBoxSizes[index];
                // Apply turns the boxes on once the pose is loaded from a valid network view.
                boxes[index].enabled = false;
            }
            // The first two entries are the doors, bow then aft; the other five are the ladder
            // sections from the pivot at the deck down to the tip.
            moving.doors = nodes.Take(2).ToArray(); moving.ladder = nodes.Skip(2).ToArray();
            moving.doorBoxes = boxes.Take(2).ToArray(); moving.ladderBoxes = boxes.Skip(2).ToArray();
            // The last node is the ladder tip, so its box height serves as the tip's length.
            moving.lastSectionLength = CaravanLayout.MovingBoxSizes[nodes.Length - 1].y;
            Transform fold = new GameObject("MA_LadderFoldHandle").transform;
            fold.SetParent(model, false);
            fold.localPosition = LadderControlPosition;
            fold.gameObject.layer = LayerMask.NameToLayer("piece");
            // A cube centred on the control whose bottom face sits at its foot.
            BoxCollider hitArea = fold.gameObject.AddComponent<BoxCollider>();
            // With the shown constants, 2 × (0.865 − 0.735) gives a cube with a 0.26 edge.
            hitArea.size = Vector3.one * 2f * (LadderControlPosition.y - LadderControlFoot.y);
            hitArea.enabled = false;
            // This order fixes the action numbers: 0 folds the ladder, and 1 and 2 use the bow and
            // aft doors, matching doorBoxes[action - 1] elsewhere.
            moving.handles = new[] { fold, boxes[0].transform, boxes[1].transform };
            for (int action = 0; action < moving.handles.Length; action++)
            {
                CaravanMovingHandle handle = moving.handles[action].gameObject.AddComponent<CaravanMovingHandle>();
                handle.Owner = moving; handle.Action = action;
            }
            return moving;
        }

        /// <summary>
        /// Called every Update, so the RPC gets registered on the first frame that has a valid
        /// view.
        /// </summary>
        private void Register()
        {
            if (registered || !view || !view.IsValid()) return;
            view.Register<int>(RpcName, OnRequest);
            registered = true;
        }

        /// <summary>
        /// True while the model is shown without a valid view; it makes the first valid frame
        /// reload the pose from the ZDO.
        /// </summary>
        private bool posingPreview;
        private void Update()
        {
            if (!view || !view.IsValid())
            {
                // Without a network view the parts are posed folded once and then left alone.
                if (!posingPreview) { posingPreview = true; phase = 1f; Apply(); }
                return;
            }
            Register();
            ZDO data = view.GetZDO();
            // Loads on the first valid frame, and again after a preview, so the stored pose
            // replaces the preview's folded one.
            if (!loaded || posingPreview) LoadPose(data);
            posingPreview = false;
            bool owner = view.IsOwner();
            float target = data.GetBool(LadderTargetKey, false) ? 1f : 0f;
            // Full travel between 0 and 1 takes about 3.29 s; the doors below take 0.65 s.
            phase = Mathf.MoveTowards(phase, target, Time.deltaTime / 3.2916667f);
            for (int index = 0; index < 2; index++)
            {
                // A door with no stored flag counts as open.
                float requested = data.GetBool(DoorTargets[index], true) ? 1f : 0f;
                float previous = doorPhase[index];
                float next = Mathf.MoveTowards(previous, requested, Time.deltaTime / 0.65f);
                // The owner trusts its own request. Other clients read the owner's published door
                // phase, so their door finishes only after the owner's has.
                float readback = owner ? requested : Mathf.Clamp01(data.GetFloat(DoorPhases[index], requested));
                if (Mathf.Abs(doorPhase[index] - requested) > 0.001f || doorBoxes[index] && !doorBoxes[index].enabled || Mathf.Abs(readback - requested) > 0.001f)
                {
                    // On the step that would reach the end, the door holds at 0.99 or 0.01 if a
                    // player is inside its final pose or, on a non-owner, the owner has not yet
                    // arrived. For example, a door opening with readback 0.5 waits at 0.99 until
                    // the owner's saved phase passes 0.999.
                    if ((requested > 0 ? next >= 0.999f : next <= 0.001f) &&
                        (DoorEndpointBlocked(index, requested) || (!owner && (requested > 0 ? readback < 0.999f : readback > 0.001f))))
                        next = requested > 0 ? 0.99f : 0.01f;
                }
                doorPhase[index] = next;
            }
            if (!owner)
            {
                // Non-owners move toward the owner's published phase, at 2 per second, only when
                // they drift from it by more than 0.12; smaller lag is left to the local
                // animation.
                float retained = Mathf.Clamp01(data.GetFloat(LadderPhaseKey, phase));
                if (Mathf.Abs(retained - phase) > 0.12f)
                    phase = Mathf.MoveTowards(phase, retained, Time.deltaTime * 2f);
            }
            else if (Time.time >= saveAt)
            {
                // The owner publishes ladder and door phases so other clients and late joiners can
                // follow.
                data.Set(LadderPhaseKey, phase);
                for (int index = 0; index < 2; index++) data.Set(DoorPhases[index], doorPhase[index]);
                saveAt = Time.time + 0.1f;
            }
            Apply();
        }

        /// <summary>
        /// Clamps stored phases into 0..1. Without a stored phase, each part starts at the endpoint
        /// its flag requests, so nothing animates on load.
        /// </summary>
        private void LoadPose(ZDO data)
        {
            // Old ZDOs had no phase and were necessarily fully deployed; only explicit requests animate.
            phase = Mathf.Clamp01(data.GetFloat(LadderPhaseKey, data.GetBool(LadderTargetKey) ? 1f : 0f));
            for (int index = 0; index < 2; index++)
                doorPhase[index] = Mathf.Clamp01(data.GetFloat(DoorPhases[index], data.GetBool(DoorTargets[index], true) ? 1f : 0f));
            loaded = true;
        }

        /// <summary>
        /// Maps phase 0..1 to key time 1..80 and interpolates the section's angle between the two
        /// surrounding keys. For p = 0.5 the key time is 40.5, between keys 39 and 52 with weight
        /// 1.5/13 ≈ 0.115. Section 2 turns from 0 to 180, giving about 20.8 degrees, and section 0
        /// stays at 90.
        /// </summary>
        private static float FoldAngle(float p, int section)
        {
            float keyTime = 1f + 79f * Mathf.Clamp01(p);
            for (int index = 1; index < foldKeys.GetLength(0); index++)
                if (keyTime <= foldKeys[index, 0])
                    return Mathf.Lerp(foldKeys[index - 1, section + 1], foldKeys[index, section + 1],
                        (keyTime - foldKeys[index - 1, 0]) / (foldKeys[index, 0] - foldKeys[index - 1, 0]));
            // Returns the last key's angle if the key time passes every key.
            return foldKeys[foldKeys.GetLength(0) - 1, section + 1];
        }

        /// <summary>
        /// Last posed values. They start at -1 so the first Apply always poses, and after that
        /// transforms are rewritten only when a phase changes.
        /// </summary>
        private float posedLadder = -1;
        private readonly float[] posedDoors = { -1f, -1f };

        private void Apply()
        {
            // Skips posing until five ladder sections and two doors are set.
            if (ladder.Length != 5 || doors.Length != 2) return;
            if (posedLadder != phase)
            {
                for (int index = 0; index < ladder.Length; index++) ladder[index].localRotation = Quaternion.AngleAxis(FoldAngle(phase, index), Vector3.back);
                // Keeps the boarding Ladder below the tip's pivot along the tip's local down axis,
                // at the tip length minus 0.3 and never less than 0.2.
                if (boarding) boarding.transform.position = ladder[ladder.Length - 1].TransformPoint(new Vector3(0, -Mathf.Max(0.2f, lastSectionLength - 0.3f), 0));
                posedLadder = phase;
            }
            for (int index = 0; index < 2; index++)
            {
                if (posedDoors[index] != doorPhase[index])
                {
                    // When fully open the bow door turns +105 degrees about up and the aft door
                    // −105, so the leaves swing in opposite directions.
                    doors[index].localRotation = Quaternion.AngleAxis(doorPhase[index] * (index == 0 ? 105f : -105f), Vector3.up);
                    posedDoors[index] = doorPhase[index];
                }
            }
            // Nothing is usable until the pose is loaded from a valid view, and the boarding
            // Ladder object is active only when fully deployed.
            bool ready = loaded && view && view.IsValid();
            bool deployed = ready && Deployed;
            if (boarding)
            {
                boarding.enabled = ready;
                if (boarding.gameObject.activeSelf != deployed) boarding.gameObject.SetActive(deployed);
            }
            // Ladder boxes collide only at either end of travel, never during a fold.
            foreach (BoxCollider box in ladderBoxes) if (box) box.enabled = ready && (Deployed || phase >= 0.999f);
            for (int index = 0; index < doorBoxes.Length; index++)
                if (doorBoxes[index])
                {
                    bool open = ready && (doorPhase[index] < 0.001f || doorPhase[index] > 0.999f);
                    // A door box that is off stays off while a player is inside its exact bounds,
                    // so it never switches on around them. Once a box is on, this check no longer
                    // runs.
                    if (open && !doorBoxes[index].enabled && CrewIn(PhysicalBounds(doorBoxes[index].transform.localToWorldMatrix, doorBoxes[index].center, doorBoxes[index].size), false)) open = false;
                    doorBoxes[index].enabled = open;
                }
            for (int index = 0; index < handles.Length; index++) if (handles[index])
                {
                    CaravanMovingHandle handle = handles[index].GetComponent<CaravanMovingHandle>();
                    if (handle) handle.enabled = ready;
                    // Only the fold handle has its own hit box; the door handles use the door
                    // boxes set above.
                    if (index == 0) { Collider hitArea = handles[index].GetComponent<Collider>(); if (hitArea) hitArea.enabled = ready; }
                }
        }

        private bool BlockedByCrew(int action)
        {
            // The ladder action tests every ladder box; a door action tests only that door's box,
            // with the default margin.
            foreach (Collider collider in action == 0 ? ladderBoxes : new[] { doorBoxes[action - 1] })
                if (collider is BoxCollider box && CrewIn(PhysicalBounds(box.transform.localToWorldMatrix, box.center, box.size))) return true;
            return false;
        }
        // Apply a box's full local transform, rather than treating its size as
        // independently axis-aligned. This covers imported rotations and non-uniform
        // local scale.
        private static Bounds PhysicalBounds(Matrix4x4 matrix, Vector3 center, Vector3 size)
        {
            // Starts at the transformed centre and grows to cover all eight transformed corners,
            // giving the world axis-aligned box around the rotated and scaled box.
            Bounds world = new(matrix.MultiplyPoint3x4(center), Vector3.zero);
            Vector3 half = size * 0.5f;
            for (int x = -1; x <= 1; x += 2) for (int y = -1; y <= 1; y += 2) for (int z = -1; z <= 1; z += 2)
                        world.Encapsulate(matrix.MultiplyPoint3x4(center + Vector3.Scale(half, new Vector3(x, y, z))));
            return world;
        }

        /// <summary>
        /// Predicts whether the door's panel box would touch a player once the door reaches the
        /// given endpoint.
        /// </summary>
        private bool DoorEndpointBlocked(int index, float endpoint)
        {
            BoxCollider panel = doorBoxes[index];
            if (!panel) return false;
            Transform door = doors[index];
            // The matrix chain below maps the panel into the door's current local space, applies
            // the door's local pose with this rotation, then maps parent to world. The door's
            // present rotation is thus replaced by the endpoint one.
            Quaternion orientation = Quaternion.AngleAxis(endpoint * (index == 0 ? 105f : -105f), Vector3.up);
            // Transform the full local box, not only its translation.
            return CrewIn(PhysicalBounds((door.parent ? door.parent.localToWorldMatrix : Matrix4x4.identity) *
                    Matrix4x4.TRS(door.localPosition, orientation, door.localScale) * door.worldToLocalMatrix *
                    panel.transform.localToWorldMatrix, panel.center, panel.size), false);
        }

        /// <summary>
        /// Gives world axis-aligned bounds around a capsule. The radius is scaled by the larger
        /// perpendicular axis scale. For an unscaled upright capsule with height 2 and radius 0.5,
        /// tip is 0.5, extent is (0.5, 1, 0.5), and size is (1, 2, 1).
        /// </summary>
        internal static Bounds CapsuleBounds(CapsuleCollider capsule)
        {
            Matrix4x4 matrix = capsule.transform.localToWorldMatrix;
            Vector3 axisX = matrix.MultiplyVector(Vector3.right), axisY = matrix.MultiplyVector(Vector3.up), axisZ = matrix.MultiplyVector(Vector3.forward);
            Vector3 axis = capsule.direction == 0 ? axisX : capsule.direction == 1 ? axisY : axisZ;
            float radiusScale = capsule.direction == 0 ? Mathf.Max(axisY.magnitude, axisZ.magnitude) : capsule.direction == 1 ? Mathf.Max(axisX.magnitude, axisZ.magnitude) : Mathf.Max(axisX.magnitude, axisY.magnitude);
            float radius = capsule.radius * radiusScale, tip = Mathf.Max(0, capsule.height * axis.magnitude * 0.5f - radius);
            Vector3 vector = axis.normalized * tip, extent = new Vector3(Mathf.Abs(vector.x), Mathf.Abs(vector.y), Mathf.Abs(vector.z)) + Vector3.one * radius;
            return new Bounds(matrix.MultiplyPoint3x4(capsule.center), extent * 2f);
        }

        private static bool CrewIn(Bounds bounds, bool margin = true)
        {
            // Bounds.Expand adds 0.45 to the size, so 0.225 on each side. Door endpoint and
            // collider checks pass false to use exact bounds.
            if (margin)
                bounds.Expand(0.45f);
            foreach (Player player in Player.GetAllPlayers())
                if (player && !player.IsDead())
                {
                    CapsuleCollider capsule = player.GetComponent<CapsuleCollider>();
                    if (capsule)
                    {
                        if (bounds.Intersects(CapsuleBounds(capsule))) return true;
                    }
                    else
                    {
                        // A player without a capsule gets a 0.45 × 1.8 × 0.45 box around the body
                        // centre.
                        Bounds body = new(player.transform.position + Vector3.up * 0.9f, new Vector3(0.45f, 1.8f, 0.45f));
                        if (bounds.Intersects(body)) return true;
                    }
                    // Also counts the player when their body point or foot point lies inside the
                    // bounds.
                    if (bounds.Contains(player.transform.position + Vector3.up * 0.9f) || bounds.Contains(player.transform.position + Vector3.up * 0.12f)) return true;
                }
            return false;
        }

        private bool DoorBusy(int index) { return doorPhase[index] > 0.001f && doorPhase[index] < 0.999f; }

        /// <summary>
        /// Owner-side handler. It repeats the checks because only the owner writes the target
        /// flags.
        /// </summary>
        private void OnRequest(long sender, int action)
        {
            if (!view || !view.IsValid() || !view.IsOwner() || action < 0 || action > 2) return;
            Player player = GameAccess.PlayerForSender(sender);
            // The sender must be a living player within 4 of the handle for that action.
            if (!player || player.IsDead() || handles.Length <= action || Vector3.Distance(player.transform.position, handles[action].position) > 4f) return;
            ZDO data = view.GetZDO();
            if (action == 0)
            {
                // Ladder changes are refused while the ship moves faster than 0.5 or while the
                // ladder is between endpoints.
                if (body && body.linearVelocity.magnitude > 0.5f) return;
                if (phase > 0.001f && phase < 0.999f) return;
                bool folded = data.GetBool(LadderTargetKey);
                if (BlockedByCrew(0)) return;
                data.Set(LadderTargetKey, !folded);
                // The current phase is written together with the new flag so clients start from
                // the owner's pose.
                data.Set(LadderPhaseKey, phase);
            }
            else
            {
                int index = action - 1;
                if (DoorBusy(index)) return;
                bool open = data.GetBool(DoorTargets[index], true);
                // Only closing a door is checked against crew; opening always goes ahead.
                if (open && BlockedByCrew(action)) return;
                data.Set(DoorTargets[index], !open);
                data.Set(DoorPhases[index], doorPhase[index]);
            }
        }

        /// <summary>
        /// Labels follow the requested state: the ladder's flips with the folded flag, and a door's
        /// with its open flag, which counts as open without a valid view.
        /// </summary>
        internal string Hover(int action)
        {
            if (action == 0) return view && view.IsValid() && view.GetZDO().GetBool(LadderTargetKey, false) ? "Разложить посадочную лестницу" : "Сложить посадочную лестницу";
            int index = action - 1;
            bool open = view && view.IsValid() ? view.GetZDO().GetBool(DoorTargets[index], true) : true;
            return (open ? "Закрыть" : "Открыть") + " дверь рубки";
        }

        /// <summary>
        /// Client-side copy of OnRequest's checks that messages the local player when refusing.
        /// True only means the RPC was sent; the owner still decides.
        /// </summary>
        internal bool Request(Player player, int action)
        {
            if (!player || player != Player.m_localPlayer || !view || !view.IsValid() || action < 0 || action > 2) return false;
            if (action == 0 && body && body.linearVelocity.magnitude > 0.5f) { player.Message(MessageHud.MessageType.Center, "Для складывания лестницы остановите корабль"); return false; }
            if (action == 0 && phase > 0.001f && phase < 0.999f) { player.Message(MessageHud.MessageType.Center, "Дождитесь остановки лестницы"); return false; }
            if (action > 0 && DoorBusy(action - 1)) { player.Message(MessageHud.MessageType.Center, "Дождитесь остановки двери"); return false; }
            // The crew check runs for the ladder and for closing an open door, as in OnRequest.
            if ((action == 0 || view.GetZDO().GetBool(DoorTargets[action - 1], true)) && BlockedByCrew(action)) { player.Message(MessageHud.MessageType.Center, "Освободите пространство у лестницы или двери"); return false; }
            view.InvokeRPC(RpcName, action);
            return true;
        }
    }

    /// <summary>
    /// Placed on each handle object. It passes hover and use on to its owner with its action index,
    /// and Apply enables it only when ready.
    /// </summary>
    internal sealed class CaravanMovingHandle : MonoBehaviour, Hoverable, Interactable
    {
        [SerializeField] internal CaravanMovingParts Owner;
        [SerializeField] internal int Action;

        public string GetHoverName() { return Owner ? Owner.Hover(Action) : "Механизм рубки"; }
        public string GetHoverText() { return Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>] " + GetHoverName()); }
        public float GetHoverOffset() { return 0f; }
        /// <summary>
        /// Holding use does nothing. A user that is not a Player becomes null, which Request
        /// rejects.
        /// </summary>
        public bool Interact(Humanoid user, bool hold, bool alt) { return !hold && Owner && Owner.Request(user as Player, Action); }
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
    }
}
