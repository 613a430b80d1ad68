// A plain stand-in of the game's own classes holding only the members this mod calls, so that its
// code runs; not the real game. This file: build pieces and the parts they carry (health, crafting
// station, ship and helm, ladder, chair, fire, rope line).
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Build pieces keep their health, creator and helm user in their ZDOs, and change them only on the
/// owning peer; other peers reach that peer through registered RPCs. Breaking a piece runs its
/// destroy callback, then drops its recoverable resources in stacks no larger than the item's
/// maximum stack size, then destroys the piece across the network. A helm is granted by its ship's
/// owner, and only to a player standing in or attached to the boat. The ship then hands its
/// ownership to that player's peer, so its owner-only physics run on the steering client. Chairs,
/// ladders, ropes and material overrides act only locally.
/// </summary>
public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public class Piece : MonoBehaviour
{
    public enum ComfortGroup { None, Fire, Bed, Banner, Chair, Table, Carpet }
    public enum PieceCategory { Misc, Crafting, Building, Furniture, Max }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }

    private static readonly List<Piece> s_allPieces = new List<Piece>();
    private static readonly int s_creator = "creator".GetStableHashCode();
    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public bool m_enabled = true;
    public PieceCategory m_category;
    public int m_comfort;
    public ComfortGroup m_comfortGroup;
    public GameObject m_comfortObject;
    public bool m_canBeRemoved = true;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];
    // Where the piece may stand; UpdatePlacementGhost judges these in this order.
    public ZNetView m_mustConnectTo;
    public bool m_supports;
    public bool m_waterPiece;
    public bool m_noInWater;
    public bool m_groundPiece;
    public bool m_groundOnly;
    public bool m_notOnWood;
    public bool m_isWood;
    public bool m_notOnTiltingSurface;
    public bool m_inCeilingOnly;
    public bool m_notOnFloor;
    public bool m_noClipping = true;
    /// <summary>The building tool's repair entry: it mends pieces instead of being placed.</summary>
    public bool m_repairPiece;
    private bool m_primaryTarget = true;
    private bool m_randomTarget = true;
    private bool m_invalidPlacementHighlight;
    private ZNetView m_nview;

    private void Awake()
    {
        s_allPieces.Add(this);
        m_nview = GetComponent<ZNetView>();
    }

    private void OnDestroy() => s_allPieces.Remove(this);

    public static void GetAllComfortPiecesInRadius(Vector3 p, float radius, List<Piece> pieces)
    {
        foreach (Piece piece in s_allPieces)
            if (piece.m_comfort > 0 && Vector3.Distance(piece.transform.position, p) <= radius) pieces.Add(piece);
    }

    /// <summary>A piece with a comfort object gives comfort only while that object is active.</summary>
    public int GetComfort() => m_comfortObject && !m_comfortObject.activeInHierarchy ? 0 : m_comfort;
    public bool CanBeRemoved() => m_canBeRemoved;

    public void SetCreator(long uid, string creatorName = "")
    {
        if (m_nview && m_nview.IsOwner()) m_nview.GetZDO().Set(s_creator, uid);
    }

    public long GetCreator() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetLong(s_creator) : 0L;
    public void SetInvalidPlacementHeightlight(bool enabled) => m_invalidPlacementHighlight = enabled;

    /// <summary>Drops the recoverable resources as items where the piece stood.</summary>
    internal void DropResources()
    {
        foreach (Requirement requirement in m_resources)
        {
            if (!requirement.m_recover || !requirement.m_resItem) continue;
            for (int left = requirement.m_amount; left > 0;)
            {
                ItemDrop drop = Instantiate(requirement.m_resItem.gameObject, transform.position + Vector3.up, Quaternion.identity).GetComponent<ItemDrop>();
                drop.m_itemData.m_stack = Mathf.Min(left, drop.m_itemData.m_shared.m_maxStackSize);
                left -= drop.m_itemData.m_stack;
                drop.Save();
            }
        }
    }
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    private int m_selected;

    /// <summary>The piece chosen in the build menu, the first until another is chosen.</summary>
    internal Piece GetSelectedPiece() => m_selected < m_pieces.Count && m_pieces[m_selected] ? m_pieces[m_selected].GetComponent<Piece>() : null;
    internal bool SetSelectedPiece(string name)
    {
        int index = m_pieces.FindIndex(piece => piece && piece.name == name);
        if (index >= 0) m_selected = index;
        return index >= 0;
    }
}

