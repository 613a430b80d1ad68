// A plain stand-in of the game's own classes holding only the members this mod calls, so that its
// code runs; not the real game. This file: items, inventories, containers and the inventory window.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    [Serializable]
    public class ItemData
    {
        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public Sprite[] m_icons = new Sprite[0];
            /// <summary>The pieces a building tool offers.</summary>
            public PieceTable m_buildPieces;
            /// <summary>What a blow with the item deals, when it is a weapon.</summary>
            public float m_damage;
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_worldLevel;
        public bool m_cheated;
        public GameObject m_dropPrefab;
        public Vector2i m_gridPos;

        public ItemData Clone() => (ItemData)MemberwiseClone();
        public float GetWeight(int stackOverride = -1) => m_shared.m_weight * (stackOverride >= 0 ? stackOverride : m_stack);
    }

    private static readonly int s_stack = "stack".GetStableHashCode();
    private static readonly int s_quality = "quality".GetStableHashCode();
    public ItemData m_itemData = new ItemData();
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_itemData.m_dropPrefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(Utils.GetPrefabName(gameObject)) : null;
        if (!m_nview || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        m_itemData.m_stack = zdo.GetInt(s_stack, m_itemData.m_stack);
        m_itemData.m_quality = zdo.GetInt(s_quality, m_itemData.m_quality);
    }

    /// <summary>Writes the item into the drop's ZDO, so that it survives a reload.</summary>
    internal void Save()
    {
        if (!m_nview || !m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(s_stack, m_itemData.m_stack);
        zdo.Set(s_quality, m_itemData.m_quality);
    }
}

/// <summary>A grid of cells that holds items, at most one stack a cell.</summary>
public class Inventory
{
    public Action m_onChanged;
    private readonly string m_name;
    private readonly Sprite m_bkg;
    private int m_width;
    private int m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name; m_bkg = bkg; m_width = w; m_height = h;
    }

    private void Changed() => m_onChanged?.Invoke();

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public void SetHeight(int height) => m_height = height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int NrOfItems() => m_inventory.Count;
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.Find(item => item.m_gridPos.x == x && item.m_gridPos.y == y);
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    public int NrOfItemsIncludingStacks()
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory) count += item.m_stack;
        return count;
    }

    public float GetTotalWeight()
    {
        float weight = 0f;
        foreach (ItemDrop.ItemData item in m_inventory) weight += item.GetWeight();
        return weight;
    }

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality)) count += item.m_stack;
        return count;
    }

    public Vector2i FindEmptySlot(bool topFirst)
    {
        for (int i = 0; i < m_width * m_height; i++)
        {
            int y = topFirst ? i / m_width : m_height - 1 - i / m_width;
            if (GetItemAt(i % m_width, y) == null) return new Vector2i(i % m_width, y);
        }
        return new Vector2i(-1, -1);
    }

    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;
    public bool HaveEmptySlot() => m_inventory.Count < m_width * m_height;

    /// <summary>Room left on stacks of this item plus a stack's worth for each empty cell.</summary>
    public int FindFreeStackSpace(string name, float worldLevel)
    {
        int space = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_name == name) space += item.m_shared.m_maxStackSize - item.m_stack;
        return space;
    }

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        int amount = stack < 0 ? item.m_stack : stack;
        return FindFreeStackSpace(item.m_shared.m_name, item.m_worldLevel) + GetEmptySlots() * item.m_shared.m_maxStackSize >= amount;
    }

    /// <summary>Tops up stacks of the same item first, then takes an empty cell.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        foreach (ItemDrop.ItemData stack in m_inventory)
        {
            if (item.m_stack == 0) break;
            if (stack == item || stack.m_shared.m_name != item.m_shared.m_name || stack.m_quality != item.m_quality) continue;
            int moved = Mathf.Min(item.m_stack, stack.m_shared.m_maxStackSize - stack.m_stack);
            stack.m_stack += moved;
            item.m_stack -= moved;
        }
        if (item.m_stack == 0) { Changed(); return true; }
        Vector2i slot = FindEmptySlot(true);
        return slot.x >= 0 && AddItem(item, slot);
    }

    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        if (pos.x < 0 || pos.y < 0 || pos.x >= m_width || pos.y >= m_height || GetItemAt(pos.x, pos.y) != null) return false;
        item.m_gridPos = pos;
        m_inventory.Add(item);
        Changed();
        return true;
    }

    /// <summary>Puts an amount of the item into a cell, onto a stack of the same item there.</summary>
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y, bool dropOnFull = false)
    {
        if (x < 0 || y < 0 || x >= m_width || y >= m_height) return false;
        ItemDrop.ItemData there = GetItemAt(x, y);
        if (there == null)
        {
            ItemDrop.ItemData copy = item.Clone();
            copy.m_stack = amount;
            copy.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(copy);
        }
        else if (there.m_shared.m_name == item.m_shared.m_name && there.m_quality == item.m_quality && there.m_stack + amount <= there.m_shared.m_maxStackSize)
            there.m_stack += amount;
        else return false;
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Mathf.Min(amount, item.m_stack);
        if (item.m_stack == 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    /// <summary>Takes an amount of the named item from its stacks.</summary>
    public void RemoveItem(string name, int amount)
    {
        foreach (ItemDrop.ItemData item in m_inventory.ToArray())
        {
            if (amount <= 0) break;
            if (item.m_shared.m_name != name) continue;
            int taken = Mathf.Min(amount, item.m_stack);
            item.m_stack -= taken;
            amount -= taken;
            if (item.m_stack == 0) m_inventory.Remove(item);
        }
        Changed();
    }

    public void RemoveAll() { m_inventory.Clear(); Changed(); }

    public void MoveAll(Inventory fromInventory)
    {
        foreach (ItemDrop.ItemData item in fromInventory.GetAllItems().ToArray())
            if (AddItem(item)) fromInventory.m_inventory.Remove(item);
        fromInventory.Changed();
    }

    /// <summary>Moves the items this inventory already holds a stack of.</summary>
    public void StackAll(Inventory fromInventory, bool message)
    {
        foreach (ItemDrop.ItemData item in fromInventory.GetAllItems().ToArray())
            if (CountItems(item.m_shared.m_name) > 0 && AddItem(item)) fromInventory.m_inventory.Remove(item);
        fromInventory.Changed();
    }

    /// <summary>Items are written by their prefab name, so loading finds their shared data again.</summary>
    public void Save(ZPackage pkg)
    {
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab ? Utils.GetPrefabName(item.m_dropPrefab) : "");
            pkg.Write(item.m_stack);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_worldLevel);
            pkg.Write(item.m_cheated);
            pkg.Write(item.m_gridPos.x);
            pkg.Write(item.m_gridPos.y);
        }
    }

    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(pkg.ReadString());
            int stack = pkg.ReadInt(), quality = pkg.ReadInt(), worldLevel = pkg.ReadInt();
            bool cheated = pkg.ReadBool();
            Vector2i pos = new Vector2i(pkg.ReadInt(), pkg.ReadInt());
            if (!prefab) continue;
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = stack; item.m_quality = quality; item.m_worldLevel = worldLevel; item.m_cheated = cheated; item.m_gridPos = pos;
            m_inventory.Add(item);
        }
        Changed();
    }
}

