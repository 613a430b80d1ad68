// A plain stand-in of the game's own classes holding only the members this mod calls, so that its
// code runs; not the real game. This file: characters (the player and the creatures), their status
// effects, their AI and taming, and the hits they deal.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>Something a player steers while attached to it (a helm, a saddle).</summary>
public interface IDoodadController
{
    Component GetControlledComponent();
    void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block);
    void OnUseStop(Player player);
}

public class Character : MonoBehaviour
{
    private static readonly List<Character> s_characters = new List<Character>();
    public string m_name = "";
    /// <summary>Full health; the current health is kept in the ZDO.</summary>
    public float m_health = 10f;
    public float m_speed = 4f;
    public bool m_disableWhileSleeping;
    public Action m_onDeath;
    protected ZNetView m_nview;
    protected Rigidbody m_body;
    protected Vector3 m_moveDir;
    protected Vector3 m_lookDir = Vector3.forward;
    private static readonly int s_level = "level".GetStableHashCode();
    private readonly SEMan m_seman = new SEMan();
    private Collider m_lastGroundCollider;
    private Rigidbody m_lastGroundBody;
    private Rigidbody m_lastAttachBody;
    private float m_lastGroundTouch = 999f;
    private float m_maxAirAltitude;
    private float m_fallTimer;

    protected virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_maxAirAltitude = transform.position.y;
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    protected virtual void FixedUpdate()
    {
        if (!m_nview || !m_nview.IsOwner() || IsDead()) return;
        UpdateGroundContact(Time.fixedDeltaTime);
        UpdateMotion(Time.fixedDeltaTime);
    }

    /// <summary>Walks along the wanted direction, carried along by the body it stands on; falling is left to the body.</summary>
    protected void UpdateMotion(float dt)
    {
        if (!m_body || m_body.isKinematic) return;
        Vector3 walk = m_moveDir * m_speed;
        if (m_lastGroundBody && IsOnGround()) walk += m_lastGroundBody.GetPointVelocity(transform.position);
        m_body.linearVelocity = new Vector3(walk.x, m_body.linearVelocity.y, walk.z);
        if (m_moveDir.sqrMagnitude > 0.01f) m_lookDir = m_moveDir.normalized;
    }

    private void UpdateGroundContact(float dt)
    {
        m_lastGroundTouch += dt;
        int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        RaycastHit ground = default;
        foreach (RaycastHit hit in Physics.RaycastAll(transform.position + Vector3.up * 0.3f, Vector3.down, 0.5f, mask, QueryTriggerInteraction.Ignore))
            if (!hit.collider.transform.IsChildOf(transform) && (!ground.collider || hit.distance < ground.distance)) ground = hit;
        if (!ground.collider)
        {
            m_fallTimer += dt;
            m_maxAirAltitude = Mathf.Max(m_maxAirAltitude, transform.position.y);
            return;
        }
        m_lastGroundCollider = ground.collider;
        m_lastGroundBody = ground.rigidbody;
        m_lastGroundTouch = 0f;
        m_fallTimer = 0f;
        m_maxAirAltitude = transform.position.y;
    }

    private void ResetGroundContact()
    {
        m_lastGroundCollider = null;
        m_lastGroundBody = null;
        m_lastGroundTouch = 999f;
    }

