// A plain stand-in of the game's own classes holding only the members this mod calls, so that its
// code runs; not the real game. This file: items, inventories, containers and the inventory window.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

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

    /// <summary>Tops up stacks of the same item first, then takes an empty cell; false when some is left over.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        int before = item.m_stack;
        foreach (ItemDrop.ItemData stack in m_inventory)
        {
            if (item.m_stack == 0) break;
            if (stack == item || stack.m_shared.m_name != item.m_shared.m_name || stack.m_quality != item.m_quality) continue;
            int moved = Mathf.Min(item.m_stack, stack.m_shared.m_maxStackSize - stack.m_stack);
            stack.m_stack += moved;
            item.m_stack -= moved;
        }
        if (item.m_stack == 0) { Changed(); return true; }
        Vector2i slot = HaveEmptySlot() ? FindEmptySlot(true) : new Vector2i(-1, -1);
        if (slot.x >= 0 && AddItem(item, slot)) return true;
        if (item.m_stack != before) Changed();
        return false;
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

    /// <summary>Moves an amount of an item from another inventory (or this one) into a cell, as a drop on that cell does.</summary>
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (!AddItem(item, amount, x, y, false)) return false;
        fromInventory.RemoveItem(item, amount);
        return true;
    }

    /// <summary>Moves an item from another inventory onto this one's stacks and first empty cell.</summary>
    public void MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        if (AddItem(item)) fromInventory.m_inventory.Remove(item);
        fromInventory.Changed();
    }

    /// <summary>Exchanges an item of this inventory with an item of another (or this) one: each takes the other's cell.</summary>
    internal void Swap(ItemDrop.ItemData item, Inventory other, ItemDrop.ItemData otherItem)
    {
        Vector2i pos = item.m_gridPos;
        m_inventory.Remove(item);
        other.m_inventory.Remove(otherItem);
        item.m_gridPos = otherItem.m_gridPos;
        otherItem.m_gridPos = pos;
        other.m_inventory.Add(item);
        m_inventory.Add(otherItem);
        Changed();
        if (other != this) other.Changed();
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

/// <summary>
/// A chest: an inventory kept in the ZDO of its object. The peer that owns the object keeps the
/// inventory; another peer asks the owner, who hands the object over and answers: to open it (yes
/// unless someone has it open), to stack onto it or to take all from it.
/// </summary>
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

    /// <summary>A peer that does not own the chest reads what the owner wrote.</summary>
    private void Update() { if (m_nview && m_nview.IsValid() && !m_nview.IsOwner()) Load(); }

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

    /// <summary>Moves onto this chest the local player's items that it already holds a stack of.</summary>
    public void StackAll()
    {
        if (!m_nview.IsOwner()) m_nview.InvokeRPC("RPC_RequestStack", Player.m_localPlayer.GetPlayerID());
        else m_inventory.StackAll(Player.m_localPlayer.GetInventory(), true);
    }

    /// <summary>Moves every item into the character's inventory.</summary>
    public bool TakeAll(Humanoid character)
    {
        if (!m_nview.IsOwner())
        {
            m_nview.InvokeRPC("RPC_RequestTakeAll", character is Player player ? player.GetPlayerID() : 0L);
            return false;
        }
        character.GetInventory().MoveAll(m_inventory);
        m_onTakeAllSuccess?.Invoke();
        return true;
    }

    private void RPC_RequestOpen(long uid, long playerID) => Answer(uid, "RPC_OpenResponse", !IsInUse());
    private void RPC_RequestStack(long uid, long playerID) => Answer(uid, "RPC_StackResponse", true);
    private void RPC_RequestTakeAll(long uid, long playerID) => Answer(uid, "RPC_TakeAllResponse", true);

    /// <summary>The owner answers the asking peer, handing the object over to it on a yes.</summary>
    private void Answer(long uid, string response, bool granted)
    {
        if (!m_nview.IsOwner()) return;
        if (granted) m_nview.GetZDO().SetOwner(uid);
        m_nview.InvokeRPC(uid, response, granted);
    }

    private void RPC_OpenResponse(long uid, bool granted)
    {
        if (!Player.m_localPlayer) return;
        if (granted) InventoryGui.instance.Show(this);
        else Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$msg_inuse");
    }

    private void RPC_StackResponse(long uid, bool granted) { if (granted && Player.m_localPlayer) StackAll(); }
    private void RPC_TakeAllResponse(long uid, bool granted) { if (granted && Player.m_localPlayer) TakeAll(Player.m_localPlayer); }
}

