using System.Linq;
using UnityEngine;
using ValheimAirships;
using Xunit;

namespace Airships.Tests
{
    public class BunkerTests
    {
        private const string Busy = "Бункер занят или недоступен";
        private const string OnlyFuel = "В топливный ящик можно класть только дерево и уголь";
        private const string Full = "Топливный ящик полон или недоступен; разделите стопку";

        [Fact]
        public void SkitaletsBunkerOpensFromItsHatchKeepsDraggedWoodAndCoalAndClosesWithF9()
        {
            GameObject ship = Start("MA_Skitalets", out ZDO data);
            Player player = Player.m_localPlayer;
            Host.Give("Wood", 30);
            Host.Give("Coal", 10);
            InventoryGui gui = InventoryGui.instance;
            StandByHatch(ship);
            Host.Use();

            // The owner claimed the bunker for the player for 30 s; the fuel chest shows in the window.
            Assert.True(AirshipBunker.IsOpen && InventoryGui.IsVisible());
            Assert.Equal(player.GetPlayerID(), data.GetLong("ma_bunker_user"));
            Assert.Equal(30.0, Seconds(data.GetLong("ma_bunker_expiry")), 1);
            Assert.Equal("Скиталец — топливо (дерево/уголь)", OpenChest().m_name);
            Assert.Equal((4, 8), (gui.m_containerGrid.GetInventory().GetWidth(), gui.m_containerGrid.m_gridRoot.childCount));

            // Input and camera are held and the cursor is free while it is open.
            Assert.False(player.TakeInput());
            Assert.True(Cursor.visible && Cursor.lockState == CursorLockMode.None);
            Vector3 camera = GameCamera.instance.transform.position;
            GameHost.AimView(Vector3.down + Vector3.left);
            EngineHost.Frame();
            Assert.Equal(camera, GameCamera.instance.transform.position);

            Drag(gui.m_playerGrid, 0, gui.m_containerGrid, 0);
            Drag(gui.m_playerGrid, 1, gui.m_containerGrid, 5);
            Host.Give("Coal", 5);
            GameHost.Click(gui.m_stackAllButton);
            Assert.Equal((30, 15), (data.GetInt("ma_bunker_wood"), data.GetInt("ma_bunker_coal")));
            Assert.Equal(0, player.GetInventory().NrOfItems());

            EngineHost.Tap(KeyCode.F9);
            EngineHost.Frames(3);
            Assert.False(AirshipBunker.IsOpen || InventoryGui.IsVisible());
            Assert.Equal(0L, data.GetLong("ma_bunker_user"));
            Assert.NotEqual(camera, GameCamera.instance.transform.position);

            // The counts come back after a reload; dragged out and taken all, the bunker is empty.
            ship = GameHost.Reload(ship);
            EngineHost.Frames(5);
            EngineHost.Tap(KeyCode.F9);
            EngineHost.Frames(3);
            Assert.Equal(new[] { ("$item_wood", 30), ("$item_coal", 15) }, OpenChest().GetInventory().GetAllItems().Select(item => (item.m_shared.m_name, item.m_stack)));
            Drag(gui.m_containerGrid, 1, gui.m_playerGrid, 3);
            Assert.Equal((30, 0), (data.GetInt("ma_bunker_wood"), data.GetInt("ma_bunker_coal")));
            GameHost.Click(gui.m_takeAllButton);
            Assert.Equal((0, 0), (data.GetInt("ma_bunker_wood"), data.GetInt("ma_bunker_coal")));
            Assert.Equal((30, 15), (player.GetInventory().CountItems("$item_wood"), player.GetInventory().CountItems("$item_coal")));
        }