    public static List<Character> GetAllCharacters() => s_characters;
    public bool IsPlayer() => this is Player;
    /// <summary>
    /// A fixed false in this stub, while the game reports the character's boss flag.
    /// </summary>
    public virtual bool IsBoss() => false;
    public bool IsDead() => GetHealth() <= 0f;
    public bool IsTamed() { Tameable tame = GetComponent<Tameable>(); return tame && tame.IsTamed(); }
    /// <summary>
    /// A fixed false in this stub, even while a player steers a saddle. The game reports true while
    /// the player rides a mount.
    /// </summary>
    public bool IsRiding() => false;
    public bool HaveRider() { Tameable tame = GetComponent<Tameable>(); return tame && tame.m_saddle && tame.m_saddle.HaveValidUser(); }
    public virtual bool IsAttached() => false;
    public float GetHealth() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, GetMaxHealth()) : GetMaxHealth();
    public float GetMaxHealth() => m_health * GetLevel();

    public void SetHealth(float health)
    {
        if (!m_nview || !m_nview.IsOwner()) return;
        bool wasDead = IsDead();
        m_nview.GetZDO().Set(ZDOVars.s_health, Mathf.Min(health, GetMaxHealth()));
        if (!wasDead && IsDead()) m_onDeath?.Invoke();
    }

    public int GetLevel() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetInt(s_level, 1) : 1;
    public void SetLevel(int level) { if (m_nview && m_nview.IsOwner()) m_nview.GetZDO().Set(s_level, level); }
    public void SetMoveDir(Vector3 dir) => m_moveDir = dir;
    public ZDOID GetZDOID() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public Ship GetStandingOnShip() => m_lastGroundBody && IsOnGround() ? m_lastGroundBody.GetComponent<Ship>() : null;
    public Vector3 GetVelocity() => m_body ? m_body.linearVelocity : Vector3.zero;
    public Vector3 GetCenterPoint() => transform.position + Vector3.up;
    public Vector3 GetLookDir() => m_lookDir;
    /// <summary>
    /// transitionTime is ignored here, so the look direction changes at once. In the game the
    /// character turns toward the new direction over that time.
    /// </summary>
    public void SetLookDir(Vector3 dir, float transitionTime = 0f) { if (dir.sqrMagnitude > 0f) m_lookDir = dir.normalized; }
    public bool IsOnGround() => m_lastGroundTouch < 0.2f;
    /// <summary>
    /// Weighed against a fixed 300 here. The game compares against the player's carry limit, which
    /// equipment can raise.
    /// </summary>
    public bool IsEncumbered() => this is Humanoid humanoid && humanoid.GetInventory().GetTotalWeight() > 300f;
    /// <summary>
    /// A fixed false in this stub. In the game a teleport takes time while the destination loads,
    /// and this reports it.
    /// </summary>
    public bool IsTeleporting() => false;
    /// <summary>
    /// A fixed false here, and so is InDodge below. The game reports whether an attack or a dodge
    /// is running.
    /// </summary>
    public bool InAttack() => false;
    public bool InDodge() => false;
    public SEMan GetSEMan() => m_seman;
    public Collider GetLastGroundCollider() => m_lastGroundCollider;
    public string GetHoverName() => Localization.instance.Localize(m_name);
    /// <summary>
    /// effects is ignored here, and only the velocity changes. In the game it also plays the jump
    /// effects.
    /// </summary>
    public void ForceJump(Vector3 vel, bool effects = true) { if (m_body) m_body.linearVelocity += vel; }

    /// <summary>A blow along the direction: the first thing within reach, not this character, takes it; a piece through its damage RPC.</summary>
    internal void Strike(Vector3 from, Vector3 direction, float reach, float damage)
    {
        RaycastHit first = default;
        foreach (RaycastHit hit in Physics.RaycastAll(from, direction, reach, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
            if (!hit.collider.transform.IsChildOf(transform) && (!first.collider || hit.distance < first.distance)) first = hit;
        WearNTear wear = first.collider ? first.collider.GetComponentInParent<WearNTear>() : null;
        if (wear) wear.Damage(new HitData { m_point = first.point, m_damage = damage, m_attacker = this });
    }

    /// <summary>The body this character stands on or is held by, if any.</summary>
    protected virtual Transform CarriedBy() => m_lastGroundBody && IsOnGround() ? m_lastGroundBody.transform : null;

    /// <summary>Where this character is on the networked object that carries it, for its ZSyncTransform.</summary>
    public bool GetRelativePosition(out ZDOID parent, out string attachJoint, out Vector3 relativePos, out Quaternion relativeRot, out Vector3 relativeVel)
    {
        Transform carrier = CarriedBy();
        ZNetView on = carrier ? carrier.GetComponentInParent<ZNetView>() : null;
        parent = on && on.IsValid() ? on.GetZDO().m_uid : ZDOID.None;
        attachJoint = "";
        relativePos = on ? on.transform.InverseTransformPoint(transform.position) : Vector3.zero;
        relativeRot = on ? Quaternion.Inverse(on.transform.rotation) * transform.rotation : Quaternion.identity;
        Rigidbody body = on ? on.GetComponent<Rigidbody>() : null;
        relativeVel = on ? on.transform.InverseTransformVector(GetVelocity() - (body ? body.GetPointVelocity(transform.position) : Vector3.zero)) : Vector3.zero;
        return !parent.IsNone();
    }
}

public class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    private ItemDrop.ItemData m_rightItem;
    public Inventory GetInventory() => m_inventory;
    internal ItemDrop.ItemData GetRightItem() => m_rightItem;

    /// <summary>Takes the item in hand, or puts it away when it is there already.</summary>
    protected void ToggleEquipped(ItemDrop.ItemData item) => m_rightItem = m_rightItem == item ? null : item;
}

public class Player : Humanoid
{
    public enum PlacementStatus { Valid, Invalid, BlockedbyPlayer, NoBuildZone, PrivateZone, MoreSpace, NoTeleportArea, ExtensionMissingStation, WrongBiome, NeedCultivated, NeedDirt, NotInDungeon, NoRayHits }
    public enum RequirementMode { CanBuild, IsKnown, CanAlmostBuild }

    public class Food
    {
        public string m_name;
        public ItemDrop.ItemData m_item;
        public float m_time;
        public float m_health;
        public float m_stamina;
        public float m_eitr;
    }

