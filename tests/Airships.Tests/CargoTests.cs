using System.Linq;
using UnityEngine;
using ValheimAirships;
using Xunit;

namespace Airships.Tests
{
    public class CargoTests
    {
        private const long Peer = 777;

        [Fact]
        public void SkitaletsHoldOpensFromItsHatchTakesADraggedItemKeepsItAndGivesItBack()
        {
            Player player = Host.Start();
            GameObject ship = Spawn("MA_Skitalets", 33f);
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

        [Fact]
        public void CaravanHoldShowsTwentySevenCellsFillsItsPropsKeepsItsLoadAndOpensFromAProp()
        {
            Player player = Host.Start();
            GameObject ship = Spawn("MA_Caravan", 33f);
            Host.Give("Wood", 1500);
            InventoryGui gui = InventoryGui.instance;
            Transform hatch = ship.transform.Find("MA_CargoHatch");
            Host.Stand(hatch.position + new Vector3(1.5f, -1.2f, -1.2f), hatch.position);
            Host.Use();
            Container cargo = ship.GetComponentInChildren<Container>();
            Inventory hold = cargo.GetInventory();
            Assert.True(InventoryGui.IsVisible() && cargo.IsInUse());

            // Five columns of six rows with the last three cells hidden: a stack carried there stays in hand.
            Assert.Equal((5, 6, 27, 0), (hold.GetWidth(), hold.GetHeight(), Cells(gui), Props(ship)));
            GameHost.Click(gui.m_playerGrid, new Vector2i(0, 0));
            GameHost.Click(gui.m_containerGrid, new Vector2i(2, 5));
            Assert.Null(gui.m_containerGrid.GetHoveredElement());
            Assert.Equal(0, hold.NrOfItems());
            GameHost.Click(gui.m_containerGrid, new Vector2i(1, 5));
            EngineHost.Frames(15);
            Assert.Equal(1, Props(ship));

            // 14 of the 27 slots show 5 of the 8 props; Stack all fills the rest and leaves 3 stacks with the player.
            EngineHost.Press(KeyCode.LeftShift);
            for (int i = 1; i <= 13; i++) GameHost.Click(gui.m_playerGrid, new Vector2i(i % 8, i / 8));
            EngineHost.Release(KeyCode.LeftShift);
            EngineHost.Frames(15);
            Assert.Equal(5, Props(ship));
            GameHost.Click(gui.m_stackAllButton);
            EngineHost.Frames(15);
            Assert.Equal((27, 3, 8), (hold.NrOfItems(), player.GetInventory().NrOfItems(), Props(ship)));
            Host.Use();

            // The reloaded ship keeps its load, which weighs in its payload once the player has left the deck.
            ship = GameHost.Reload(ship);
            Host.Stand(new Vector3(10f, 32f, 0f), new Vector3(10f, 33f, 10f));
            EngineHost.Frames(40);
            hold = ship.GetComponentInChildren<Container>().GetInventory();
            Assert.Equal((27, 1350, 2700f, 8), (hold.NrOfItems(), hold.CountItems("$item_wood"), Host.Data(ship).GetFloat("ma_payload"), Props(ship)));

            // A prop on the deck opens the hold too.
            Transform prop = ship.GetComponentInChildren<AirshipCargoIndicators>().Nodes[0];
            Host.Stand(prop.position + new Vector3(0f, 0f, -1.5f), prop.GetComponent<Collider>().bounds.center);
            Host.Use();
            Assert.Same(prop.gameObject, GameAccess.Read<GameObject>(player, "m_hovering"));
            Assert.True(InventoryGui.IsVisible() && ship.GetComponentInChildren<Container>().IsInUse());
        }

        [Fact]
        public void CaravanHoldRefusesNewStacksPastItsSlotsShowsWeightAsPropsAndRepacksAnOldSave()
        {
            Host.Start();
            GameObject ship = Spawn("MA_Caravan", 33f);
            Inventory hold = ship.GetComponentInChildren<Container>().GetInventory();

            // Four stacks of iron weigh 1440 of the 4000 payload: 3 props, where 4 of 27 slots alone show 2; none with the config off.
            for (int i = 0; i < 4; i++) hold.AddItem(Stack("Iron", 30));
            EngineHost.Frames(15);
            Assert.Equal(3, Props(ship));
            Plugin.ShowCargoIndicators.Value = false;
            try
            {
                EngineHost.Frames(15);
                Assert.Equal(0, Props(ship));
            }
            finally { Plugin.ShowCargoIndicators.Value = true; }

            // 23 stacks of wood, the last of 40, fill the slots: of 20 more wood only 10 fit.
            for (int i = 0; i < 23; i++) hold.AddItem(Stack("Wood", i < 22 ? 50 : 40));
            Assert.False(hold.CanAddItem(Stack("Wood", 20)));
            Assert.True(hold.CanAddItem(Stack("Wood", 10)));
            ItemDrop.ItemData more = Stack("Wood", 20);
            Assert.False(hold.AddItem(more));
            Assert.Equal((10, 27), (more.m_stack, hold.NrOfItems()));

            // The full hold has no empty slot, and its three cells past the slots take nothing.
            Assert.Equal((false, 0, new Vector2i(-1, -1)), (hold.HaveEmptySlot(), hold.GetEmptySlots(), hold.FindEmptySlot(true)));
            Assert.False(hold.AddItem(Stack("Stone", 1), new Vector2i(2, 5)));
            Assert.False(hold.AddItem(Stack("Stone", 1), 1, 2, 5));
            // A slot freed above: the search from the bottom passes the hidden cells and finds it.
            hold.RemoveItem(hold.GetItemAt(4, 4), 50);
            Assert.Equal(new Vector2i(4, 4), hold.FindEmptySlot(false));

            // An old save of a nine-column hold with 28 stacks loads packed into five columns in its old order,
            // and takes no new stack.
            Inventory old = new Inventory("old", null, 9, 6);
            for (int i = 0; i < 28; i++) old.AddItem(Stack(i == 8 ? "Iron" : "Wood", 1), new Vector2i(i % 9, i / 9));
            ZPackage saved = new ZPackage();
            old.Save(saved);
            Host.Data(ship).Set(ZDOVars.s_items, saved.GetArray());
            hold = GameHost.Reload(ship).GetComponentInChildren<Container>().GetInventory();
            EngineHost.Frame();
            Assert.Equal((28, 5, 6, "$item_iron"), (hold.NrOfItems(), hold.GetWidth(), hold.GetHeight(), hold.GetItemAt(3, 1).m_shared.m_name));
            Assert.False(hold.AddItem(Stack("Stone", 1)));
        }

        [Fact]
        public void ShipStateGoesWithTheShipWhenTheHoldOrTheHelmHandsItToAnotherPeerAndComesBackFromIt()
        {
            Player player = Host.Start();
            GameObject ship = Spawn("MA_Skitalets", 45f);
            SkitaletsController controller = ship.GetComponent<SkitaletsController>();
            ZNetView view = ship.GetComponent<ZNetView>();
            ZDO zdo = view.GetZDO();
            float Live() => GameAccess.Read<float>(controller, "anchorPayout");
            float Saved() => zdo.GetFloat("ma_anchor_payout");
            // Frames until the saved payout lags the winch's.
            void Lagging()
            {
                for (int i = 0; i < 15 && Saved() == Live(); i++) EngineHost.Frame();
                Assert.NotEqual(Saved(), Live());
            }

            // The anchor goes down from the helm; its winch keeps paying out after the player stands up.
            Host.TakeHelm(ship);
            EngineHost.Tap(KeyCode.H);
            EngineHost.Frames(2);
            EngineHost.Tap(KeyCode.Space);
            EngineHost.Frames(2);
            Transform seat = ship.GetComponentInChildren<ShipControlls>().m_attachPoint;
            Player other = GameHost.SpawnPlayer(seat.position + Vector3.up * 0.3f, Peer);
            EngineHost.Frames(5);

            // Another peer asks to open or stack onto the hold: the yes gives it the ship, with the payout of that very step;
            // when it hands the ship back, this peer goes on from the payout it left.
            foreach ((string request, string response) in new[] { ("RPC_RequestOpen", "RPC_OpenResponse"), ("RPC_RequestStack", "RPC_StackResponse") })
            {
                Lagging();
                GameHost.ActAs(Peer, () => view.InvokeRPC(request, other.GetPlayerID()));
                Assert.Equal((Peer, response, Live()), (zdo.GetOwner(), GameHost.Sent.Last(rpc => rpc.target == Peer).method, Saved()));
                float theirs = Saved() + 1f;
                EngineHost.Frames(5);
                GameHost.ActAs(Peer, () => { zdo.Set("ma_anchor_payout", theirs); zdo.SetOwner(ZNet.GetUID()); });
                EngineHost.Frame();
                Assert.Equal(theirs + 0.04f, Live(), 0.00005f);
            }

            // With the hold open here, the other peer takes the helm: the ship goes to it on the next step, its state saved first.
            InventoryGui gui = InventoryGui.instance;
            Container cargo = Open(ship);
            Host.Give("Wood", 10);
            EngineHost.Press(KeyCode.LeftShift);
            GameHost.Click(gui.m_playerGrid, new Vector2i(0, 0));
            EngineHost.Release(KeyCode.LeftShift);
            Lagging();
            GameHost.ActAs(Peer, () => ship.GetComponentInChildren<AirshipHelmHatch>().Interact(other, false, false));
            Assert.Equal(other.GetPlayerID(), ship.GetComponentInChildren<ShipControlls>().GetUser());
            EngineHost.Frame();
            Assert.Equal((Peer, Live()), (zdo.GetOwner(), Saved()));

            // Take all, from a peer that no longer owns the hold, asks the owner to open it and takes nothing yet.
            GameHost.Click(gui.m_takeAllButton);
            Assert.Equal((Peer, "RPC_RequestOpen"), (GameHost.Sent.Last().target, GameHost.Sent.Last().method));
            Assert.Equal((1, 0), (cargo.GetInventory().NrOfItems(), player.GetInventory().NrOfItems()));
        }

        private static GameObject Spawn(string prefab, float height)
        {
            GameObject ship = Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), new Vector3(0f, height, 10f), Quaternion.identity);
            EngineHost.Frames(20);
            return ship;
        }

        private static ItemDrop.ItemData Stack(string item, int amount)
        {
            ItemDrop.ItemData stack = ObjectDB.instance.GetItemPrefab(item).GetComponent<ItemDrop>().m_itemData.Clone();
            stack.m_stack = amount;
            return stack;
        }

        /// <summary>The container grid's cells on show.</summary>
        private static int Cells(InventoryGui gui)
        {
            Transform root = gui.m_containerGrid.m_gridRoot;
            return Enumerable.Range(0, root.childCount).Count(i => root.GetChild(i).gameObject.activeSelf);
        }

        /// <summary>The cargo props on show.</summary>
        private static int Props(GameObject ship) => ship.GetComponentInChildren<AirshipCargoIndicators>().Nodes.Count(node => node.gameObject.activeSelf);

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