        [Fact]
        public void ClaimIsRenewedWhileOpenAndEndsWhenTheWindowClosesOrThePlayerLeavesTheDeck()
        {
            GameObject ship = Start("MA_Skitalets", out ZDO data);
            Player player = Player.m_localPlayer;
            StandByHatch(ship);
            Host.Use();
            EngineHost.Run(5.5f);
            Assert.InRange(Seconds(data.GetLong("ma_bunker_expiry")), 29.0, 30.0);

            // E closes the window and with it the bunker; input comes back 0.2 s later.
            Host.Use();
            Assert.False(AirshipBunker.IsOpen || InventoryGui.IsVisible());
            Assert.Equal(0L, data.GetLong("ma_bunker_user"));
            Assert.False(player.TakeInput());
            EngineHost.Run(0.2f);
            Assert.True(player.TakeInput());

            // Put off the deck, the player's bunker closes; F9 on the ground opens nothing.
            EngineHost.Tap(KeyCode.F9);
            EngineHost.Frames(3);
            Assert.True(AirshipBunker.IsOpen);
            Host.Stand(ship.transform.position + ship.transform.right * 4f, ship.transform.position);
            Assert.False(AirshipBunker.IsOpen || InventoryGui.IsVisible());
            Assert.Equal(0L, data.GetLong("ma_bunker_user"));
            EngineHost.Tap(KeyCode.F9);
            EngineHost.Frames(3);
            Assert.False(AirshipBunker.IsOpen);
        }

        [Fact]
        public void FuelChestRefusesStoneOverfullStacksAndSwapsThatWouldSmuggleStoneIn()
        {
            GameObject ship = Start("MA_Skitalets", out ZDO data);
            Player player = Player.m_localPlayer;
            Host.Give("Wood", 100);
            Host.Give("Stone", 5);
            Host.Give("Coal", 30);
            InventoryGui gui = InventoryGui.instance;
            Inventory chest = OpenWithF9(ship);

            Drag(gui.m_playerGrid, 2, gui.m_containerGrid, 0);
            Assert.Equal(1, Shown(OnlyFuel));
            Assert.Equal(0, chest.NrOfItems());
            GameHost.Click(gui.m_playerGrid, new Vector2i(2, 0));

            // 50 wood fit the Skitalets' 80; another 50 do not, and stay with the player.
            Drag(gui.m_playerGrid, 0, gui.m_containerGrid, 0);
            Drag(gui.m_playerGrid, 1, gui.m_containerGrid, 1);
            Assert.Equal(1, Shown(Full));
            GameHost.Click(gui.m_playerGrid, new Vector2i(1, 0));
            Assert.Equal((50, 50), (data.GetInt("ma_bunker_wood"), player.GetInventory().CountItems("$item_wood")));
            GameHost.Click(gui.m_stackAllButton);
            Assert.Equal((50, 2), (data.GetInt("ma_bunker_wood"), Shown(Full)));
            Drag(gui.m_playerGrid, 3, gui.m_containerGrid, 1);
            Assert.Equal(30, data.GetInt("ma_bunker_coal"));

            // Coal dropped on the player's stone would swap the stone into the chest: refused.
            Drag(gui.m_containerGrid, 1, gui.m_playerGrid, 2);
            Assert.Equal(2, Shown(OnlyFuel));
            Assert.Equal((30, 0), (data.GetInt("ma_bunker_coal"), chest.CountItems("$item_stone")));
        }

        [Fact]
        public void BurnerDrawsFromTheBunkerAndItsBurningItemTakesASlot()
        {
            GameObject ship = Start("MA_Skitalets", out ZDO data);
            Player player = Player.m_localPlayer;
            Host.Give("Wood", 81);
            InventoryGui gui = InventoryGui.instance;
            OpenWithF9(ship);
            Drag(gui.m_playerGrid, 1, gui.m_containerGrid, 0);
            EngineHost.Tap(KeyCode.F9);
            EngineHost.Frames(3);

            // At the helm, burner on and climbing: one wood goes from the bunker into the burner.
            Host.TakeHelm(ship);
            EngineHost.Tap(KeyCode.F8);
            EngineHost.Press(KeyCode.PageUp);
            EngineHost.Frames(10);
            EngineHost.Release(KeyCode.PageUp);
            Assert.Equal(30, data.GetInt("ma_bunker_wood"));
            Assert.True(ship.GetComponent<SkitaletsController>().HasBurningFuel);

            // 30 stored and 50 more would fill the 80, but the burning wood holds one of them.
            EngineHost.Tap(KeyCode.Space);
            EngineHost.Frames(3);
            EngineHost.Tap(KeyCode.F9);
            EngineHost.Frames(3);
            Drag(gui.m_playerGrid, 0, gui.m_containerGrid, 1);
            Assert.Equal((1, 30, 50), (Shown(Full), data.GetInt("ma_bunker_wood"), player.GetInventory().CountItems("$item_wood")));
        }

