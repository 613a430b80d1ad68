/*
 * Lets a player sit at or hold onto a point on a ship without using an item, with the ship's ZDO
 * owner deciding who occupies each point. A local Interact sends a request RPC to the owner. The
 * owner checks the player and the free slot, writes the player ID under a per-Index ZDO key and
 * replies. The requester attaches only if that reply arrives within two seconds. The owner's
 * Update frees the slot once the stored player is no longer attached there. A static registry of
 * enabled points feeds Near, which the hover patch uses to offer the closest usable point.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ValheimAirships;

/// <summary>Equipment-free attachment seat; the owner of the ship's ZDO tracks its occupant.</summary>
internal sealed class AirshipPassengerPoint : MonoBehaviour, Hoverable, Interactable
{
    /// <summary>
    /// Attachment target, also the origin for the distance checks in Near and CanUse.
    /// </summary>
    [SerializeField] internal Transform Point;
    [SerializeField] internal string Animation = "attach_chair";
    /// <summary>
    /// Builds the ZDO key and RPC names, so points on one ship need distinct values or they share
    /// occupancy.
    /// </summary>
    [SerializeField] internal int Index;
    [SerializeField] internal bool Bow;
    /// <summary>
    /// When set, replaces the bow or bench default offset passed to AttachStart.
    /// </summary>
    internal Vector3? DetachOffset;
    private ZNetView view;
    private Ship ship;
    /// <summary>
    /// Holds every enabled point on every ship, so Near must filter by CanUse.
    /// </summary>
    private static readonly List<AirshipPassengerPoint> points = new();
    /// <summary>
    /// pendingUntil is the requester's window for accepting a reply; graceUntil is the owner's
    /// delay before checking that the stored user is attached.
    /// </summary>
    private float pendingUntil, graceUntil;
    private long observedUser;
    private void OnEnable() => points.Add(this);
    private void OnDisable() => points.Remove(this);
    internal static AirshipPassengerPoint Near(Player player)
    {
        // Squared distances avoid a square root: a point 1 m away horizontally gives 1.0, which is
        // below 1.3225 (1.15²), so it qualifies.
        AirshipPassengerPoint result = null; float best = 1.15f * 1.15f;
        foreach (AirshipPassengerPoint p in points)
            if (p && p.CanUse(player))
            {
                Vector3 d = p.Point.position - player.transform.position;
                // Height is ignored, so only horizontal distance picks the nearest point.
                d.y = 0; if (d.sqrMagnitude < best) { result = p; best = d.sqrMagnitude; }
            }
        return result;
    }
    private string Key => "ma_passenger_" + Index.ToString();
    /// <summary>
    /// Zero means free or no valid view.
    /// </summary>
    internal long User => view && view.IsValid() ? view.GetZDO().GetLong(Key) : 0;
    private void Start()
    {
        // RPCs are registered only if the view is valid here; a view that becomes valid later gets
        // no handlers.
        view = GetComponentInParent<ZNetView>(); ship = GetComponentInParent<Ship>();
        if (!view || !view.IsValid()) return;
        view.Register<long>(Key + "_request", Request);
        view.Register<bool>(Key + "_reply", Reply);
    }
    /// <summary>
    /// CanUse allows 2.5 m in 3D, looser than Near's 1.15 m horizontal limit, so a hovered point is
    /// still usable after a small step.
    /// </summary>
    internal bool CanUse(Player player) => player && view && view.IsValid() &&
        !player.IsDead() && !player.IsAttached() && player.GetDoodadController() == null && !player.IsEncumbered() &&
        Vector3.Distance(player.transform.position, Point.position) < 2.5f && AirshipHelmArea.OnPhysicalDeck(ship, player);
    public bool Interact(Humanoid human, bool hold, bool alt)
    {
        Player player = human as Player;
        // Interact always returns false; the actual attaching happens later in Reply.
        if (hold || player != Player.m_localPlayer || !CanUse(player)) return false;
        pendingUntil = Time.time + 2; view.InvokeRPC(Key + "_request", player.GetPlayerID());
        return false;
    }
    private void Request(long sender, long id)
    {
        // Only the owner answers, so concurrent requests are handled against one ZDO.
        if (!view.IsOwner()) return; Player player = GameAccess.PlayerForSender(sender, id);
        bool granted = CanUse(player) && User == 0;
        // The grace period keeps Update from clearing the claim before the requester has had time
        // to attach.
        if (granted) { view.GetZDO().Set(Key, id); observedUser = id; graceUntil = Time.time + 2; }
        view.InvokeRPC(sender, Key + "_reply", granted);
    }
    private void Reply(long sender, bool granted)
    {
        Player player = Player.m_localPlayer;
        // Replies from a non-owner, with no local player, or after the two-second window are
        // dropped.
        if (!view.IsValid() || sender != view.GetZDO().GetOwner() || !player || Time.time > pendingUntil) return;
        // Closing the window makes a duplicate reply a no-op.
        pendingUntil = 0;
        if (!granted) { player.Message(MessageHud.MessageType.Center, "$msg_inuse"); return; }
        // CanUse is checked again because the player may have moved or died during the round trip.
        if (CanUse(player))
            player.AttachStart(Point, null, false, false, true, Animation,
                DetachOffset ?? (Bow ? new Vector3(0, .15f, -.65f) : new Vector3(0, .1f, .45f)));
    }
    private void Update()
    {
        if (!view || !view.IsValid() || !view.IsOwner()) return;
        long user = User;
        // Any change of occupant, including one written by a previous owner, restarts the
        // two-second grace.
        if (user != observedUser) { observedUser = user; graceUntil = Time.time + 2; }
        if (user == 0 || Time.time < graceUntil) return;
        Player player = null; foreach (Player p in Player.GetAllPlayers()) if (p.GetPlayerID() == user) { player = p; break; }
        // Frees the slot when the stored player is not attached here with this animation, for
        // example after standing up or leaving.
        if (!GameAccess.AttachedAt(player, Point, Animation)) { view.GetZDO().Set(Key, 0); observedUser = 0; }
    }
    public string GetHoverName() => (Bow ? "Носовой упор" : "Место на лавочке");
    public string GetHoverText() => Localization.instance.Localize(GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>] " + (User != 0 ? "Занято" : Bow ? "Держаться за нос" : "Сесть"));
    public float GetHoverOffset() => 0;
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

/// <summary>
/// __0 is the hover object FindHoverObject produced; low priority lets other postfixes run first.
/// </summary>
[HarmonyPatch(typeof(Player), nameof(Player.FindHoverObject))]
internal static class AirshipPassengerHoverPatch
{
    [HarmonyPriority(Priority.Low)]
    private static void Postfix(Player __instance, ref GameObject __0)
    {
        // Non-local players, an open inventory, or blocked bunker input leave the hover untouched.
        if (__instance != Player.m_localPlayer || InventoryGui.IsVisible() || AirshipBunker.BlocksInput) return;
        // An external interactable wins; otherwise the nearest usable seat
        // becomes the hover object.
        if (__0 && __0.GetComponentInParent<Interactable>() != null) return;
        AirshipPassengerPoint point = AirshipPassengerPoint.Near(__instance);
        if (point) __0 = point.gameObject;
    }
}