/// <summary>
/// The inventory window: the player's grid, and the open container's grid with its take-all and
/// stack buttons. A click on a cell picks up the item there, or drops the carried item there;
/// with Shift held it moves the item at once to the other grid's inventory. The container closes
/// when the player walks out of reach.
/// </summary>
public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public float m_autoCloseDistance = 4f;
    public RectTransform m_player;
    public RectTransform m_container;
    public InventoryGrid m_playerGrid;
    public InventoryGrid m_containerGrid;
    public GameObject m_takeAllButton;
    public GameObject m_stackAllButton;
    private Container m_currentContainer;
    private bool m_visible;
    private ItemDrop.ItemData m_dragItem;
    private Inventory m_dragInventory;
    private int m_dragAmount;
    private int m_shownFrame;

    private void Awake()
    {
        instance = this;
        m_player = (RectTransform)Hud.Panel("Player", transform).transform;
        Image frame = Hud.Panel("Bkg", m_player).AddComponent<Image>();
        frame.sprite = Sprite.Create(new Texture2D(32, 32), new Rect(0f, 0f, 32f, 32f), Vector2.one * 0.5f, 100f, 0, SpriteMeshType.FullRect);
        frame.sprite.name = "panel_bkg";
        frame.type = Image.Type.Sliced;
        m_playerGrid = Grid("PlayerGrid", m_player);
        m_container = (RectTransform)Hud.Panel("Container", transform).transform;
        m_containerGrid = Grid("ContainerGrid", m_container);
        m_takeAllButton = Hud.Panel("TakeAll", m_container);
        m_stackAllButton = Hud.Panel("StackAll", m_container);
        m_player.gameObject.SetActive(false);
        m_container.gameObject.SetActive(false);
    }

    private InventoryGrid Grid(string name, Transform parent)
    {
        InventoryGrid grid = Hud.Panel(name, parent).AddComponent<InventoryGrid>();
        grid.m_gridRoot = (RectTransform)Hud.Panel("Root", grid.transform).transform;
        grid.m_onSelected = OnSelected;
        return grid;
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>Tab, the inventory key, shows the player's own inventory when no other window has the keys.</summary>
    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (!m_visible && player && Input.GetKeyDown(KeyCode.Tab) && player.TakeInput()) Show(null);
        if (!m_visible || !player) return;
        UpdateContainer(player);
        m_playerGrid.UpdateInventory(player.GetInventory(), player, m_dragItem);
    }

    /// <summary>
    /// The Use key, Tab or Escape closes the window, after the player's frame (which does not use the
    /// key while the window is open), and not in the frame that opened it, which the same key may have done.
    /// </summary>
    private void LateUpdate()
    {
        bool close = Input.GetKeyDown(KeyCode.E) || Input.GetKeyDown(KeyCode.Tab) || Input.GetKeyDown(KeyCode.Escape);
        if (m_visible && close && Time.frameCount != m_shownFrame) Hide();
    }

    public InventoryGrid ContainerGrid => m_containerGrid;
    public static bool IsVisible() => instance && instance.m_visible;

    public void Show(Container container, int activeGroup = 1)
    {
        if (m_currentContainer != container) CloseContainer();
        if (!m_visible) m_shownFrame = Time.frameCount;
        m_visible = true;
        m_player.gameObject.SetActive(true);
        if (!container) return;
        m_currentContainer = container;
        container.SetInUse(true);
        m_container.gameObject.SetActive(true);
    }

    public void Hide()
    {
        CloseContainer();
        m_dragItem = null;
        m_visible = false;
        m_player.gameObject.SetActive(false);
    }

    /// <summary>Shows the open container, and closes it when it is gone or the player has walked too far from it.</summary>
    private void UpdateContainer(Player player)
    {
        if (!m_currentContainer || Vector3.Distance(m_currentContainer.transform.position, player.transform.position) > m_autoCloseDistance) CloseContainer();
        else m_containerGrid.UpdateInventory(m_currentContainer.GetInventory(), player, m_dragItem);
    }

    private void CloseContainer()
    {
        if (m_currentContainer && m_dragInventory == m_currentContainer.GetInventory()) m_dragItem = null;
        if (m_currentContainer) m_currentContainer.SetInUse(false);
        m_currentContainer = null;
        m_container.gameObject.SetActive(false);
    }

    /// <summary>A click on a cell of one of the grids.</summary>
    private void OnSelected(InventoryGrid grid, Vector2i pos)
    {
        Inventory inventory = grid.GetInventory();
        ItemDrop.ItemData item = inventory.GetItemAt(pos.x, pos.y);
        if (m_dragItem != null && !m_dragInventory.ContainsItem(m_dragItem)) m_dragItem = null;
        if (m_dragItem != null)
        {
            if (grid.DropItem(m_dragInventory, m_dragItem, m_dragAmount, pos)) m_dragItem = null;
        }
        else if (item != null && (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)))
        {
            Inventory other = grid != m_playerGrid ? Player.m_localPlayer.GetInventory() : m_currentContainer ? m_currentContainer.GetInventory() : null;
            if (other != null && other.CanAddItem(item)) other.MoveItemToThis(inventory, item);
        }
        else if (item != null)
        {
            m_dragItem = item;
            m_dragInventory = inventory;
            m_dragAmount = item.m_stack;
        }
    }

    /// <summary>A click on one of the container's buttons.</summary>
    internal void Click(GameObject button)
    {
        if (!m_currentContainer || !button.activeInHierarchy) return;
        if (button == m_takeAllButton) m_currentContainer.TakeAll(Player.m_localPlayer);
        else if (button == m_stackAllButton) m_currentContainer.StackAll();
    }
}