        [Fact]
        public void OwnerClaimsTheBunkerForAnotherPeersPlayerAboardAndRefusesOthersWhileTheClaimLives()
        {
            GameObject ship = Start("MA_Skitalets", out ZDO data);
            Player player = Player.m_localPlayer;
            ZNetView view = ship.GetComponent<ZNetView>();
            const long peer = 42;
            Player other = GameHost.SpawnPlayer(ship.transform.position + Vector3.up, peer);
            EngineHost.Frames(10);

            // The other peer's player, aboard, asks: the owner claims for it and hands the ship over.
            GameHost.ActAs(peer, () => view.InvokeRPC("MA_BunkerRequest", other.GetPlayerID()));
            Assert.Equal((ZNet.GetUID(), peer, "MA_BunkerResponse", true), Last("MA_BunkerResponse"));
            Assert.Equal((other.GetPlayerID(), peer), (data.GetLong("ma_bunker_user"), data.GetOwner()));

            // The local player's request now goes to that owner, and only its answer counts.
            Host.Stand(ship.transform.position + Vector3.up, ship.transform.position + ship.transform.forward * 5f);
            EngineHost.Tap(KeyCode.F9);
            EngineHost.Frames(3);
            Assert.Equal((ZNet.GetUID(), peer, "MA_BunkerRequest", (object)player.GetPlayerID()), Last("MA_BunkerRequest"));
            GameHost.ActAs(peer + 1, () => view.InvokeRPC(ZNet.GetUID(), "MA_BunkerResponse", true));
            Assert.False(AirshipBunker.IsOpen);

            // Back with the server, which still sees the other player's live claim: refused.
            view.ClaimOwnership();
            EngineHost.Tap(KeyCode.F9);
            EngineHost.Frames(3);
            Assert.False(AirshipBunker.IsOpen);
            Assert.Equal(1, Shown(Busy));

            // A requester who is not aboard is refused, and the ship is not handed over.
            other.TeleportTo(ship.transform.position + ship.transform.right * 6f, Quaternion.identity, false);
            EngineHost.Frames(3);
            GameHost.ActAs(peer, () => view.InvokeRPC("MA_BunkerRequest", other.GetPlayerID()));
            Assert.Equal((ZNet.GetUID(), peer, "MA_BunkerResponse", false), Last("MA_BunkerResponse"));
            Assert.True(view.IsOwner());
        }

        [Fact]
        public void CaravanBunkerOpensFromItsFuelCrateAndHoldsItsOwnCapacity()
        {
            GameObject ship = Start("MA_Caravan", out ZDO data);
            Player player = Player.m_localPlayer;
            Host.Give("Wood", 121);
            InventoryGui gui = InventoryGui.instance;
            Bounds crate = ship.transform.Find("MA_COL_CargoCrate1").GetComponent<Collider>().bounds;
            Host.Stand(crate.center + ship.transform.right * (crate.extents.x + 1f), crate.center);
            EngineHost.Frame();
            Assert.Equal("MA_COL_CargoCrate1", GameAccess.Read<GameObject>(player, "m_hovering").name);
            Host.Use();
            Assert.True(AirshipBunker.IsOpen);
            Assert.Equal("Караван — топливо (дерево/уголь)", OpenChest().m_name);
            Assert.Equal((4, 8), (gui.m_containerGrid.GetInventory().GetWidth(), gui.m_containerGrid.m_gridRoot.childCount));

            EngineHost.Press(KeyCode.LeftShift);
            GameHost.Click(gui.m_playerGrid, new Vector2i(0, 0));
            EngineHost.Release(KeyCode.LeftShift);
            Drag(gui.m_playerGrid, 1, gui.m_containerGrid, 4);
            Drag(gui.m_playerGrid, 2, gui.m_containerGrid, 5);
            Assert.Equal((100, 1), (data.GetInt("ma_bunker_wood"), Shown(Full)));
        }