/// <summary>A chest: an inventory kept in the ZDO of its object, opened by one player at a time.</summary>
public class Container : MonoBehaviour
{
    public string m_name = "Container";
    public int m_width = 3;
    public int m_height = 2;
    public Sprite m_bkg;
    public Action m_onTakeAllSuccess;
    private ZNetView m_nview;
    private Inventory m_inventory;
    private bool m_loading;
    private bool m_inUse;
    private uint m_lastRevision = uint.MaxValue;

    private void Awake()
    {
        m_nview = GetComponentInParent<ZNetView>();
        m_inventory = new Inventory(m_name, m_bkg, m_width, m_height);
        m_inventory.m_onChanged += OnContainerChanged;
        if (!m_nview || m_nview.GetZDO() == null) return;
        m_nview.Register<long>("RPC_RequestOpen", RPC_RequestOpen);
        m_nview.Register<bool>("RPC_OpenResponse", RPC_OpenResponse);
        m_nview.Register<long>("RPC_RequestStack", RPC_RequestStack);
        m_nview.Register<bool>("RPC_StackResponse", RPC_StackResponse);
        m_nview.Register<long>("RPC_RequestTakeAll", RPC_RequestTakeAll);
        m_nview.Register<bool>("RPC_TakeAllResponse", RPC_TakeAllResponse);
        Load();
    }

    private void Update() { if (m_nview && m_nview.IsValid()) Load(); }

    private void OnContainerChanged() { if (!m_loading && m_nview && m_nview.IsOwner()) Save(); }