/// <summary>A piece's health, kept in its ZDO; it breaks at zero.</summary>
public class WearNTear : MonoBehaviour
{
    public float m_health = 100f;
    public HitData.DamageModifiers m_damages;
    public int m_minToolTier;
    public Action m_onDestroyed;
    private bool m_noRoofWear = true;
    private bool m_noSupportWear = true;
    private float m_lastRepair;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!m_nview || m_nview.GetZDO() == null) return;
        m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
        m_nview.Register("RPC_Remove", RPC_Remove);
        m_nview.Register("RPC_Repair", RPC_Repair);
    }

    private float Health => m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health);

    /// <summary>Asks the owner to restore full health; false when there is nothing to repair.</summary>
    public bool Repair()
    {
        if (!m_nview || !m_nview.IsValid() || Health >= m_health) return false;
        m_lastRepair = Time.time;
        m_nview.InvokeRPC("RPC_Repair");
        return true;
    }

    public void Damage(HitData hit) { if (m_nview && m_nview.IsValid()) m_nview.InvokeRPC("RPC_Damage", hit); }
    public void Remove() { if (m_nview && m_nview.IsValid()) m_nview.InvokeRPC("RPC_Remove"); }

    public void ApplyDamage(float damage, HitData hitData = null)
    {
        if (!m_nview || !m_nview.IsOwner() || Health <= 0f) return;
        m_nview.GetZDO().Set(ZDOVars.s_health, Health - damage);
        if (Health <= 0f) Break();
    }

    private void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsOwner() || !hit.CheckToolTier(m_minToolTier, true)) return;
        hit.ApplyResistance(m_damages, out HitData.DamageModifier modifier);
        ApplyDamage(hit.GetTotalDamage(), hit);
    }

    private void RPC_Remove(long sender)
    {
        if (!m_nview.IsOwner()) return;
        Piece piece = GetComponent<Piece>();
        if (piece && !piece.CanBeRemoved()) return;
        Break();
    }

    private void RPC_Repair(long sender) { if (m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_health, m_health); }

    private void Break()
    {
        m_onDestroyed?.Invoke();
        Piece piece = GetComponent<Piece>();
        if (piece) piece.DropResources();
        m_nview.Destroy();
    }
}

public class CraftingStation : MonoBehaviour
{
    private static List<CraftingStation> m_allStations = new List<CraftingStation>();
    public string m_name = "";
    public int m_level = 1;
    public float m_rangeBuild = 20f;

    /// <summary>A placement ghost is no working station.</summary>
    private void Awake() { if (!ZNetView.m_forceDisableInit) m_allStations.Add(this); }
    private void OnDestroy() => m_allStations.Remove(this);

    /// <summary>
    /// Always gives m_level and ignores checkExtensions. In the game, a station's level also rises
    /// with the extensions built near it.
    /// </summary>
    public int GetLevel(bool checkExtensions = true) => m_level;
    public float GetStationBuildRange() => m_rangeBuild;

    internal static bool HaveBuildStationInRange(string name, Vector3 point) =>
        m_allStations.Exists(station => station.m_name == name && Vector3.Distance(station.transform.position, point) <= station.GetStationBuildRange());
}

/// <summary>A boat: it floats on open water and its helm's user steers it.</summary>
public class Ship : MonoBehaviour
{
    public BoxCollider m_floatCollider;
    public ShipControlls m_shipControlls;
    public Transform m_controlGuiPos;
    public float m_force = 4f;
    private Rigidbody m_body;
    private ZNetView m_nview;
    private Vector3 m_steer;

    private void Awake()
    {
        m_body = GetComponent<Rigidbody>();
        m_nview = GetComponent<ZNetView>();
    }

    private void FixedUpdate()
    {
        if (!m_nview || !m_nview.IsValid()) return;
        UpdateOwner();
        CustomFixedUpdate(Time.fixedDeltaTime);
    }

    internal void Steer(Vector3 moveDir) => m_steer = moveDir;

