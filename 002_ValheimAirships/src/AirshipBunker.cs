/*
 * Keeps a per-ship fuel store as wood and coal counts in the airship's networked ZDO and lets one
 * player at a time edit it through an inventory chest. RequestOpen sends a request RPC; only the
 * ZDO owner answers, recording the player as user with a 30-second expiry and handing ownership to
 * the requester before replying. A granted reply makes the instance the static Active, and Update
 * then opens the chest, renews the expiry and closes when checks fail. While Active is set, the
 * Harmony patches below block input, free the cursor and freeze the camera.
 */
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using System.Linq;

namespace ValheimAirships;

[HarmonyPatch(typeof(Player), "TakeInput")]
static class BunkerPlayerInputPatch
{
    /// <summary>
    /// Priority.Last runs this postfix after other postfixes on the same method, so its false
    /// result is the one that remains.
    /// </summary>
    [HarmonyPriority(Priority.Last)]
    static void Postfix(ref bool __result)
    {
        if (AirshipBunker.BlocksInput)
            __result = false;
    }
}

[HarmonyPatch(typeof(PlayerController), "TakeInput")]
static class BunkerControllerInputPatch
{
    [HarmonyPriority(Priority.Last)]
    static void Postfix(ref bool __result)
    {
        if (AirshipBunker.BlocksInput)
            __result = false;
    }
}

[HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
static class BunkerCursorPatch
{
    static void Postfix()
    {
        // Runs after the game's own mouse-capture logic, undoing its cursor lock while the bunker
        // is open.
        if (AirshipBunker.IsOpen)
        {
            ZCursor.LockState = CursorLockMode.None;
            ZCursor.Show();
        }
    }
}

[HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
static class BunkerCameraPatch
{
    static bool Prefix()
    {
        // Returning false skips the original UpdateCamera entirely while the bunker is open.
        return !AirshipBunker.IsOpen;
    }
}

sealed class AirshipBunker : MonoBehaviour
{
    /// <summary>
    /// At most one bunker is Active per client, because RequestOpen closes any other before
    /// claiming this one.
    /// </summary>
    internal static AirshipBunker Active;
    /// <summary>
    /// Unscaled time up to which BlocksInput stays true; Close sets it 0.2 s ahead.
    /// </summary>
    static float inputBlockedUntil;

    ZNetView view;
    SkitaletsController controller;
    AirshipDefinition definition;
    /// <summary>
    /// pending is true from sending a request until a reply arrives or Update times it out.
    /// </summary>
    bool initialized, pending;
    bool chestOpened;
    AirshipFuelChest chest;
    /// <summary>
    /// pendingUntil first bounds the wait for a reply, then after a grant bounds the wait for
    /// CanMutate to succeed.
    /// </summary>
    float heartbeat, pendingUntil;
    /// <summary>
    /// Owner id captured at request time; OnResponse ignores replies from any other sender.
    /// </summary>
    long expectedOwner;

    /// <summary>
    /// Unity's object-to-bool conversion makes this false when Active is null or its object was
    /// destroyed.
    /// </summary>
    internal static bool IsOpen => Active;
    internal static bool BlocksInput => IsOpen || Time.unscaledTime < inputBlockedUntil;
    ZDO Data => view.GetZDO();

    internal int Wood => Data.GetInt("ma_bunker_wood");
    internal int Coal => Data.GetInt("ma_bunker_coal");
    internal int Capacity => definition.Spec.FuelCapacity;
    internal bool HasBurningFuel => controller.HasBurningFuel;
    internal bool Empty => Wood == 0 && Coal == 0;

    /// <summary>
    /// Safe to call repeatedly; if the view is not yet valid it returns before setting initialized,
    /// so a later call retries.
    /// </summary>
    internal void Initialize()
    {
        if (initialized)
            return;
        controller = GetComponent<SkitaletsController>();
        definition = AirshipDefinition.For(gameObject);
        view = GetComponent<ZNetView>();
        if (!view || !view.IsValid())
            return;
        view.Register<long>("MA_BunkerRequest", OnRequest);
        view.Register<bool>("MA_BunkerResponse", OnResponse);
        var wear = GetComponent<WearNTear>();
        if (wear)
            wear.m_onDestroyed += DropContents;
        // The chest UI object sits under the ship at the hatch position when one exists and
        // borrows the background of the first child Container, inactive ones included.
        var ui = new GameObject("MA_FuelChestUI");
        ui.transform.SetParent(transform, false);
        var hatch = transform.Find("MA_FuelHatch");
        if (hatch)
            ui.transform.localPosition = hatch.localPosition;
        chest = ui.AddComponent<AirshipFuelChest>();
        var container = GetComponentInChildren<Container>(true);
        chest.Setup(this, view, definition.Name + " — топливо (дерево/уголь)", container.m_bkg);
        initialized = true;
    }

    internal void RequestOpen()
    {
        if (!initialized || !Plugin.BalanceReady ||
            !Player.m_localPlayer ||
            !controller.IsOnDeck(Player.m_localPlayer.transform.position))
            return;
        // A second request on the already active bunker closes it instead.
        if (Active == this) { Close(); return; }
        if (Active) Active.Close();
        expectedOwner = Data.GetOwner();
        pending = true;
        pendingUntil = Time.time + 5f;
        view.InvokeRPC("MA_BunkerRequest", Player.m_localPlayer.GetPlayerID());
    }

    /// <summary>
    /// Every client registers this handler, but only the current ZDO owner acts on it.
    /// </summary>
    void OnRequest(long sender, long playerId)
    {
        if (!view.IsOwner())
            return;
        var player = GameAccess.PlayerForSender(sender, playerId);
        var aboard = player &&
            controller.IsOnDeck(player.transform.position);
        var user = Data.GetLong("ma_bunker_user");
        var expiry = Data.GetLong("ma_bunker_expiry");
        // Another player's claim blocks the request only while its expiry, in network-time ticks,
        // lies ahead; a claim whose holder stopped renewing for 30 s is taken over.
        if (user != 0L && user != playerId && expiry > ZNet.instance.GetTime().Ticks)
            aboard = false;
        if (!aboard)
        {
            view.InvokeRPC(sender, "MA_BunkerResponse", false);
            return;
        }
        // Order matters: controller state is saved and the claim written, the ZDO is force-sent to
        // the requester, and only then is ownership transferred.
        controller.SaveBeforeOwnerTransfer();
        Data.Set("ma_bunker_user", playerId);
        Data.Set("ma_bunker_expiry", ZNet.instance.GetTime().AddSeconds(30d).Ticks);
        ZDOMan.instance.ForceSendZDO(sender, Data.m_uid);
        Data.SetOwner(sender);
        controller.RefreshOwnership();
        view.InvokeRPC(sender, "MA_BunkerResponse", true);
    }

    void OnResponse(long sender, bool granted)
    {
        if (!pending || sender != expectedOwner)
            return;
        pending = false;
        if (granted)
        {
            Active = this;
            heartbeat = 0f;
            chestOpened = false;
            // The 5 s window restarts so ownership has time to arrive before Update gives up.
            pendingUntil = Time.time + 5f;
        }
        else if (Player.m_localPlayer)
            Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                "Бункер занят или недоступен");
    }

    /// <summary>
    /// True only if this client owns the ZDO, is the recorded user and stands on deck; on success
    /// it also calls EnsureOwnerState.
    /// </summary>
    internal bool CanMutate()
    {
        var player = Player.m_localPlayer;
        if (!view || !view.IsValid() || !view.IsOwner() ||
            !Plugin.BalanceReady || !player ||
            Data.GetLong("ma_bunker_user") != player.GetPlayerID() ||
            !controller.IsOnDeck(player.transform.position))
            return false;
        controller.EnsureOwnerState();
        return true;
    }

    void Update()
    {
        if (pending && Time.time > pendingUntil)
            pending = false;
        if (Active != this) return;
        if (!view || !view.IsValid() || !Player.m_localPlayer ||
            !controller.IsOnDeck(Player.m_localPlayer.transform.position) ||
            !Plugin.BalanceReady)
        {
            Close();
            return;
        }
        // Before the chest opens, a failing check is tolerated until pendingUntil; once the chest
        // is open, any failure closes it at once.
        if (!CanMutate())
        {
            if (chestOpened || Time.time > pendingUntil)
                Close();
            return;
        }
        if (!chestOpened)
        {
            chest.transform.position = Player.m_localPlayer.transform.position;
            chest.Reload(Wood, Coal,
                Data.GetBool("ma_bunker_cheated", false));
            InventoryGui.instance.Show(chest.Container, 1);
            chestOpened = true;
        }
        else if (!InventoryGui.IsVisible() ||
            GameAccess.Read<Container>(InventoryGui.instance,
                "m_currentContainer") != chest.Container)
        {
            Close();
            return;
        }
        // Renews the claim at most every 5 s, for example opening at t=100 writes expiry now+30 s
        // and the next renewal comes at t=105, so the claim lapses 30 s after the last renewal.
        if (CanMutate() && Time.time >= heartbeat)
        {
            Data.Set("ma_bunker_expiry",
                ZNet.instance.GetTime().AddSeconds(30d).Ticks);
            heartbeat = Time.time + 5f;
        }
    }

    internal void Close()
    {
        if (Active != this)
            return;
        Active = null;
        inputBlockedUntil = Time.unscaledTime + 0.2f;
        // Claim fields are cleared only while still owner; otherwise they lapse through the
        // expiry.
        if (view && view.IsValid() && view.IsOwner())
        {
            Data.Set("ma_bunker_user", 0L);
            Data.Set("ma_bunker_expiry", 0L);
        }
        // The inventory is hidden only if it still shows this chest, so another container the
        // player opened stays open.
        var covered = chestOpened && InventoryGui.instance &&
            GameAccess.Read<Container>(InventoryGui.instance,
                "m_currentContainer") == chest.Container;
        chestOpened = false;
        if (covered)
            InventoryGui.instance.Hide();
        if (chest)
            chest.Reload(0, 0, false);
    }

    /// <summary>
    /// Writes the chest's counts back to the ZDO; the cheated flag becomes true if any item in the
    /// inventory is cheated.
    /// </summary>
    internal void SaveInventory(Inventory inventory)
    {
        if (!CanMutate())
            return;
        Data.Set("ma_bunker_wood", inventory.CountItems("$item_wood"));
        Data.Set("ma_bunker_coal", inventory.CountItems("$item_coal"));
        Data.Set("ma_bunker_cheated",
            inventory.GetAllItems().Any(item => item.m_cheated));
        controller.SaveBeforeOwnerTransfer();
    }

    /// <summary>
    /// Coal counts three times as much as wood, so 10 wood and 4 coal give 10 + 12 = 22.
    /// </summary>
    internal double StoredEnergy => Wood + Coal * 3d;
    internal float Weight => Wood * ItemWeight("Wood") + Coal * ItemWeight("Coal");

    static float ItemWeight(string prefab) =>
        PrefabManager.Instance.GetPrefab(prefab)
            .GetComponent<ItemDrop>().m_itemData.m_shared.m_weight;

    /// <summary>
    /// Only the owner loads, and only into an empty tank; one unit of the preferred kind is used,
    /// falling back to the other kind when the preferred count is zero, so preferring coal with
    /// Coal=0 and Wood=5 loads one wood and leaves Wood=4.
    /// </summary>
    internal bool LoadFuel(Airships.Core.EnergyTank tank,
        Airships.Core.FuelKind preference)
    {
        if (!view.IsOwner() || tank.Energy > 0)
            return false;
        var kind = preference;
        if ((kind == Airships.Core.FuelKind.Coal ? Coal : Wood) == 0)
            kind = kind == Airships.Core.FuelKind.Coal ?
                Airships.Core.FuelKind.Wood : Airships.Core.FuelKind.Coal;
        var count = kind == Airships.Core.FuelKind.Coal ? Coal : Wood;
        if (count <= 0)
            return false;
        // With the chest open, the unit is taken from the chest inventory rather than the ZDO
        // count, and a missing item or failed removal throws.
        if (Active == this && chestOpened)
        {
            var items = chest.Inventory.GetAllItems();
            var item = items.FirstOrDefault(i => i.m_shared.m_name ==
                (kind == Airships.Core.FuelKind.Coal ? "$item_coal" : "$item_wood"));
            if (item == null)
                throw new System.InvalidOperationException("Fuel chest snapshot is stale");
            tank.LoadItem(kind, ItemWeight(kind == Airships.Core.FuelKind.Coal ? "Coal" : "Wood"));
            if (!chest.Inventory.RemoveItem(item, 1))
                throw new System.InvalidOperationException("Fuel chest snapshot is stale");
        }
        else
        {
            tank.LoadItem(kind, ItemWeight(kind == Airships.Core.FuelKind.Coal ? "Coal" : "Wood"));
            Data.Set(kind == Airships.Core.FuelKind.Coal ? "ma_bunker_coal" : "ma_bunker_wood", count - 1);
        }
        return true;
    }

    /// <summary>
    /// Hooked to the ship's destruction; only the owner spawns drops, then zeroes both counts.
    /// </summary>
    void DropContents()
    {
        if (!initialized || !view.IsValid() || !view.IsOwner())
            return;
        Drop("Wood", Wood);
        Drop("Coal", Coal);
        Data.Set("ma_bunker_wood", 0);
        Data.Set("ma_bunker_coal", 0);
    }

    /// <summary>
    /// Splits the count into stacks no larger than the prefab's max stack, so 120 with a max of 50
    /// gives 50, 50 and 20, each spawned 0.8 up with a random offset within 0.4 and carrying the
    /// stored cheated flag.
    /// </summary>
    void Drop(string name, int count)
    {
        var prefab = PrefabManager.Instance.GetPrefab(name);
        var max = prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize;
        while (count > 0)
        {
            var stack = Mathf.Min(count, max);
            var drop = Instantiate(prefab,
                transform.position + Vector3.up * 0.8f +
                    UnityEngine.Random.insideUnitSphere * 0.4f,
                Quaternion.identity).GetComponent<ItemDrop>();
            drop.m_itemData.m_stack = stack;
            drop.m_itemData.m_worldLevel = Game.m_worldLevel;
            drop.m_itemData.m_cheated = Data.GetBool("ma_bunker_cheated", false);
            GameAccess.Call(drop, "Save");
            count -= stack;
        }
    }

    /// <summary>
    /// Only clears Active; the input block and claim fields are left as they are.
    /// </summary>
    void OnDestroy()
    {
        if (Active == this) Active = null;
    }
}