    private static readonly List<Player> s_players = new List<Player>();
    public static Player m_localPlayer;
    public Transform m_eye;
    private long m_playerID;
    private bool m_godMode;
    private bool m_ghostMode;
    private bool m_noPlacementCost;
    private IDoodadController m_doodadController;
    private bool m_attached;
    private bool m_attachedToShip;
    private bool m_inBed;
    private Transform m_attachPoint;
    private string m_attachAnimation = "";
    private Vector3 m_detachOffset;
    private GameObject m_hovering;
    private float m_lastHoverInteractTime;
    private int m_interactMask;
    private GameObject m_placementGhost;
    private GameObject m_placementMarkerInstance;
    private PlacementStatus m_placementStatus = PlacementStatus.Invalid;
    private int m_placeRayMask;
    private int m_placeRotation;
    private List<Food> m_foods = new List<Food>();
    private float m_foodUpdateTimer;
    private float m_foodRegenTimer;
    private float m_maxStamina = 50f;
    private float m_maxEitr;

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        m_placeRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        m_interactMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle", "character");
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    /// <summary>An attached player is held at its attach point.</summary>
    protected override void FixedUpdate()
    {
        if (m_nview && m_nview.IsOwner()) GetSEMan().Update(this, Time.fixedDeltaTime);
        if (!m_attached || !m_attachPoint) { base.FixedUpdate(); return; }
        transform.SetPositionAndRotation(m_attachPoint.position, m_attachPoint.rotation);
        if (m_body) m_body.linearVelocity = Vector3.zero;
    }

    protected override Transform CarriedBy() => m_attached ? m_attachPoint : base.CarriedBy();

    /// <summary>
    /// The local player's frame: it finds what it looks at, and takes the keys unless a window has
    /// them. 1 to 8 take the item in that hotbar slot in hand (or put it away); E uses the hovered
    /// object (Shift+E: its other use; E kept held: the use repeated); with a building tool in hand
    /// the chosen piece's ghost follows the view, and the left mouse button places it (or, with the
    /// repair tool, repairs the aimed piece) and the middle one removes the aimed piece; with a
    /// weapon in hand the left mouse button strikes along the view, 3 m far.
    /// Walking and standing up are the PlayerController's part.
    /// </summary>
    private void Update()
    {
        if (this != m_localPlayer || !m_nview || !m_nview.IsOwner() || IsDead()) return;
        bool takeInput = TakeInput();
        FindHoverObject(out m_hovering, out _);
        UpdatePlacement(takeInput);
        if (!takeInput) return;
        for (int slot = 0; slot < 8; slot++)
        {
            ItemDrop.ItemData item = Input.GetKeyDown(KeyCode.Alpha1 + slot) ? m_inventory.GetItemAt(slot, 0) : null;
            if (item != null) ToggleEquipped(item);
        }
        ItemDrop.ItemData weapon = GetRightItem();
        if (Input.GetKeyDown(KeyCode.Mouse0) && weapon != null && weapon.m_shared.m_damage > 0f) Strike(m_eye.position, m_eye.forward, 3f, weapon.m_shared.m_damage);
        bool alt = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
        if (Input.GetKeyDown(KeyCode.E)) Interact(m_hovering, false, alt);
        else if (Input.GetKey(KeyCode.E) && Time.time - m_lastHoverInteractTime > 0.2f) Interact(m_hovering, true, alt);
    }

    private void UpdatePlacement(bool takeInput)
    {
        Piece selected = GetSelectedPiece();
        Piece ghostOf = selected && !selected.m_repairPiece ? selected : null;
        if (ghostOf ? !m_placementGhost || m_placementGhost.name != ghostOf.name : m_placementGhost) SetupPlacementGhost(ghostOf);
        if (!selected) return;
        if (Hud.instance) Hud.instance.SetupPieceInfo(selected);
        UpdatePlacementGhost(false);
        if (!takeInput) return;
        if (Input.GetKeyDown(KeyCode.Mouse0))
        {
            if (selected.m_repairPiece) RepairPiece();
            else TryPlacePiece(selected);
        }
        if (Input.GetKeyDown(KeyCode.Mouse2)) RemovePiece();
    }

    /// <summary>The ghost is a copy of the piece that is not networked, still, and not hit by the player's rays.</summary>
    private void SetupPlacementGhost(Piece piece)
    {
        if (m_placementGhost) Destroy(m_placementGhost);
        m_placementGhost = null;
        if (!piece) return;
        ZNetView.m_forceDisableInit = true;
        m_placementGhost = Instantiate(piece.gameObject, transform.position, Quaternion.identity);
        ZNetView.m_forceDisableInit = false;
        m_placementGhost.name = piece.gameObject.name;
        foreach (Rigidbody body in m_placementGhost.GetComponentsInChildren<Rigidbody>(true)) body.isKinematic = true;
        foreach (Transform part in m_placementGhost.GetComponentsInChildren<Transform>(true)) part.gameObject.layer = LayerMask.NameToLayer("ghost");
    }

    private Piece AimedPiece() => PieceRayTest(out _, out _, out Piece piece, out _, out _, false) ? piece : null;

    private void RepairPiece()
    {
        Piece piece = AimedPiece();
        WearNTear wear = piece ? piece.GetComponent<WearNTear>() : null;
        if (wear && wear.Repair()) Message(MessageHud.MessageType.TopLeft, "$msg_repaired");
    }

    /// <summary>A piece that may be removed is taken down; its resources drop where it stood.</summary>
    private void RemovePiece()
    {
        Piece piece = AimedPiece();
        if (!piece) return;
        if (!piece.CanBeRemoved()) { Message(MessageHud.MessageType.Center, "$msg_cantremovenow"); return; }
        WearNTear wear = piece.GetComponent<WearNTear>();
        if (wear) wear.Remove();
    }