    public bool IsPlayerInBoat(long playerID) =>
        Player.GetAllPlayers().Exists(player => player.GetPlayerID() == playerID && (player.GetStandingOnShip() == this
            || player.IsAttached() && player.GetAttachPoint() && player.GetAttachPoint().IsChildOf(transform)));

    /// <summary>The ship goes to the peer of the player at its helm.</summary>
    private void UpdateOwner()
    {
        if (!m_nview.IsOwner() || !m_shipControlls) return;
        long user = m_shipControlls.GetUser();
        Player pilot = user == 0L ? null : Player.GetAllPlayers().Find(player => player.GetPlayerID() == user);
        ZNetView pilotView = pilot ? pilot.GetComponent<ZNetView>() : null;
        if (pilotView && pilotView.IsValid() && pilotView.GetZDO().GetOwner() != m_nview.GetZDO().GetOwner())
            m_nview.GetZDO().SetOwner(pilotView.GetZDO().GetOwner());
    }

    /// <summary>The hull is lifted by the depth it sits in open water, damped, and pushed by its steering.</summary>
    private void CustomFixedUpdate(float fixedDeltaTime)
    {
        // In the game, a ship also sails with the wind and turns with its rudder. This stub only
        // lifts the hull by its depth in the water, damps its velocity and pushes it along the
        // helm's steering.
        if (!m_nview.IsOwner() || !m_body || !m_floatCollider) return;
        WaterVolume volume = null;
        float depth = Floating.GetWaterLevel(transform.position, ref volume) - m_floatCollider.bounds.min.y;
        if (!volume || depth <= 0f) return;
        m_body.AddForce(Vector3.up * Mathf.Min(depth, 1f) * 20f - m_body.linearVelocity * 0.5f, ForceMode.Acceleration);
        m_body.AddForce(transform.forward * m_steer.z * m_force, ForceMode.Acceleration);
        m_body.AddTorque(Vector3.up * m_steer.x * 0.5f, ForceMode.Acceleration);
    }
}

/// <summary>The helm: a player asks the ship's owner for it, then steers while attached.</summary>
public class ShipControlls : MonoBehaviour, Hoverable, Interactable, IDoodadController
{
    public Ship m_ship;
    public Transform m_attachPoint;
    public string m_attachAnimation = "attach_chair";
    public string m_hoverText = "$piece_ship";
    public float m_maxUseRange = 10f;
    public Vector3 m_detachOffset = new Vector3(0f, 0.5f, 0f);
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = m_ship ? m_ship.GetComponent<ZNetView>() : GetComponentInParent<ZNetView>();
        if (!m_nview || m_nview.GetZDO() == null) return;
        m_nview.Register<long>("RequestControl", RPC_RequestControl);
        m_nview.Register<long>("ReleaseControl", RPC_ReleaseControl);
        m_nview.Register<bool>("RequestRespons", RPC_RequestRespons);
    }

    public long GetUser() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_user) : 0L;
    public string GetHoverText() => Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>] " + m_hoverText);
    public string GetHoverName() => Localization.instance.Localize(m_hoverText);
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public Component GetControlledComponent() => m_ship;

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || !(character is Player player) || Vector3.Distance(player.transform.position, m_attachPoint.position) > m_maxUseRange) return false;
        m_nview.InvokeRPC("RequestControl", player.GetPlayerID());
        return false;
    }

    private void RPC_RequestControl(long sender, long playerID)
    {
        if (!m_nview.IsOwner()) return;
        long user = GetUser();
        bool granted = (user == 0L || user == playerID) && m_ship.IsPlayerInBoat(playerID);
        if (granted) m_nview.GetZDO().Set(ZDOVars.s_user, playerID);
        m_nview.InvokeRPC(sender, "RequestRespons", granted);
    }

    private void RPC_RequestRespons(long sender, bool granted)
    {
        Player player = Player.m_localPlayer;
        if (!player) return;
        if (!granted) { player.Message(MessageHud.MessageType.Center, "$msg_inuse"); return; }
        player.StartDoodadControl(this);
        player.AttachStart(m_attachPoint, null, false, false, true, m_attachAnimation, m_detachOffset);
    }

    private void RPC_ReleaseControl(long sender, long playerID)
    {
        if (m_nview.IsOwner() && GetUser() == playerID) m_nview.GetZDO().Set(ZDOVars.s_user, 0L);
    }

    public void OnUseStop(Player player)
    {
        if (m_nview.IsValid()) m_nview.InvokeRPC("ReleaseControl", player.GetPlayerID());
        player.AttachStop();
    }

    public void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block) { if (m_ship) m_ship.Steer(moveDir); }
}

