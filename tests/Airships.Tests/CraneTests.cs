using System;
using System.Linq;
using UnityEngine;
using ValheimAirships;
using Xunit;
using Object = UnityEngine.Object;

namespace Airships.Tests
{
    /// <summary>The Caravan's cargo crane: its lever, the crate it lowers, the hold reached from the crate, and its lift.</summary>
    public class CraneTests
    {
        private const long Peer = 777;
        private const string Blocked = "Кран остановлен: земля, препятствие или персонаж под грузом";

        [Fact]
        public void LeverLowersTheCrateToTheGroundWhereItOpensTheShipsHoldAndShiftUseOnItRaisesItBack()
        {
            GameObject ship = Caravan();
            AirshipCrane crane = Crane(ship);
            Lever(ship);
            EngineHost.Frames(50);
            Assert.Equal(1, crane.Command);
            Assert.InRange(crane.Travel, 1f, 1.1f);
            Until(() => crane.Command == 0, 300);
            Assert.InRange(crane.CargoBox.position.y - AirshipCrane.BoxSize.y / 2f, 32f, 32.05f);
            Assert.Equal(Blocked, Notice());

            // From the ground beside it, the crate opens the ship's own hold of 27 cells; wood put in stays there.
            Host.Give("Wood", 30);
            InventoryGui gui = InventoryGui.instance;
            Crate(crane, 2f);
            Container hold = ship.GetComponentInChildren<Container>();
            Assert.True(hold.IsInUse());
            Assert.Same(hold.GetInventory(), gui.m_containerGrid.GetInventory());
            Transform cells = gui.m_containerGrid.m_gridRoot;
            Assert.Equal(27, Enumerable.Range(0, cells.childCount).Count(i => cells.GetChild(i).gameObject.activeSelf));
            GameHost.Click(gui.m_playerGrid, new Vector2i(0, 0));
            GameHost.Click(gui.m_containerGrid, new Vector2i(0, 0));
            Host.Use();
            Assert.False(hold.IsInUse());

            // Reloaded, the crate still lies on the ground; walking off from it with the hold open closes the hold.
            float travel = crane.Travel;
            ship = GameHost.Reload(ship);
            EngineHost.Frames(3);
            crane = Crane(ship);
            hold = ship.GetComponentInChildren<Container>();
            Assert.Equal((travel, 0), (crane.Travel, crane.Command));
            Crate(crane, 2f);
            Assert.Equal((true, 30), (hold.IsInUse(), hold.GetInventory().CountItems("$item_wood")));
            Player.m_localPlayer.TeleportTo(crane.CargoBox.position + new Vector3(-4.5f, -0.6f, 0f), Quaternion.identity, false);
            EngineHost.Frames(5);
            Assert.False(hold.IsInUse());
            Host.Use();

            // Shift+E on the crate raises it all the way.
            Crate(crane, 2f, raise: true);
            Assert.Equal(-1, crane.Command);
            Until(() => crane.Command == 0, 320);
            Assert.InRange(crane.Travel, 0f, 0.001f);
            Assert.Equal("Ящик поднят", Notice());
        }

        [Fact]
        public void CrateStopsOnABoxAndOverAPlayerBelowIt()
        {
            GameObject ship = Caravan();
            AirshipCrane crane = Crane(ship);
            Vector3 under = crane.CargoBox.position;
            under.y = 32f;
            GameObject box = Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_wood"), under, Quaternion.identity);
            EngineHost.Frames(2);
            Lever(ship);
            Until(() => crane.Command == 0, 300);
            // The chest is 0.8 m tall.
            Assert.InRange(crane.CargoBox.position.y - AirshipCrane.BoxSize.y / 2f, 32.8f, 32.85f);
            Assert.Equal(Blocked, Notice());
            Lever(ship);
            Until(() => crane.Command == 0, 300);
            ZNetScene.instance.Destroy(box);

            Player other = GameHost.SpawnPlayer(under, Peer);
            EngineHost.Frames(2);
            Lever(ship);
            Until(() => crane.Command == 0, 300);
            // Over the head of a player 1.8 m tall.
            Assert.InRange(crane.CargoBox.position.y - AirshipCrane.BoxSize.y / 2f, 33.8f, 33.9f);
            Assert.Equal((Blocked, 32f), (Notice(), other.transform.position.y));
        }