    public static List<Player> GetAllPlayers() => s_players;
    public long GetPlayerID() => m_playerID;
    internal void SetPlayerID(long id) => m_playerID = id;
    public bool PlacementCostDisabled => m_noPlacementCost;

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool topic = false)
    {
        if (this == m_localPlayer && MessageHud.instance) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    // Attaching to a seat or helm, and steering what the player is attached to.
    public IDoodadController GetDoodadController() => m_doodadController;
    public void StartDoodadControl(IDoodadController controller) => m_doodadController = controller;
    public void StopDoodadControl()
    {
        IDoodadController controller = m_doodadController;
        m_doodadController = null;
        controller?.OnUseStop(this);
    }
    public Ship GetControlledShip() => m_doodadController?.GetControlledComponent() as Ship;
    public override bool IsAttached() => m_attached;
    public Transform GetAttachPoint() => m_attachPoint;
    public bool IsAttachedToShip() => m_attached && m_attachedToShip;

    public void AttachStart(Transform attachPoint, GameObject colliderRoot, bool hideWeapons, bool isBed, bool onShip, string attachAnimation, Vector3 detachOffset)
    {
        m_attached = true;
        m_attachPoint = attachPoint;
        m_attachedToShip = onShip;
        m_inBed = isBed;
        m_attachAnimation = attachAnimation;
        m_detachOffset = detachOffset;
        transform.SetPositionAndRotation(attachPoint.position, attachPoint.rotation);
        ZSyncAnimation animation = GetComponent<ZSyncAnimation>();
        if (animation) animation.SetBool(attachAnimation, true);
    }

    public void AttachStop()
    {
        if (!m_attached) return;
        if (m_attachPoint) transform.position = m_attachPoint.TransformPoint(m_detachOffset);
        ZSyncAnimation animation = GetComponent<ZSyncAnimation>();
        if (animation) animation.SetBool(m_attachAnimation, false);
        m_attached = false;
        m_attachedToShip = false;
        m_inBed = false;
        m_attachPoint = null;
    }

    public Transform GetAttachCameraPoint() => m_attached ? m_attachPoint : null;

    /// <summary>The interactable object under the player's view, and the creature there.</summary>
    public void FindHoverObject(out GameObject hover, out Character hoverCreature)
    {
        hover = null;
        hoverCreature = null;
        Transform eye = m_eye ? m_eye : transform;
        if (!Physics.Raycast(eye.position, eye.forward, out RaycastHit hit, 3f, m_interactMask, QueryTriggerInteraction.Ignore)) return;
        hover = hit.collider.gameObject;
        hoverCreature = hit.collider.GetComponentInParent<Character>();
    }

    private void Interact(GameObject go, bool hold, bool alt)
    {
        Interactable interactable = go ? go.GetComponentInParent<Interactable>() : null;
        if (interactable == null) return;
        m_lastHoverInteractTime = Time.time;
        interactable.Interact(this, hold, alt);
    }

    public int GetComfortLevel() => SE_Rested.CalculateComfortLevel(this);
    /// <summary>Warmth: the campfire effect, while the player stays near the fire; under shelter the player rests there too.</summary>
    public void OnNearFire(Vector3 point)
    {
        StatusEffect fire = ObjectDB.instance ? ObjectDB.instance.GetStatusEffect(SEMan.s_statusEffectCampFire) : null;
        if (fire) GetSEMan().AddStatusEffect(fire);
        StatusEffect resting = ObjectDB.instance && InShelter() ? ObjectDB.instance.GetStatusEffect(SEMan.s_statusEffectResting) : null;
        if (resting) GetSEMan().AddStatusEffect(resting);
    }
    public bool InShelter() { Cover.GetCoverForPoint(GetCenterPoint(), out float cover, out bool roof); return cover >= 0.8f && roof; }
    public bool InBed() => m_inBed;
    public bool InIntro() => false;
    public bool InGodMode() => m_godMode;
    public bool InGhostMode() => m_ghostMode;
    public void SetGodMode(bool godMode) => m_godMode = godMode;
    public void SetGhostMode(bool ghostmode) => m_ghostMode = ghostmode;
    public bool IsDebugFlying() => false;
    public float GetMaxStamina() => m_maxStamina;
    public float GetMaxEitr() => m_maxEitr;
    private void SetMaxHealth(float health, bool flashBar) => m_health = health;
    private void SetMaxStamina(float stamina, bool flashBar) => m_maxStamina = stamina;
    private void SetMaxEitr(float eitr, bool flashBar) => m_maxEitr = eitr;

    /// <summary>
    /// distantTeleport is ignored: the move is instant and always returns true. The game refuses a
    /// teleport while one is already running, and for a far target waits for the area to load.
    /// </summary>
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        transform.SetPositionAndRotation(pos, rot);
        if (m_body) m_body.linearVelocity = Vector3.zero;
        return true;
    }

    /// <summary>Jumping stands an attached player up; the moves go to what it steers, or walk it when it is free.</summary>
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
        if (jump && (m_attached || m_doodadController != null))
        {
            StopDoodadControl();
            AttachStop();
        }
        if (m_doodadController != null) m_doodadController.ApplyControlls(movedir, m_lookDir, run, autoRun, blockHold);
        else SetMoveDir(m_attached ? Vector3.zero : transform.rotation * movedir);
    }

    /// <summary>The player takes input unless a menu or a text field has it.</summary>
    public bool TakeInput() => !InventoryGui.IsVisible() && !Menu.IsVisible() && !Console.IsVisible() && !TextInput.IsVisible() && !(Chat.instance && Chat.instance.HasFocus());

    // Building with the hammer.
    public PlacementStatus GetPlacementStatus() => m_placementStatus;
    /// <summary>The piece chosen in the build menu of the tool in hand.</summary>
    public Piece GetSelectedPiece() { PieceTable table = GetRightItem()?.m_shared.m_buildPieces; return table ? table.GetSelectedPiece() : null; }

    /// <summary>
    /// mode is ignored here, so every mode asks the same as CanBuild: the station in range and
    /// enough materials. In the game the modes check different things.
    /// </summary>
    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        if (m_noPlacementCost) return true;
        if (piece.m_craftingStation && !CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, transform.position)) return false;
        foreach (Piece.Requirement requirement in piece.m_resources)
            if (requirement.m_resItem && m_inventory.CountItems(requirement.m_resItem.m_itemData.m_shared.m_name) < requirement.m_amount) return false;
        return true;
    }

    /// <summary>Where the view ray meets something a piece can stand on; water counts when asked.</summary>
    public bool PieceRayTest(out Vector3 point, out Vector3 normal, out Piece piece, out Heightmap heightmap, out Collider waterSurface, bool water)
    {
        point = normal = Vector3.zero;
        piece = null;
        heightmap = null;
        waterSurface = null;
        Transform eye = m_eye ? m_eye : transform;
        float reach = 50f;
        if (Physics.Raycast(eye.position, eye.forward, out RaycastHit hit, reach, m_placeRayMask, QueryTriggerInteraction.Ignore))
        {
            point = hit.point;
            normal = hit.normal;
            piece = hit.collider.GetComponentInParent<Piece>();
            heightmap = hit.collider.GetComponent<Heightmap>();
            reach = hit.distance;
        }
        if (water && eye.forward.y < 0f && ZoneSystem.instance)
        {
            // The ray meets the sea surface before anything solid where the area is open water.
            float distance = (eye.position.y - ZoneSystem.instance.m_waterLevel) / -eye.forward.y;
            WaterVolume volume = WaterVolume.At(eye.position + eye.forward * distance);
            if (distance >= 0f && distance < reach && volume)
            {
                point = eye.position + eye.forward * distance;
                normal = Vector3.up;
                piece = null;
                heightmap = null;
                waterSurface = volume.GetComponent<Collider>();
                return true;
            }
        }
        return reach < 50f;
    }

    public bool TestGhostClipping(GameObject ghost, float maxPenetration)
    {
        foreach (Collider own in ghost.GetComponentsInChildren<Collider>())
        {
            if (!own.enabled || own.isTrigger) continue;
            foreach (Collider other in Physics.OverlapBox(own.bounds.center, own.bounds.extents, Quaternion.identity, m_placeRayMask, QueryTriggerInteraction.Ignore))
            {
                if (other.transform.IsChildOf(ghost.transform) || other.GetComponent<Heightmap>()) continue;
                if (Physics.ComputePenetration(own, own.transform.position, own.transform.rotation, other, other.transform.position, other.transform.rotation, out Vector3 direction, out float distance)
                    && distance > maxPenetration) return true;
            }
        }
        return false;
    }

    /// <summary>Moves the ghost to the aimed point and judges the spot, one rule of the piece after another.</summary>
    public void UpdatePlacementGhost(bool flashGuardStone)
    {
        // flashGuardStone is ignored here. In the game it makes a guard stone that covers the spot
        // flash. The game also refuses spots in warded or no-build areas and spots away from a
        // needed station extension. The checks below never give those statuses.
        if (!m_placementGhost) return;
        Piece piece = m_placementGhost.GetComponent<Piece>();
        bool water = piece.m_waterPiece || piece.m_noInWater;
        if (!PieceRayTest(out Vector3 point, out Vector3 normal, out Piece hitPiece, out Heightmap heightmap, out Collider waterSurface, water))
        {
            m_placementGhost.SetActive(false);
            m_placementStatus = PlacementStatus.NoRayHits;
            return;
        }
        m_placementGhost.SetActive(true);
        m_placementGhost.transform.rotation = Quaternion.Euler(0f, 22.5f * m_placeRotation, 0f);
        m_placementGhost.transform.position = point;
        Collider ghostCollider = m_placementGhost.GetComponentInChildren<Collider>();
        if (ghostCollider)
        {
            // The ghost rests on the point with the part of its collider that lies deepest along the normal.
            Vector3 closest = ghostCollider.ClosestPoint(point - normal * 1000f);
            Vector3 offset = m_placementGhost.transform.position - closest;
            m_placementGhost.transform.position = point + offset;
        }
        m_placementStatus = PlacementStatus.Valid;
        if (piece.m_mustConnectTo && !(hitPiece && Utils.GetPrefabName(hitPiece.gameObject) == piece.m_mustConnectTo.name))
            m_placementStatus = PlacementStatus.Invalid;
        else if (piece.m_supports && !heightmap && !hitPiece && !waterSurface)
            m_placementStatus = PlacementStatus.Invalid;
        else if (piece.m_waterPiece && !waterSurface)
            m_placementStatus = PlacementStatus.Invalid;
        else if (piece.m_noInWater && waterSurface)
            m_placementStatus = PlacementStatus.Invalid;
        else if (piece.m_groundPiece && !heightmap)
            m_placementStatus = PlacementStatus.Invalid;
        else if (piece.m_groundOnly && hitPiece)
            m_placementStatus = PlacementStatus.Invalid;
        else if (piece.m_notOnWood && hitPiece && hitPiece.m_isWood)
            m_placementStatus = PlacementStatus.Invalid;
        else if (piece.m_notOnTiltingSurface && normal.y < 0.8f)
            m_placementStatus = PlacementStatus.Invalid;
        else if (piece.m_inCeilingOnly && normal.y > -0.5f)
            m_placementStatus = PlacementStatus.Invalid;
        else if (piece.m_notOnFloor && normal.y > 0.8f)
            m_placementStatus = PlacementStatus.Invalid;
        else if (piece.m_noClipping && TestGhostClipping(m_placementGhost, 0.2f))
            m_placementStatus = PlacementStatus.Invalid;
        piece.SetInvalidPlacementHeightlight(m_placementStatus != PlacementStatus.Valid);
    }

    public bool TryPlacePiece(Piece piece)
    {
        UpdatePlacementGhost(true);
        if (m_placementStatus == PlacementStatus.NoRayHits) return false;
        if (m_placementStatus == PlacementStatus.MoreSpace) { Message(MessageHud.MessageType.Center, "$msg_needspace"); return false; }
        if (m_placementStatus != PlacementStatus.Valid) { Message(MessageHud.MessageType.Center, "$msg_invalidplacement"); return false; }
        if (!HaveRequirements(piece, RequirementMode.CanBuild)) { Message(MessageHud.MessageType.Center, "$msg_missingrequirement"); return false; }
        PlacePiece(piece);
        return true;
    }

    private void PlacePiece(Piece piece)
    {
        GameObject prefab = ZNetScene.instance.GetPrefab(Utils.GetPrefabName(piece.gameObject));
        GameObject placed = Instantiate(prefab, m_placementGhost.transform.position, m_placementGhost.transform.rotation);
        placed.GetComponent<Piece>().SetCreator(m_playerID);
        if (m_noPlacementCost) return;
        foreach (Piece.Requirement requirement in piece.m_resources)
            if (requirement.m_resItem) m_inventory.RemoveItem(requirement.m_resItem.m_itemData.m_shared.m_name, requirement.m_amount);
    }
}