public class Ladder : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "$piece_ladder";
    public Transform m_targetPos;
    public float m_useDistance = 2f;

    public string GetHoverText() => Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>] " + m_name);
    public string GetHoverName() => Localization.instance.Localize(m_name);
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    /// <summary>Climbing puts the character at the ladder's top.</summary>
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || Vector3.Distance(character.transform.position, transform.position) > m_useDistance) return false;
        character.transform.SetPositionAndRotation(m_targetPos.position, m_targetPos.rotation);
        return true;
    }
}

public class Chair : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "$piece_chair";
    public float m_useDistance = 2f;
    public Transform m_attachPoint;
    public Vector3 m_detachOffset = new Vector3(0f, 0.5f, 0f);
    public string m_attachAnimation = "attach_chair";
    public bool m_inShip;

    public string GetHoverText() => Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>] " + m_name);
    public string GetHoverName() => Localization.instance.Localize(m_name);
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !(character is Player player) || player.IsAttached() || Vector3.Distance(player.transform.position, m_attachPoint.position) > m_useDistance) return false;
        player.AttachStart(m_attachPoint, null, false, false, m_inShip, m_attachAnimation, m_detachOffset);
        return true;
    }
}

public class Bed : MonoBehaviour { }

public class Fireplace : MonoBehaviour
{
    public GameObject m_enabledObjectHigh;
}

/// <summary>A rope drawn from this object to the object its ZDO names, or hanging by an offset.</summary>
public class LineConnect : MonoBehaviour
{
    public string m_netViewPrefix = "";
    public bool m_hideIfNoConnection = true;
    public bool m_dynamicThickness = true;
    public bool m_dynamicSlack;
    public float m_slack = 0.3f;
    public Vector3 m_noConnectionWorldOffset = new Vector3(0f, -1f, 0f);
    private LineRenderer m_line;
    private ZNetView m_nview;

    private void Awake()
    {
        m_line = GetComponent<LineRenderer>();
        m_nview = GetComponentInParent<ZNetView>();
    }

    public void SetSlack(float slack) => m_slack = slack;

    private void LateUpdate()
    {
        if (!m_line) return;
        ZDOID target = m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetZDOID(m_netViewPrefix + "target") : ZDOID.None;
        GameObject peer = !target.IsNone() && ZNetScene.instance ? ZNetScene.instance.FindInstance(target) : null;
        m_line.enabled = peer || !m_hideIfNoConnection;
        m_line.positionCount = 2;
        m_line.SetPosition(0, transform.position);
        m_line.SetPosition(1, peer ? peer.transform.position : transform.position + m_noConnectionWorldOffset);
    }
}

/// <summary>Per-object material value overrides, kept until reset; the object's renderers draw with them.</summary>
public class MaterialMan : MonoBehaviour
{
    public static MaterialMan instance;
    private readonly Dictionary<GameObject, Dictionary<int, object>> m_values = new Dictionary<GameObject, Dictionary<int, object>>();

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public void SetValue<T>(GameObject go, int nameID, T value, bool overrideIfExists = true)
    {
        if (!m_values.TryGetValue(go, out Dictionary<int, object> values)) m_values[go] = values = new Dictionary<int, object>();
        if (overrideIfExists || !values.ContainsKey(nameID)) values[nameID] = value;
        Apply(go, values);
    }

    public void ResetValue(GameObject go, int nameID) { if (m_values.TryGetValue(go, out Dictionary<int, object> values) && values.Remove(nameID)) Apply(go, values); }

    /// <summary>Every renderer under the object, as it is now, gets the object's colour values.</summary>
    private static void Apply(GameObject go, Dictionary<int, object> values)
    {
        MaterialPropertyBlock block = new MaterialPropertyBlock();
        foreach (KeyValuePair<int, object> value in values) if (value.Value is Color color) block.SetColor(value.Key, color);
        foreach (Renderer renderer in go.GetComponentsInChildren<Renderer>(true)) renderer.SetPropertyBlock(block);
    }
}
