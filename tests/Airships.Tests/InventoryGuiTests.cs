using System.Linq;
using UnityEngine;
using ValheimAirships;
using Xunit;

namespace Airships.Tests
{
    public class InventoryGuiTests
    {
        [Fact]
        public void SkitaletsHoldOpensFromItsHatchTakesADraggedItemKeepsItAndGivesItBack()
        {
            Player player = Host.Start();
            GameObject ship = Object.Instantiate(ZNetScene.instance.GetPrefab("MA_Skitalets"), new Vector3(0f, 33f, 10f), Quaternion.identity);
            EngineHost.Frames(10);
            ItemDrop.ItemData wood = ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>().m_itemData.Clone();
            wood.m_stack = 30;
            player.GetInventory().AddItem(wood);
            InventoryGui gui = InventoryGui.instance;
            Container cargo = Open(ship, player);
            Assert.Same(cargo.GetInventory(), gui.m_containerGrid.GetInventory());
            Assert.Equal(9, gui.m_containerGrid.m_gridRoot.childCount);

            GameHost.Click(gui.m_playerGrid, new Vector2i(0, 0));
            GameHost.Click(gui.m_containerGrid, new Vector2i(2, 2));
            Assert.Equal(0, player.GetInventory().NrOfItems());
            gui.Hide();
            Assert.False(cargo.IsInUse());

            cargo = Open(GameHost.Reload(ship), player);
            ItemDrop.ItemData held = Assert.Single(cargo.GetInventory().GetAllItems());
            Assert.Equal(("$item_wood", 30, 2, 2), (held.m_shared.m_name, held.m_stack, held.m_gridPos.x, held.m_gridPos.y));
            GameHost.Click(gui.m_takeAllButton);
            Assert.Equal(0, cargo.GetInventory().NrOfItems());
            Assert.Equal(30, player.GetInventory().CountItems("$item_wood"));
        }

        /// <summary>Stands by the ship's cargo hatch and uses it; the hold opens in the inventory window.</summary>
        private static Container Open(GameObject ship, Player player)
        {
            Transform hatch = ship.transform.Find("MA_CargoHatch");
            player.transform.position = hatch.position + ship.transform.right;
            hatch.GetComponent<AirshipCargoHatch>().Interact(player, false, false);
            EngineHost.Frames(2);
            Container cargo = ship.GetComponentInChildren<Container>();
            Assert.True(InventoryGui.IsVisible() && cargo.IsInUse());
            return cargo;
        }
    }
}