public class PlayerController : MonoBehaviour
{
    private Player m_character;
    private void Awake() => m_character = GetComponent<Player>();
    public bool TakeInput() => m_character && m_character == Player.m_localPlayer && m_character.TakeInput();

    /// <summary>Each step the keys become the player's controls: W, A, S, D move it, Space is the jump key.</summary>
    private void FixedUpdate()
    {
        if (!m_character || m_character != Player.m_localPlayer) return;
        bool input = TakeInput();
        Vector3 move = input ? new Vector3(Axis(KeyCode.D, KeyCode.A), 0f, Axis(KeyCode.W, KeyCode.S)) : Vector3.zero;
        m_character.SetControls(move.normalized, false, false, false, false, false, false, input && Input.GetKeyDown(KeyCode.Space), false, false, false, false);
    }

    private static float Axis(KeyCode plus, KeyCode minus) => (Input.GetKey(plus) ? 1f : 0f) - (Input.GetKey(minus) ? 1f : 0f);
}

public class SEMan
{
    public static readonly int s_statusEffectRested = "Rested".GetStableHashCode();
    public static readonly int s_statusEffectResting = "Resting".GetStableHashCode();
    public static readonly int s_statusEffectCampFire = "CampFire".GetStableHashCode();
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    private HashSet<int> m_statusEffectsHashSet = new HashSet<int>();