    public Inventory GetInventory() => m_inventory;
    public bool IsInUse() => m_inUse || (m_nview && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_inUse));

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !(character is Player player) || !m_nview || !m_nview.IsValid()) return false;
        m_nview.InvokeRPC("RPC_RequestOpen", player.GetPlayerID());
        return true;
    }

    internal void SetInUse(bool inUse)
    {
        m_inUse = inUse;
        if (m_nview && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_inUse, inUse);
    }

    public void Save()
    {
        ZPackage pkg = new ZPackage();
        m_inventory.Save(pkg);
        m_nview.GetZDO().Set(ZDOVars.s_items, pkg.GetArray());
        m_lastRevision = m_nview.GetZDO().DataRevision;
    }

    /// <summary>Reads the inventory from the ZDO when the ZDO changed since the last read.</summary>
    public bool Load()
    {
        ZDO zdo = m_nview.GetZDO();
        if (zdo.DataRevision == m_lastRevision) return false;
        m_lastRevision = zdo.DataRevision;
        byte[] items = zdo.GetByteArray(ZDOVars.s_items);
        if (items == null) return false;
        m_loading = true;
        try { m_inventory.Load(new ZPackage(items)); }
        finally { m_loading = false; }
        return true;
    }

    public void StackAll() => m_inventory.StackAll(Player.m_localPlayer.GetInventory(), true);

    public bool TakeAll(Humanoid character)
    {
        character.GetInventory().MoveAll(m_inventory);
        m_onTakeAllSuccess?.Invoke();
        return true;
    }

    /// <summary>The owner answers the asking peer: yes unless someone has the container open.</summary>
    private void RPC_RequestOpen(long uid, long playerID) { if (m_nview.IsOwner()) m_nview.InvokeRPC(uid, "RPC_OpenResponse", !IsInUse()); }

    private void RPC_OpenResponse(long uid, bool granted)
    {
        if (!Player.m_localPlayer) return;
        if (granted) InventoryGui.instance.Show(this);
        else Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$msg_inuse");
    }

    private void RPC_RequestStack(long uid, long playerID) { if (m_nview.IsOwner()) m_nview.InvokeRPC(uid, "RPC_StackResponse", !IsInUse()); }
    private void RPC_StackResponse(long uid, bool granted) { if (granted && Player.m_localPlayer) StackAll(); }
    private void RPC_RequestTakeAll(long uid, long playerID) { if (m_nview.IsOwner()) m_nview.InvokeRPC(uid, "RPC_TakeAllResponse", !IsInUse()); }
    private void RPC_TakeAllResponse(long uid, bool granted) { if (granted && Player.m_localPlayer) TakeAll(Player.m_localPlayer); }
}

/// <summary>The window that shows the player's inventory and an open container.</summary>
public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public float m_autoCloseDistance = 4f;
    public RectTransform m_player;
    public InventoryGrid m_containerGrid;
    private Container m_currentContainer;
    private bool m_visible;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    private void Update()
    {
        if (m_visible && Player.m_localPlayer) UpdateContainer(Player.m_localPlayer);
    }

    public InventoryGrid ContainerGrid => m_containerGrid;
    public static bool IsVisible() => instance && instance.m_visible;

    public void Show(Container container, int activeGroup = 1)
    {
        m_visible = true;
        if (m_currentContainer != container) CloseContainer();
        m_currentContainer = container;
        if (container) container.SetInUse(true);
    }

    public void Hide()
    {
        CloseContainer();
        m_visible = false;
    }

    /// <summary>Closes the container when the player has walked too far from it.</summary>
    private void UpdateContainer(Player player)
    {
        if (!m_currentContainer) return;
        if (Vector3.Distance(m_currentContainer.transform.position, player.transform.position) > m_autoCloseDistance) CloseContainer();
        else if (m_containerGrid) m_containerGrid.UpdateInventory(m_currentContainer.GetInventory(), player, null);
    }

    private void CloseContainer()
    {
        if (m_currentContainer) m_currentContainer.SetInUse(false);
        m_currentContainer = null;
    }
}

/// <summary>The cells of an inventory on screen.</summary>
public class InventoryGrid : MonoBehaviour
{
    public RectTransform m_gridRoot;
    public float m_elementSpace = 70f;
    private List<InventoryElement> m_elements = new List<InventoryElement>();
    private Vector2i m_selected;
    private Inventory m_inventory;

    public Inventory GetInventory() => m_inventory;

    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem) => m_inventory = inventory;

    public InventoryElement GetGamepadSelectedElement() =>
        m_elements.Find(element => element.m_pos.x == m_selected.x && element.m_pos.y == m_selected.y);

    public InventoryElement GetHoveredElement() => null;

    /// <summary>Moves an amount of an item from an inventory into a cell of this grid's inventory.</summary>
    private bool DropItem(Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos)
    {
        if (!m_inventory.AddItem(item, amount, pos.x, pos.y, false)) return false;
        fromInventory.RemoveItem(item, amount);
        return true;
    }
}

public class InventoryElement : MonoBehaviour
{
    public Vector2i m_pos;
}