        [Fact]
        public void CrateHangsAtMostFortyMetresAndKeepsItsTravelAndNextWayOverAReload()
        {
            // The crate hangs over a chasm opened to the sea 50 m down.
            GameObject ship = Caravan(60f);
            GameHost.MarkWater(new Vector2(-20f, 0f), new Vector2(-5.5f, 40f));
            Lever(ship);
            EngineHost.Frames(100);
            float travel = Crane(ship).Travel;
            ship = GameHost.Reload(ship);
            ZDO data = Host.Data(ship);
            Assert.Equal((travel, 0, 1), (data.GetFloat("ma_crane_travel"), data.GetInt("ma_crane_command"), data.GetInt("ma_crane_next")));
            EngineHost.Frames(3);
            AirshipCrane crane = Crane(ship);
            Assert.Equal((travel, 0), (crane.Travel, crane.Command));

            // Saved 38 m down in an earlier visit: the next press lowers it to the rope's end, and the one after raises it.
            ship = GameHost.Reload(ship);
            Host.Data(ship).Set("ma_crane_travel", 38f);
            EngineHost.Frames(3);
            crane = Crane(ship);
            Lever(ship);
            Until(() => crane.Command == 0, 110);
            Assert.Equal((40f, "Достигнут предел троса"), (crane.Travel, Notice()));
            EngineHost.Frames(10);
            Host.Use();
            Assert.Equal(-1, crane.Command);
        }

        [Fact]
        public void PressesStopAMovingCrateTurnItBackAndAreRefusedForARaisedCrateOrAnOpenHold()
        {
            GameObject ship = Caravan();
            AirshipCrane crane = Crane(ship);
            Lever(ship, raise: true);
            Assert.Equal((0, "Ящик уже поднят"), (crane.Command, Notice()));

            // A press while it moves stops it, and the next one sends it back the other way.
            Lever(ship);
            EngineHost.Frames(25);
            Host.Use();
            Assert.Equal((0, "Кран остановлен"), (crane.Command, Notice()));
            EngineHost.Frames(10);
            Host.Use();
            Assert.Equal(-1, crane.Command);
            Until(() => crane.Command == 0, 60);
            Assert.Equal("Ящик поднят", Notice());

            // With the hold open here, another player's press at the lever is refused, and the notice goes to that player.
            Transform lid = ship.transform.Find("MA_CargoHatch");
            Host.Stand(lid.TransformPoint(new Vector3(0.84f, -0.07f, 0f)), lid.TransformPoint(new Vector3(0f, 0.1f, 0f)));
            Host.Use();
            Assert.True(ship.GetComponentInChildren<Container>().IsInUse());
            Vector3 lever = crane.Lever.position;
            GameHost.SpawnPlayer(new Vector3(lever.x + 1.2f, ship.transform.position.y, lever.z), Peer);
            EngineHost.Frames(5);
            GameHost.ActAs(Peer, () => ship.GetComponent<ZNetView>().InvokeRPC("MA_CraneAction", 0));
            (long sender, long target, string method, object[] parameters) notice = GameHost.Sent.Last();
            Assert.Equal((0, Peer, "MA_CraneNotice", "Закройте грузовой сундук перед работой крана"),
                (crane.Command, notice.target, notice.method, (string)notice.parameters[0]));
        }

        [Fact]
        public void MovingShipStopsTheCrateAndRefusesTheLever()
        {
            GameObject ship = Caravan();
            AirshipCrane crane = Crane(ship);
            Host.Data(ship).Set("ma_bunker_coal", 3);
            // Up in the air on the burner, the pilot leaves the ship holding there and lowers the crate.
            Host.TakeHelm(ship);
            EngineHost.Tap(KeyCode.F8);
            EngineHost.Press(KeyCode.PageUp);
            EngineHost.Frames(150);
            EngineHost.Release(KeyCode.PageUp);
            EngineHost.Frames(50);
            EngineHost.Tap(KeyCode.Space);
            Until(() => ship.GetComponent<Rigidbody>().linearVelocity.magnitude < 0.1f, 300);
            Lever(ship);
            Assert.Equal(1, crane.Command);

            // The burner off, the ship sinks, and the crate stops; the lever refuses it too.
            Host.TakeHelm(ship);
            EngineHost.Tap(KeyCode.F8);
            Until(() => crane.Command == 0, 150);
            Assert.Equal("Кран остановлен: остановите дирижабль", Notice());
            EngineHost.Tap(KeyCode.Space);
            EngineHost.Frames(2);
            Lever(ship);
            Assert.Equal((0, "Для крана остановите дирижабль"), (crane.Command, Notice()));
        }