    public StatusEffect AddStatusEffect(StatusEffect effect)
    {
        StatusEffect known = GetStatusEffect(effect.NameHash());
        if (known) { known.m_time = 0f; return known; }
        StatusEffect copy = UnityEngine.Object.Instantiate(effect);
        copy.name = effect.name;
        m_statusEffects.Add(copy);
        m_statusEffectsHashSet.Add(copy.NameHash());
        return copy;
    }

    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.Find(effect => effect.NameHash() == nameHash);
    public List<StatusEffect> GetStatusEffects() => m_statusEffects;
    public bool HaveStatusEffect(int nameHash) => m_statusEffectsHashSet.Contains(nameHash);

    /// <summary>Each effect does its work, and ends once it has run longer than its time to live (none: until removed).</summary>
    internal void Update(Player player, float dt)
    {
        foreach (StatusEffect effect in m_statusEffects.ToArray())
        {
            effect.m_time += dt;
            effect.UpdateStatusEffect(player, dt);
            if (effect.m_ttl > 0f && effect.m_time > effect.m_ttl) RemoveStatusEffect(effect.NameHash());
        }
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        m_statusEffectsHashSet.Remove(nameHash);
        return m_statusEffects.RemoveAll(effect => effect.NameHash() == nameHash) > 0;
    }
}