        [Fact]
        public void DestroyedHullSpillsTheBunkerAsItems()
        {
            GameObject ship = Start("MA_Skitalets", out ZDO data);
            Player player = Player.m_localPlayer;
            Host.Give("Wood", 50);
            Host.Give("Coal", 30);
            InventoryGui gui = InventoryGui.instance;
            OpenWithF9(ship);
            Drag(gui.m_playerGrid, 0, gui.m_containerGrid, 0);
            Drag(gui.m_playerGrid, 1, gui.m_containerGrid, 1);
            EngineHost.Tap(KeyCode.F9);
            EngineHost.Frames(3);

            ship.GetComponent<WearNTear>().Damage(new HitData { m_damage = 5000f, m_point = ship.transform.position, m_attacker = player });
            EngineHost.Frames(2);
            Assert.False(ship);
            // The hull's own recipe gives back 60 wood besides the bunker's 50.
            var drops = Object.FindObjectsOfType<ItemDrop>().Where(drop => drop.GetComponent<ZNetView>().IsValid()).ToArray();
            Assert.Equal(110, drops.Where(drop => drop.m_itemData.m_shared.m_name == "$item_wood").Sum(drop => Host.Data(drop).GetInt("stack")));
            Assert.Equal(new[] { 30 }, drops.Where(drop => drop.m_itemData.m_shared.m_name == "$item_coal").Select(drop => Host.Data(drop).GetInt("stack")));
        }

        /// <summary>A fresh world with the local player and the ship beside it.</summary>
        private static GameObject Start(string prefab, out ZDO data)
        {
            Host.Start();
            GameObject ship = Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), new Vector3(0f, 33f, 10f), Quaternion.identity);
            EngineHost.Frames(10);
            data = Host.Data(ship);
            return ship;
        }

        /// <summary>Stands on the deck a step aft of the fuel hatch, looking at it.</summary>
        private static void StandByHatch(GameObject ship)
        {
            Transform hatch = ship.transform.Find("MA_FuelHatch");
            Host.Stand(hatch.position - ship.transform.forward + Vector3.up * 0.2f, hatch.position);
        }

        private static Inventory OpenWithF9(GameObject ship)
        {
            StandByHatch(ship);
            EngineHost.Tap(KeyCode.F9);
            EngineHost.Frames(3);
            Assert.True(AirshipBunker.IsOpen);
            return OpenChest().GetInventory();
        }

        /// <summary>How many times the player was shown the message since the world started.</summary>
        private static int Shown(string message) => Host.Output.Split('\n').Count(line => line.TrimEnd() == "[Message Center] " + message);

        /// <summary>The last call of the method sent on to another peer, with its one parameter.</summary>
        private static (long, long, string, object) Last(string method)
        {
            var sent = GameHost.Sent.Last(call => call.method == method);
            return (sent.sender, sent.target, sent.method, Assert.Single(sent.parameters));
        }

        private static Container OpenChest() => GameAccess.Read<Container>(InventoryGui.instance, "m_currentContainer");

        /// <summary>Picks up the item in a cell of one grid and drops it on a cell of another; cells are numbered row by row.</summary>
        private static void Drag(InventoryGrid from, int fromCell, InventoryGrid to, int toCell)
        {
            int width = from.GetInventory().GetWidth(), toWidth = to.GetInventory().GetWidth();
            GameHost.Click(from, new Vector2i(fromCell % width, fromCell / width));
            GameHost.Click(to, new Vector2i(toCell % toWidth, toCell / toWidth));
        }

        private static double Seconds(long ticks) => (new System.DateTime(ticks) - ZNet.instance.GetTime()).TotalSeconds;
    }
}