        [Fact]
        public void HoldAnswersRequestsFromNearTheLoweredCrateAndRefusesThemFromFarOrWhileItMoves()
        {
            GameObject ship = Caravan();
            AirshipCrane crane = Crane(ship);
            ZNetView view = ship.GetComponent<ZNetView>();
            Lever(ship);
            Until(() => crane.Command == 0, 300);
            Vector3 crate = crane.CargoBox.position;
            Player other = GameHost.SpawnPlayer(new Vector3(crate.x - 2.5f, 32f, crate.z), Peer);
            EngineHost.Frames(5);
            (long sender, long target, string method, object[] parameters) Ask(string request)
            {
                GameHost.ActAs(Peer, () => view.InvokeRPC(request, other.GetPlayerID()));
                return GameHost.Sent.Last();
            }

            // Near the crate the other player's request opens the hold (and hands it the ship, which it hands back).
            (long _, long target, string method, object[] parameters) answer = Ask("RPC_RequestOpen");
            Assert.Equal((Peer, "RPC_OpenResponse", true), (answer.target, answer.method, (bool)answer.parameters[0]));
            GameHost.ActAs(Peer, () => Host.Data(ship).SetOwner(ZNet.GetUID()));

            // Six metres off, each request is answered no.
            other.TeleportTo(new Vector3(crate.x - 6f, 32f, crate.z), Quaternion.identity, false);
            EngineHost.Frames(5);
            foreach ((string request, string response) in new[] { ("RPC_RequestOpen", "RPC_OpenResponse"), ("RPC_RequestStack", "RPC_StackResponse"), ("RPC_RequestTakeAll", "RPC_TakeAllResponse") })
            {
                answer = Ask(request);
                Assert.Equal((Peer, response, false, ZNet.GetUID()), (answer.target, answer.method, (bool)answer.parameters[0], Host.Data(ship).GetOwner()));
            }

            // Near again, but with the crate on its way up.
            other.TeleportTo(new Vector3(crate.x - 2.5f, 32f, crate.z), Quaternion.identity, false);
            Lever(ship);
            answer = Ask("RPC_RequestOpen");
            Assert.Equal((-1, "RPC_OpenResponse", false), (crane.Command, answer.method, (bool)answer.parameters[0]));
        }

        [Fact]
        public void HoldAPassengerOpensFromTheCrateStaysOpenWhenTheShipComesHereAndClosesWhenItGoesBackToAnotherPeersPilot()
        {
            GameObject ship = Caravan();
            AirshipCrane crane = Crane(ship);
            Lever(ship);
            Until(() => crane.Command == 0, 300);
            GameObject container = InventoryGui.instance.m_container.gameObject;
            // The crate opens the hold from here; the owner's yes hands the ship here.
            void Open()
            {
                Crate(crane, 2f);
                Assert.Equal((Peer, "RPC_RequestOpen"), (GameHost.Sent.Last().target, GameHost.Sent.Last().method));
                GameHost.ActAs(Peer, () => { Host.Data(ship).SetOwner(ZNet.GetUID()); ship.GetComponent<ZNetView>().InvokeRPC(ZNet.GetUID(), "RPC_OpenResponse", true); });
                Assert.True(container.activeSelf);
                EngineHost.Frames(3);
            }

            // With nobody at the helm, the ship stays here and so does the open hold.
            Host.Data(ship).SetOwner(Peer);
            Open();
            Assert.Equal((ZNet.GetUID(), true), (Host.Data(ship).GetOwner(), container.activeSelf));
            Host.Use();

            // With another peer's player at the helm, the next step hands the ship back to it, and the hold closes
            // (a hold left open here would not keep what is put in).
            Transform seat = ship.GetComponentInChildren<ShipControlls>().m_attachPoint;
            Player other = GameHost.SpawnPlayer(seat.position + Vector3.up * 0.3f, Peer);
            EngineHost.Frames(5);
            GameHost.ActAs(Peer, () => ship.GetComponentInChildren<AirshipHelmHatch>().Interact(other, false, false));
            EngineHost.Frame();
            Assert.Equal(Peer, Host.Data(ship).GetOwner());
            Open();
            Assert.Equal((Peer, false), (Host.Data(ship).GetOwner(), container.activeSelf));
        }