/// <summary>The cells of an inventory on screen, one element a cell; the mouse points at one of them.</summary>
public class InventoryGrid : MonoBehaviour
{
    public RectTransform m_gridRoot;
    public float m_elementSpace = 70f;
    internal Action<InventoryGrid, Vector2i> m_onSelected;
    private static InventoryElement s_pointed;
    private List<InventoryElement> m_elements = new List<InventoryElement>();
    private Vector2i m_selected;
    private Inventory m_inventory;

    public Inventory GetInventory() => m_inventory;

    /// <summary>Shows the inventory; the elements are made again when the grid's size changed.</summary>
    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        int width = inventory.GetWidth(), height = inventory.GetHeight();
        InventoryElement last = m_elements.Count > 0 ? m_elements[m_elements.Count - 1] : null;
        if (m_elements.Count == width * height && (!last || last.m_pos.x == width - 1)) return;
        foreach (InventoryElement element in m_elements) DestroyImmediate(element.gameObject);
        m_elements.Clear();
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                InventoryElement element = Hud.Panel(x + "," + y, m_gridRoot).AddComponent<InventoryElement>();
                ((RectTransform)element.transform).anchoredPosition = new Vector2(x * m_elementSpace, -y * m_elementSpace);
                element.m_pos = new Vector2i(x, y);
                m_elements.Add(element);
            }
        m_gridRoot.sizeDelta = new Vector2(width * m_elementSpace, height * m_elementSpace);
    }

    public InventoryElement GetGamepadSelectedElement() =>
        m_elements.Find(element => element.m_pos.x == m_selected.x && element.m_pos.y == m_selected.y);

    public InventoryElement GetHoveredElement() => m_elements.Contains(s_pointed) ? s_pointed : null;

    /// <summary>The mouse points at the cell and clicks: the hovered element takes the click.</summary>
    internal void Click(Vector2i cell)
    {
        s_pointed = m_elements.Find(element => element.m_pos.x == cell.x && element.m_pos.y == cell.y);
        InventoryElement hovered = gameObject.activeInHierarchy ? GetHoveredElement() : null;
        if (hovered) m_onSelected?.Invoke(this, hovered.m_pos);
    }

    /// <summary>
    /// Puts an amount of an item from an inventory into a cell of this grid: into an empty cell or
    /// onto a stack of the same item; a whole stack dropped onto another item swaps the two.
    /// </summary>
    internal bool DropItem(Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos)
    {
        ItemDrop.ItemData there = m_inventory.GetItemAt(pos.x, pos.y);
        if (there == item) return true;
        if (there != null && amount == item.m_stack &&
            (there.m_shared.m_name != item.m_shared.m_name || there.m_shared.m_maxStackSize == 1 || there.m_quality != item.m_quality))
        {
            fromInventory.Swap(item, m_inventory, there);
            return true;
        }
        return m_inventory.MoveItemToThis(fromInventory, item, amount, pos.x, pos.y);
    }
}

public class InventoryElement : MonoBehaviour
{
    public Vector2i m_pos;
}
