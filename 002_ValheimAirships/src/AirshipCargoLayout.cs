/*
 * Makes an airship cargo container behave as if it had exactly its definition's CargoSlots, even
 * when that does not fill a whole grid. AirshipCargoLayout registers each inventory in a static
 * map on Start and reshapes the grid with Normalize after changes. TryGetCapacity is the shared
 * lookup every patch below uses. It reports nothing for unregistered inventories or while the
 * container's m_loading flag is set. The patches use it to refuse additions past capacity, cap
 * empty-slot answers, and hide or clamp grid cells beyond the last slot.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimAirships;

// Binds the cargo container's inventory to the airship's slot count so UI,
// validation, drag/drop and queries agree on the same slots.
internal sealed class AirshipCargoLayout : MonoBehaviour
{
    /// <summary>
    /// Maps live inventories to their layouts. Entries are added in Start and removed in OnDestroy.
    /// </summary>
    private static readonly Dictionary<Inventory, AirshipCargoLayout> inventories = new();
    private Container? container;
    private Inventory? inventory;
    private AirshipDefinition? definition;

    private static AirshipDefinition Definition(Container container)
    {
        var ship = container.GetComponentInParent<Ship>();
        return AirshipDefinition.For(ship ? ship.gameObject : container.transform.root.gameObject);
    }

    private void Start()
    {
        container = GetComponent<Container>();
        inventory = container!.GetInventory();
        if (inventory == null) return;
        definition = Definition(container!);
        inventories[inventory!] = this;
        // Changed is combined ahead of the existing handlers, so the grid is normalized before
        // they run.
        inventory!.m_onChanged = (System.Action)System.Delegate.Combine(new System.Action(Changed),
            inventory.m_onChanged);
        Normalize(container!);
    }

    private void Changed()
    {
        // Skipped while the container's m_loading flag is set.
        if (!GameAccess.Read<bool>(container!, "m_loading")) Normalize(container!);
    }

    private void OnDestroy()
    {
        if (inventory != null)
        {
            // A new delegate over the same method and target compares equal, so this removes the
            // handler added in Start.
            inventory.m_onChanged -= new System.Action(Changed);
            inventories.Remove(inventory);
        }
    }

    /// <summary>
    /// Coordinates that are both non-negative are refused when they fall outside the grid or at a
    /// row-major index beyond max(slots, item count). With width 8 and 20 slots, (4,2) has index 20
    /// and is rejected. Once the item count reaches capacity, only cells that already hold an item
    /// are accepted. Returns false when no loaded layout is registered for the inventory.
    /// </summary>
    internal static bool RejectNewSlot(Inventory inventory, int x, int y)
    {
        if (!TryGetCapacity(inventory, out var slots)) return false;
        var width = inventory.GetWidth();
        if (x >= 0 && y >= 0 && (x >= width || y >= inventory.GetHeight() ||
            y * width + x >= Mathf.Max(slots, inventory.NrOfItems()))) return true;
        return inventory.NrOfItems() >= slots && inventory.GetItemAt(x, y) == null;
    }

    internal static bool TryGetCapacity(Inventory inventory, out int slots)
    {
        slots = 0;
        if (inventory == null || !inventories.TryGetValue(inventory, out var layout) || !layout ||
            GameAccess.Read<bool>(layout!.container!, "m_loading")) return false;
        slots = layout.definition!.CargoSlots;
        return true;
    }

    internal static void Normalize(Container container)
    {
        var inventory = container.GetInventory();
        if (inventory == null) return;
        var definition = Definition(container);
        var width = definition.CargoColumns;
        // Preserve legacy or logically odd contents instead of discarding them.
        var contents = inventory.GetAllItems();
        // Capacity grows to the item count so nothing is dropped. The height is rounded up, so 20
        // slots in 8 columns gives 3 rows.
        var slots = Mathf.Max(definition.CargoSlots, contents.Count);
        var height = (slots + width - 1) / width;
        // Items are repacked only when one lies outside the grid or past the last slot. They are
        // then laid out row by row in their previous reading order, so 9 items in 8 columns land
        // at (0,0) through (7,0) and then (0,1).
        if (contents.Any(item => item.m_gridPos.x < 0 || item.m_gridPos.x >= width ||
            item.m_gridPos.y < 0 || item.m_gridPos.y >= height || item.m_gridPos.y * width + item.m_gridPos.x >= slots))
        {
            var ordered = contents.OrderBy(item => item.m_gridPos.y).ThenBy(item => item.m_gridPos.x).ToArray();
            for (var i = 0; i < ordered.Length; i++) ordered[i].m_gridPos = new Vector2i(i % width, i / width);
        }
        // The inventory width is written through GameAccess and the height through SetHeight. The
        // container's own size takes the definition's column and row counts.
        GameAccess.Write(inventory, "m_width", width);
        inventory.SetHeight(height);
        container.m_width = width;
        container.m_height = definition.CargoRows;
    }

    internal static int LoadWidth(Container container) => Definition(container).Large ? 9 : 8;
}

// While a replicated inventory loads, the grid is widened so saved positions
// fit; afterwards it is normalized back to the airship layout.
[HarmonyPatch(typeof(Container), nameof(Container.Load))]
internal static class AirshipCargoLoadPatch
{
    private static void Prefix(Container __instance, out bool __state)
    {
        __state = false;
        if (!__instance.GetComponent<AirshipCargoLayout>()) return;
        var view = GameAccess.Read<ZNetView>(__instance, "m_nview");
        // Only widen for a fresh replicated read that carries items.
        if (!view || !view!.IsValid() || GameAccess.Read<bool>(__instance, "m_inUse") ||
            view!.GetZDO().DataRevision == GameAccess.Read<uint>(__instance, "m_lastRevision") ||
            view!.GetZDO().GetByteArray(ZDOVars.s_items) == null) return;
        var inventory = __instance.GetInventory();
        if (inventory == null) return;
        // Widens the grid to the load width and at least 6 rows so saved positions fit. __state
        // tells the postfix to normalize afterwards.
        GameAccess.Write(inventory, "m_width", AirshipCargoLayout.LoadWidth(__instance));
        inventory.SetHeight(Mathf.Max(6, inventory.GetHeight()));
        __state = true;
    }
    private static void Postfix(Container __instance, bool __state)
    {
        if (__state) AirshipCargoLayout.Normalize(__instance);
    }
}

[HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool) })]
internal static class AirshipCargoLimitPatch
{
    // __2 and __3 are this overload's x and y arguments. Returning false skips the original and
    // reports the add as failed.
    private static bool Prefix(Inventory __instance, int __2, int __3, ref bool __result)
    {
        if (!AirshipCargoLayout.RejectNewSlot(__instance, __2, __3)) return true;
        __result = false;
        return false;
    }
}

[HarmonyPatch(typeof(Inventory), nameof(Inventory.FindEmptySlot), new[] { typeof(bool) })]
internal static class AirshipCargoEmptySlotPatch
{
    // Keep vanilla's choice when it lies within capacity; otherwise search
    // earlier rows for an empty cell before declining.
    private static void Postfix(Inventory __instance, ref Vector2i __result)
    {
        // Leaves vanilla failures and unregistered inventories untouched. A full cargo declines
        // outright.
        if (__result.x < 0 || !AirshipCargoLayout.TryGetCapacity(__instance, out var slots)) return;
        if (__instance.NrOfItems() >= slots) { __result = new Vector2i(-1, -1); return; }
        var width = __instance.GetWidth();
        // A vanilla cell whose row-major index is below capacity is kept. Otherwise the search
        // below scans rows from the nearest one upward and takes the leftmost empty cell.
        if (__result.y * width + __result.x < slots) return;
        for (var y = __result.y - 1; y >= 0; y--)
        {
            for (var x = 0; x < width; x++)
            {
                if (__instance.GetItemAt(x, y) != null) continue;
                __result = new Vector2i(x, y);
                return;
            }
        }
        __result = new Vector2i(-1, -1);
    }
}

[HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), new[] { typeof(ItemDrop.ItemData), typeof(Vector2i) })]
internal static class AirshipCargoPositionPatch
{
    private static bool Prefix(Inventory __instance, Vector2i __1, ref bool __result)
    {
        if (!AirshipCargoLayout.RejectNewSlot(__instance, __1.x, __1.y)) return true;
        __result = false;
        return false;
    }
}

[HarmonyPatch(typeof(Inventory), nameof(Inventory.GetEmptySlots))]
internal static class AirshipCargoEmptyCountPatch
{
    private static void Postfix(Inventory __instance, ref int __result)
    {
        if (AirshipCargoLayout.TryGetCapacity(__instance, out var slots))
            __result = Mathf.Max(0, slots - __instance.NrOfItems());
    }
}

[HarmonyPatch(typeof(Inventory), nameof(Inventory.HaveEmptySlot))]
internal static class AirshipCargoHasEmptyPatch
{
    private static void Postfix(Inventory __instance, ref bool __result)
    {
        if (AirshipCargoLayout.TryGetCapacity(__instance, out var slots))
            __result = __instance.NrOfItems() < slots;
    }
}

[HarmonyPatch(typeof(Inventory), nameof(Inventory.CanAddItem), new[] { typeof(ItemDrop.ItemData), typeof(int) })]
internal static class AirshipCargoCanAddPatch
{
    private static void Postfix(Inventory __instance, ItemDrop.ItemData __0, int __1, ref bool __result)
    {
        // Can only turn a vanilla true into false. A negative count means the whole stack. For
        // example, 50 items with a stack size of 20, 10 free in existing stacks and 2 empty slots
        // gives 10 + 40 = 50, which fits.
        if (!__result || !AirshipCargoLayout.TryGetCapacity(__instance, out var slots)) return;
        var wanted = __1 < 0 ? __0.m_stack : __1;
        var emptySlots = Mathf.Max(0, slots - __instance.NrOfItems());
        __result = __instance.FindFreeStackSpace(__0.m_shared.m_name, __0.m_worldLevel) +
            emptySlots * __0.m_shared.m_maxStackSize >= wanted;
    }
}

[HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.UpdateInventory))]
internal static class AirshipCargoGridPatch
{
    private static InventoryGrid? trimmed;
    private static void Postfix(InventoryGrid __instance, Inventory __0, List<InventoryElement> ___m_elements)
    {
        // Inventories with no registered capacity keep every element.
        var bounded = AirshipCargoLayout.TryGetCapacity(__0, out var slots) ? Mathf.Max(slots, __0.NrOfItems()) : ___m_elements.Count;
        // trimmed remembers the grid that last had cells hidden. When that grid later shows an
        // inventory with no limit, its hidden cells are reactivated. Other grids with nothing to
        // hide return early.
        if (__instance != trimmed && bounded >= ___m_elements.Count) return;
        trimmed = bounded < ___m_elements.Count ? __instance : null;
        for (var i = 0; i < ___m_elements.Count; i++)
        {
            var go = ___m_elements[i].gameObject;
            var want = i < bounded;
            if (go.activeSelf != want) go.SetActive(want);
        }
    }
}

[HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.GetGamepadSelectedElement))]
internal static class AirshipCargoGamepadPatch
{
    // Clamp the selection on the last, partly used row before vanilla indexes it.
    private static void Prefix(InventoryGrid __instance, ref Vector2i ___m_selected)
    {
        var inventory = __instance.GetInventory();
        if (!AirshipCargoLayout.TryGetCapacity(inventory, out var slots)) return;
        var width = inventory.GetWidth();
        var last = Mathf.Max(slots, inventory.NrOfItems()) - 1;
        // With 20 slots and width 8, the last index is 19, which is row 2, column 3. A selection
        // at (6,2) therefore moves to (3,2).
        if (___m_selected.y == last / width && ___m_selected.x > last % width) ___m_selected.x = last % width;
    }
}

[HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.GetHoveredElement))]
internal static class AirshipCargoHoverPatch
{
    private static void Postfix(InventoryGrid __instance, ref InventoryElement __result)
    {
        // Cells hidden by the grid patch are reported as not hovered.
        if (__result && !__result.gameObject.activeSelf &&
            AirshipCargoLayout.TryGetCapacity(__instance.GetInventory(), out _)) __result = null;
    }
}