        [Fact]
        public void RiderOnTheLidGoesDownAndUpWithTheCrateAndABlockedRiderStopsIt()
        {
            GameObject ship = Caravan();
            AirshipCrane crane = Crane(ship);
            Player player = Player.m_localPlayer;
            Transform lid = crane.CargoBox, handle = lid.Find("MA_CraneLiftControl");
            // Stands on the lid; E on its lift handle lowers it to the ground, Shift+E raises it 2 m and E stops it.
            Host.Stand(lid.position + new Vector3(0f, 0.6f, -0.3f), handle.position);
            float above = player.transform.position.y - lid.position.y;
            Host.Use();
            Until(() => crane.Command == 0, 300);
            Assert.Equal(above, player.transform.position.y - lid.position.y, 0.005f);
            Host.Aim(handle.position);
            Host.Use(true);
            EngineHost.Frames(100);
            Host.Use();
            Assert.Equal((0, "Кран остановлен"), (crane.Command, Notice()));
            Assert.Equal(above, player.transform.position.y - lid.position.y, 0.005f);

            // A floor built over the rider's head stops the crate as the rider's head nears it.
            float floor = player.transform.position.y + 2.2f;
            GameObject roof = Object.Instantiate(ZNetScene.instance.GetPrefab("wood_floor"), player.transform.position + Vector3.up * 2.2f, Quaternion.identity);
            EngineHost.Frames(10);
            Host.Use(true);
            Until(() => crane.Command == 0, 50);
            Assert.Equal(Blocked, Notice());
            Assert.InRange(floor - player.transform.position.y - 1.8f, 0f, 0.1f);

            // On a peer that does not own the ship, the blocked rider holds the crate where it is and asks the owner to stop.
            float travel = crane.Travel, y = lid.position.y;
            Host.Data(ship).SetOwner(Peer);
            EngineHost.Frames(2);
            int sent = GameHost.Sent.Count;
            GameHost.ActAs(Peer, () => { Host.Data(ship).Set("ma_crane_command", -1); Host.Data(ship).Set("ma_crane_travel", travel - 0.5f); });
            EngineHost.Frames(10);
            Assert.Equal(y, lid.position.y);
            Assert.Contains(GameHost.Sent.Skip(sent), rpc => rpc.target == Peer && rpc.method == "MA_CraneAction" && (int)rpc.parameters[0] == 2);
            GameHost.ActAs(Peer, () => { Host.Data(ship).Set("ma_crane_command", 0); Host.Data(ship).Set("ma_crane_travel", travel); Host.Data(ship).SetOwner(ZNet.GetUID()); });
            ZNetScene.instance.Destroy(roof);

            // The owner stops a moving crate when another peer's rider asks, and starts none on that ask.
            Vector3 lever = crane.Lever.position;
            GameHost.SpawnPlayer(new Vector3(lever.x + 1.2f, ship.transform.position.y, lever.z), Peer);
            EngineHost.Frames(5);
            Host.Aim(handle.position);
            Host.Use();
            Assert.Equal(1, crane.Command);
            EngineHost.Frames(10);
            GameHost.ActAs(Peer, () => ship.GetComponent<ZNetView>().InvokeRPC("MA_CraneAction", 2));
            (long sender, long target, string method, object[] parameters) notice = GameHost.Sent.Last();
            Assert.Equal((0, Peer, "Кран остановлен: препятствие возле пассажира"), (crane.Command, notice.target, (string)notice.parameters[0]));
            EngineHost.Frames(10);
            GameHost.ActAs(Peer, () => ship.GetComponent<ZNetView>().InvokeRPC("MA_CraneAction", 2));
            EngineHost.Frames(5);
            Assert.Equal(0, crane.Command);
        }

        /// <summary>The Caravan parked on the ground of a calm world (a wind drifts the parked ship), with the local player.</summary>
        private static GameObject Caravan(float ground = 32f)
        {
            Host.Start();
            GameHost.StartWorld(groundHeight: ground, windIntensity: 0f);
            GameHost.SpawnPlayer(new Vector3(0f, ground, 0f));
            GameObject ship = Object.Instantiate(ZNetScene.instance.GetPrefab("MA_Caravan"), new Vector3(0f, ground, 20f), Quaternion.identity);
            EngineHost.Frames(50);
            return ship;
        }

        private static AirshipCrane Crane(GameObject ship) => ship.GetComponentInChildren<AirshipCrane>();

        /// <summary>Stands on the deck beside the crane lever, looks at it and presses E (with Shift to raise).</summary>
        private static void Lever(GameObject ship, bool raise = false)
        {
            Vector3 lever = Crane(ship).Lever.position;
            Host.Stand(new Vector3(lever.x + 1.2f, ship.transform.position.y, lever.z), lever);
            Host.Use(raise);
        }

        /// <summary>Stands on the ground off the ship's side, some metres from the lowered crate, looks at it and presses E (with Shift to raise).</summary>
        private static void Crate(AirshipCrane crane, float away, bool raise = false)
        {
            Vector3 crate = crane.CargoBox.position;
            Host.Stand(new Vector3(crate.x - away, 32f, crate.z), crate);
            Host.Use(raise);
        }

        private static void Until(Func<bool> done, int frames)
        {
            for (int i = 0; i < frames && !done(); i++) EngineHost.Frame();
            Assert.True(done());
        }

        /// <summary>The last centre-screen message the local player got.</summary>
        private static string Notice()
        {
            const string mark = "[Message Center] ";
            string line = Host.Output.Split('\n').LastOrDefault(text => text.Contains(mark));
            return line?.Substring(line.IndexOf(mark) + mark.Length).Trim();
        }
    }
}