public class StatusEffect : ScriptableObject
{
    public float m_ttl;
    public EffectList m_startEffects = new EffectList();
    internal float m_time;
    public int NameHash() => name.GetStableHashCode();
    /// <summary>How long the effect lasts in all (its time to live), as SetDuration sets it.</summary>
    public float GetDuration() => m_ttl;
    public void SetDuration(float duration) => m_ttl = duration;
    internal virtual void UpdateStatusEffect(Player player, float dt) { }
}

public class SE_Stats : StatusEffect { }

public class SE_Rested : SE_Stats
{
    public float m_baseTTL = 300f;
    public float m_TTLPerComfortLevel = 60f;

    public static int CalculateComfortLevel(Player player) => CalculateComfortLevel(player.InShelter(), player.transform.position);

    /// <summary>One, one more under a roof, plus the best comfort of each kind of piece near by.</summary>
    public static int CalculateComfortLevel(bool inShelter, Vector3 position)
    {
        int comfort = inShelter ? 2 : 1;
        List<Piece> pieces = new List<Piece>();
        Piece.GetAllComfortPiecesInRadius(position, 10f, pieces);
        Dictionary<Piece.ComfortGroup, int> best = new Dictionary<Piece.ComfortGroup, int>();
        foreach (Piece piece in pieces)
        {
            if (piece.m_comfortGroup == Piece.ComfortGroup.None) { comfort += piece.GetComfort(); continue; }
            best.TryGetValue(piece.m_comfortGroup, out int value);
            best[piece.m_comfortGroup] = Mathf.Max(value, piece.GetComfort());
        }
        foreach (int value in best.Values) comfort += value;
        return comfort;
    }
}

/// <summary>Resting: once the player has rested for the delay, it is rested, the longer the more comfort there is around it.</summary>
public class SE_Cozy : SE_Stats
{
    public float m_delay = 10f;
    private float m_rest;

    internal override void UpdateStatusEffect(Player player, float dt)
    {
        m_rest += dt;
        StatusEffect known = m_rest >= m_delay ? ObjectDB.instance.GetStatusEffect(SEMan.s_statusEffectRested) : null;
        if (!known) return;
        SE_Rested rested = (SE_Rested)player.GetSEMan().AddStatusEffect(known);
        rested.m_ttl = rested.m_baseTTL + (SE_Rested.CalculateComfortLevel(player) - 1) * rested.m_TTLPerComfortLevel;
    }
}

public class EffectList
{
    public class EffectData
    {
        public GameObject m_prefab;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];
}

public class HitData
{
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak }

    public struct DamageModifiers
    {
        public DamageModifier m_modifier;
    }

    public Vector3 m_point;
    public float m_damage;
    public int m_toolTier;
    public Character m_attacker;

    public Character GetAttacker() => m_attacker;
    public float GetTotalDamage() => m_damage;
    public bool CheckToolTier(int minToolTier, bool alwaysAllowTierZero) => m_toolTier >= minToolTier || (alwaysAllowTierZero && minToolTier == 0);

    public void ApplyResistance(DamageModifiers modifiers, out DamageModifier significantModifier)
    {
        significantModifier = modifiers.m_modifier;
        switch (modifiers.m_modifier)
        {
            case DamageModifier.Resistant: m_damage *= 0.5f; break;
            case DamageModifier.VeryResistant: m_damage *= 0.25f; break;
            case DamageModifier.Weak: m_damage *= 1.5f; break;
            case DamageModifier.VeryWeak: m_damage *= 2f; break;
            case DamageModifier.Immune: case DamageModifier.Ignore: m_damage = 0f; break;
        }
    }
}

public class BaseAI : MonoBehaviour
{
    protected Character m_character;
    protected Vector3 m_patrolPoint;

    protected virtual void Awake()
    {
        m_character = GetComponent<Character>();
        m_patrolPoint = transform.position;
    }

    public void StopMoving() { if (m_character) m_character.SetMoveDir(Vector3.zero); }
    public void SetPatrolPoint() => m_patrolPoint = transform.position;
}

public class MonsterAI : BaseAI
{
    private GameObject m_follow;
    private GameObject m_attackTarget;
    private float m_attackTime;

    internal void SetAttackTarget(GameObject target) => m_attackTarget = target;

    /// <summary>A wild creature set on a target turns to it and strikes at it once a second, 2 m far, for 10.</summary>
    private void Update()
    {
        if (!m_attackTarget || !m_character || m_character.IsTamed() || Time.time - m_attackTime < 1f) return;
        m_attackTime = Time.time;
        Vector3 toward = m_attackTarget.transform.position - m_character.GetCenterPoint();
        m_character.SetLookDir(toward);
        m_character.Strike(m_character.GetCenterPoint(), toward.normalized, 2f, 10f);
    }

    public GameObject GetFollowTarget() => m_follow;
    public void SetFollowTarget(GameObject go) => m_follow = go;
    public void MakeTame() { Tameable tame = GetComponent<Tameable>(); if (tame) tame.Tame(); }
}

public class Tameable : MonoBehaviour
{
    public Sadle m_saddle;
    private ZNetView m_nview;
    private static readonly int s_tamed = "tamed".GetStableHashCode();

