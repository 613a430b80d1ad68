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
            Host.Give("Wood", 30);
            InventoryGui gui = InventoryGui.instance;
            Container cargo = Open(ship);
            Assert.Same(cargo.GetInventory(), gui.m_containerGrid.GetInventory());
            Assert.Equal(9, gui.m_containerGrid.m_gridRoot.childCount);

            GameHost.Click(gui.m_playerGrid, new Vector2i(0, 0));
            GameHost.Click(gui.m_containerGrid, new Vector2i(2, 2));
            Assert.Equal(0, player.GetInventory().NrOfItems());
            Host.Use();
            Assert.False(InventoryGui.IsVisible() || cargo.IsInUse());

            cargo = Open(GameHost.Reload(ship));
            ItemDrop.ItemData held = Assert.Single(cargo.GetInventory().GetAllItems());
            Assert.Equal(("$item_wood", 30, 2, 2), (held.m_shared.m_name, held.m_stack, held.m_gridPos.x, held.m_gridPos.y));
            GameHost.Click(gui.m_takeAllButton);
            Assert.Equal(0, cargo.GetInventory().NrOfItems());
            Assert.Equal(30, player.GetInventory().CountItems("$item_wood"));
        }

        /// <summary>Stands on the deck beside the ship's cargo chest, looks at its lid and presses E; the hold opens in the inventory window.</summary>
        private static Container Open(GameObject ship)
        {
            Transform lid = ship.transform.Find("MA_CargoHatch");
            Host.Stand(lid.TransformPoint(new Vector3(0.84f, -0.07f, 0f)), lid.TransformPoint(new Vector3(0f, 0.1f, 0f)));
            Host.Use();
            Container cargo = ship.GetComponentInChildren<Container>();
            Assert.True(InventoryGui.IsVisible() && cargo.IsInUse());
            return cargo;
        }
    }
}