    private void Awake() => m_nview = GetComponent<ZNetView>();

    public bool IsTamed() => m_nview && m_nview.IsValid() && m_nview.GetZDO().GetBool(s_tamed);
    internal void Tame() { if (m_nview && m_nview.IsOwner()) m_nview.GetZDO().Set(s_tamed, true); }
    public void SetText(string text) { if (m_nview && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_tamedName, text); }
}

public class Procreation : MonoBehaviour
{
    public GameObject m_offspring;
    public float m_pregnancyDuration = 60f;
    public float m_updateInterval = 10f;
    public float m_spawnOffset = 2f;
    public float m_spawnOffsetMax;
    public int m_requiredLovePoints = 4;
    private static readonly int s_lovePoints = "lovePoints".GetStableHashCode();
    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();
    private void Start() => InvokeRepeating(nameof(Procreate), m_updateInterval, m_updateInterval);

    public int GetLovePoints() => m_nview.GetZDO().GetInt(s_lovePoints);

    /// <summary>A tamed animal gains love over time, carries after enough, and gives birth when due.</summary>
    public void Procreate()
    {
        if (!m_nview || !m_nview.IsOwner() || !GetComponent<Character>().IsTamed()) return;
        ZDO zdo = m_nview.GetZDO();
        if (IsPregnant())
        {
            if (!IsDue()) return;
            zdo.Set(ZDOVars.s_pregnant, 0L);
            GameObject child = Instantiate(m_offspring, transform.position + transform.forward * m_spawnOffset, transform.rotation);
            child.GetComponent<Tameable>()?.Tame();
            return;
        }
        // In this stub a tamed animal gains a love point every interval, unconditionally. In the
        // game love depends on a partner of its kind being near and on a chance roll, and a
        // crowded area stops it.
        int love = GetLovePoints() + 1;
        zdo.Set(s_lovePoints, love);
        if (love >= m_requiredLovePoints) { zdo.Set(s_lovePoints, 0); MakePregnant(); }
    }

    private bool IsPregnant() => m_nview.GetZDO().GetLong(ZDOVars.s_pregnant, 0L) != 0L;
    private bool IsDue() => IsPregnant() && (ZNet.instance.GetTime() - new DateTime(m_nview.GetZDO().GetLong(ZDOVars.s_pregnant, 0L))).TotalSeconds > m_pregnancyDuration;
    private void MakePregnant() => m_nview.GetZDO().Set(ZDOVars.s_pregnant, ZNet.instance.GetTime().Ticks);
}

public class Growup : MonoBehaviour
{
    public float m_growTime = 60f;
    public GameObject m_grownPrefab;
    private ZNetView m_nview;
    private static readonly int s_spawnTime = "spawntime".GetStableHashCode();

    private void Awake() => m_nview = GetComponent<ZNetView>();
    private void Start()
    {
        if (m_nview && m_nview.IsOwner() && m_nview.GetZDO().GetLong(s_spawnTime) == 0L) m_nview.GetZDO().Set(s_spawnTime, ZNet.instance.GetTime().Ticks);
        InvokeRepeating(nameof(GrowUpdate), 1f, 1f);
    }

    /// <summary>A young animal turns into its grown form once its time has passed.</summary>
    private void GrowUpdate()
    {
        if (!m_nview || !m_nview.IsOwner() || !m_grownPrefab) return;
        if ((ZNet.instance.GetTime() - new DateTime(m_nview.GetZDO().GetLong(s_spawnTime))).TotalSeconds < m_growTime) return;
        GameObject grown = Instantiate(m_grownPrefab, transform.position, transform.rotation);
        if (GetComponent<Character>().IsTamed()) grown.GetComponent<Tameable>()?.Tame();
        m_nview.Destroy();
    }
}

/// <summary>The saddle of a tamed mount.</summary>
public class Sadle : MonoBehaviour, IDoodadController
{
    private static readonly int s_user = "user".GetStableHashCode();
    private ZNetView m_nview;
    private bool m_haveValidUser;

    private void Awake() => m_nview = GetComponentInParent<ZNetView>();

    public Vector3 GetPosition() => transform.position;
    public Component GetControlledComponent() => GetComponentInParent<Character>();
    public void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block) => GetComponentInParent<Character>().SetMoveDir(moveDir);
    public void OnUseStop(Player player) { if (m_nview && m_nview.IsOwner()) m_nview.GetZDO().Set(s_user, 0L); CalculateHaveValidUser(); }
    internal bool HaveValidUser() => m_haveValidUser;

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || !(character is Player player) || !m_nview || !m_nview.IsValid()) return false;
        long user = m_nview.GetZDO().GetLong(s_user);
        if (user != 0L && user != player.GetPlayerID()) return false;
        m_nview.GetZDO().Set(s_user, player.GetPlayerID());
        player.StartDoodadControl(this);
        CalculateHaveValidUser();
        return true;
    }

    private void CalculateHaveValidUser()
    {
        long user = m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetLong(s_user) : 0L;
        m_haveValidUser = user != 0L && Player.GetAllPlayers().Exists(player => player.GetPlayerID() == user && !player.IsDead());
    }
}
