/*
 * Checks how the host's flight balance travels between peers. On a server, a change to a ship's
 * config entry is broadcast as an "MA_HostBalance" string on the next frame. A client started
 * against a server peer shows the waiting text and will not light the burner until a valid string
 * arrives from that peer, and it asks again every five seconds until then. The balance string is
 * built as each ship's comma-separated host settings, joined with '|', with the animal mass last.
 * The private settings array is read by reflection, and each test puts back what it changes so
 * later tests start from the defaults.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using ValheimAirships;
using Xunit;

namespace Airships.Tests
{
    /// <summary>The host's balance (J25): the server applies and sends it, a client waits for it from the server peer.</summary>
    public class BalanceTests
    {
        /// <summary>
        /// Peer ids. StartClient hands Server to the world as the client's server peer, and
        /// OtherClient stands for any other peer, whose balance the client must ignore.
        /// </summary>
        private const long Server = 7001, OtherClient = 7002;
        /// <summary>
        /// HUD text shown while a client still has no balance. HudTexts looks for it only among
        /// active TMP texts.
        /// </summary>
        private const string Waiting = "Ожидание настроек хоста";

        [Fact]
        public void TheHostsBalanceReachesAClientThatThenFliesWithTheHostsSpeed()
        {
            Host.Start();
            // Index 1 of Strannik's settings is its speed. The assertion below finds the new value
            // 12 in the second comma field of the first '|' segment.
            ConfigEntry<double> speed = Setting(AirshipDefinition.Strannik, 1);
            double before = speed.Value;
            string data;
            try
            {
                speed.Value = 12;
                // One frame is enough for the server to notice the changed entry and broadcast it.
                EngineHost.Frame();
                // Takes the last broadcast to everybody, so the one sent at start with the old
                // speed does not match.
                data = (string)GameHost.Sent.Last(rpc => rpc.method == "MA_HostBalance" && rpc.target == ZRoutedRpc.Everybody).parameters[0];
                Assert.Equal("12", data.Split('|')[0].Split(',')[1]);
            }
            finally { speed.Value = before; }
            // The restored speed goes out on this frame. The server is back on its own default,
            // while the captured string still carries speed 12.
            EngineHost.Frame();

            Player player = StartClient();
            GameObject ship = Object.Instantiate(ZNetScene.instance.GetPrefab("MA_Skitalets"), new Vector3(0f, 40f, 10f), Quaternion.identity);
            // Five frames let the spawned ship settle at its spawn height of 40 before the helm is
            // taken.
            EngineHost.Frames(5);
            Board(ship, player);
            EngineHost.Tap(KeyCode.F8);
            // With no balance, the F8 tap does not light the burner, so after 2 s the ship still
            // hangs at y = 40.
            EngineHost.Run(2f);
            Assert.Equal(40f, ship.transform.position.y, 2);
            Assert.False(Host.Data(ship).GetBool("ma_burner"));
            Assert.Contains(Waiting, HudTexts());
            // Starting as a client sent a balance request addressed to the server peer alone.
            Assert.Contains(GameHost.Sent, rpc => rpc.method == "MA_RequestBalance" && rpc.target == Server);

            // The string captured above, delivered as if from the server peer, is the one the
            // client accepts.
            Deliver(Server, data);
            EngineHost.Frame();
            Assert.True(Plugin.BalanceReady);
            Assert.DoesNotContain(Waiting, HudTexts());
            // The accepted speed of 12 is the target. The band of 11.5 to 13.5 allows for the ship
            // still settling and for the wind; the base speed is 7.
            Assert.InRange(FlightSpeed(ship), 11.5f, 13.5f);
        }

        [Fact]
        public void TheServerSendsEachChangedBalanceOnceAndAnswersRequestsWithIt()
        {
            Host.Start();
            // A server needs no request: its own settings make the balance ready at once.
            Assert.True(Plugin.BalanceReady);
            ConfigEntry<double> mass = Plugin.UnknownAnimalMass;
            double before = mass.Value;
            try
            {
                mass.Value = 222.5;
                // Twenty frames pass but only one new send follows, because a send happens when
                // the balance changes, not every frame.
                EngineHost.Frames(20);
                Assert.Equal(222.5, Plugin.AnimalMass);
                string[] sent = GameHost.Sent.Where(rpc => rpc.method == "MA_HostBalance").Select(rpc => (string)rpc.parameters[0]).ToArray();
                // The first send carries the default animal mass of 150 from the start, and the
                // second carries 222.5. Neither is repeated.
                Assert.Equal(2, sent.Length);
                Assert.EndsWith("|150", sent[0]);
                Assert.EndsWith("|222.5", sent[1]);

                // A request from another peer is answered to that peer alone, with the latest
                // string, sent[1].
                GameHost.ActAs(OtherClient, () => ZRoutedRpc.instance.InvokeRoutedRPC("MA_RequestBalance"));
                var answer = GameHost.Sent.Last();
                Assert.Equal(("MA_HostBalance", OtherClient, sent[1]), (answer.method, answer.target, (string)answer.parameters[0]));
            }
            finally { mass.Value = before; EngineHost.Frame(); }
        }

        [Fact]
        public void AClientTakesOnlyAValidBalanceFromTheServerPeerAndAsksEveryFiveSecondsUntilThen()
        {
            Host.Start();
            // Builds a valid balance from the current settings in the same format the server
            // sends.
            string valid = AirshipDefinition.Strannik.ReadHostSettings() + "|" + AirshipDefinition.Caravan.ReadHostSettings() + "|150";
            // Splits the whole string on commas, so '|' stays inside fields and fields[1] is
            // Strannik's speed. Joining again restores every other comma unchanged.
            string[] fields = valid.Split(',');
            fields[1] = "12";
            string faster = string.Join(",", fields);
            // A speed of -5 fails FlightSpec's range check, which gives the "Invalid flight
            // specification" error asserted below.
            fields[1] = "-5";
            string negative = string.Join(",", fields);
            Player player = StartClient();
            GameObject ship = Object.Instantiate(ZNetScene.instance.GetPrefab("MA_Skitalets"), new Vector3(0f, 40f, 10f), Quaternion.identity);
            EngineHost.Frames(5);
            Board(ship, player);

            // The valid, faster balance comes from a peer other than the server, so it is ignored
            // without any error.
            Deliver(OtherClient, faster);
            Deliver(Server, negative);
            EngineHost.Run(9.8f);
            // By 9.8 s three requests have gone to the server peer: one at start and one at each
            // five-second mark.
            Assert.Equal(3, GameHost.Sent.Count(rpc => rpc.method == "MA_RequestBalance" && rpc.target == Server));
            // Another 4.6 s ends short of the next five-second mark, so the count below holds at
            // three.
            EngineHost.Run(4.6f);
            Assert.False(Plugin.BalanceReady);
            // The refused string changed nothing, and Strannik keeps its own speed of 7.
            Assert.Equal(7, AirshipDefinition.Strannik.Spec.Speed);
            // A refused balance is logged as an error with the exception message after the prefix.
            Assert.Matches(@"\[Error:Valheim Airships\] Invalid host balance: .*Invalid flight specification", Host.Output);
            Assert.Contains(Waiting, HudTexts());
            Assert.Equal(40f, ship.transform.position.y, 2);
            Assert.Equal(3, GameHost.Sent.Count(rpc => rpc.method == "MA_RequestBalance" && rpc.target == Server));

            // The same faster string from the server peer is taken.
            Deliver(Server, faster);
            EngineHost.Run(10f);
            Assert.True(Plugin.BalanceReady);
            Assert.Equal(12, AirshipDefinition.Strannik.Spec.Speed);
            // Counted over every target, the requests stay at three through 10 more seconds, so
            // asking stops once a balance is ready.
            Assert.Equal(3, GameHost.Sent.Count(rpc => rpc.method == "MA_RequestBalance"));
            // Back on a server, its own settings apply again.
            Host.Start();
            // Starting as a server again drops the host's 12 and restores the local configured
            // speed of 7.
            Assert.Equal(7, AirshipDefinition.Strannik.Spec.Speed);
        }

        [Fact]
        public void OnlyTheOldDefaultCoalSpeedsAreMigratedAndOnlyOnce()
        {
            Host.Start();
            // The marker entry that Host.Start writes to the real config once the coal speeds have
            // been migrated.
            Assert.Contains("CruiseSpeed037 = True", File.ReadAllText(Host.ConfigFile));
            // The process id in the name keeps runs in parallel processes from sharing the file.
            string path = Path.Combine(Path.GetTempPath(), "airships-migration-" + System.Environment.ProcessId + ".cfg");
            AirshipDefinition[] ships = { AirshipDefinition.Strannik, AirshipDefinition.Caravan };
            // Keeps copies of each ship's settings entries and fuel capacity, because Bind below
            // replaces them with entries from the temporary config.
            var kept = ships.Select(ship => (Settings(ship).ToArray(), Field("fuelCapacity").GetValue(ship))).ToArray();
            try
            {
                // Writes a config holding only each ship's CoalSpeed, binds both ships to it, and
                // returns settings[1], the coal speed after binding.
                double[] Migrated(string strannik, string caravan, bool migrate)
                {
                    File.WriteAllText(path, "[Strannik]\nCoalSpeed = " + strannik + "\n[Caravan]\nCoalSpeed = " + caravan + "\n");
                    ConfigFile config = new ConfigFile(path);
                    foreach (AirshipDefinition ship in ships) ship.Bind(config, migrate);
                    return ships.Select(ship => Settings(ship)[1].Value).ToArray();
                }
                // Only the old defaults, 5 for Strannik and 7 for Caravan, are raised, to 7 and 9.
                Assert.Equal(new[] { 7d, 9d }, Migrated("5", "7", true));
                // Swapped values are neither ship's old default, so both stay as written.
                Assert.Equal(new[] { 7d, 5d }, Migrated("7", "5", true));
                // Values close to the old defaults are not defaults and are kept.
                Assert.Equal(new[] { 5.5d, 6d }, Migrated("5.5", "6", true));
                // With migrate false, even the old defaults 5 and 7 stay.
                Assert.Equal(new[] { 5d, 7d }, Migrated("5", "7", false));
            }
            finally
            {
                for (int i = 0; i < ships.Length; i++)
                {
                    // Copies the kept entries into the array the field now holds, which is the one
                    // the other tests read.
                    kept[i].Item1.CopyTo(Settings(ships[i]), 0);
                    Field("fuelCapacity").SetValue(ships[i], kept[i].Item2);
                }
                File.Delete(path);
            }
        }

        /// <summary>
        /// Starts a world that has a server peer, so this process runs as a client, and spawns a
        /// player standing on the ground.
        /// </summary>
        private static Player StartClient()
        {
            GameHost.StartWorld(serverPeer: Server);
            Player player = GameHost.SpawnPlayer(new Vector3(0f, 32f, 0f));
            EngineHost.Frames(2);
            return player;
        }

        /// <summary>
        /// Makes the routed balance RPC look as if the peer 'from' sent it to this peer.
        /// </summary>
        private static void Deliver(long from, string data) =>
            GameHost.ActAs(from, () => ZRoutedRpc.instance.InvokeRoutedRPC(ZNet.GetUID(), "MA_HostBalance", data));

        private static void Board(GameObject ship, Player player)
        {
            Host.TakeHelm(ship);
            Assert.True(player.IsAttachedToShip());
        }

        /// <summary>With coal in the bunker: burner on, full throttle, a climb, then the ground speed once it has settled.</summary>
        private static float FlightSpeed(GameObject ship)
        {
            // Sixty coal keeps the burner fed through the twenty seconds of flight below.
            Host.Data(ship).Set("ma_bunker_coal", 60);
            EngineHost.Tap(KeyCode.F8);
            EngineHost.Frames(3);
            // Four taps of W take the throttle to full, one quarter per tap.
            for (int i = 0; i < 4; i++) { EngineHost.Tap(KeyCode.W); EngineHost.Frames(3); }
            EngineHost.Press(KeyCode.PageUp);
            EngineHost.Run(3f);
            EngineHost.Release(KeyCode.PageUp);
            // Twelve seconds let the speed settle before it is measured.
            EngineHost.Run(12f);
            Vector3 from = ship.transform.position;
            EngineHost.Run(5f);
            Vector3 moved = ship.transform.position - from;
            // Only horizontal travel counts, divided by the 5 s it took, to give metres a second.
            return new Vector2(moved.x, moved.z).magnitude / 5f;
        }

        private static string[] HudTexts() =>
            Object.FindObjectsOfType<TMP_Text>().Where(text => text.gameObject.activeInHierarchy).Select(text => text.text).ToArray();

        /// <summary>
        /// Reads private instance fields of AirshipDefinition, so the names must match the field
        /// names exactly.
        /// </summary>
        private static FieldInfo Field(string name) => typeof(AirshipDefinition).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance);
        private static ConfigEntry<double>[] Settings(AirshipDefinition ship) => (ConfigEntry<double>[])Field("settings").GetValue(ship);
        private static ConfigEntry<double> Setting(AirshipDefinition ship, int index) => Settings(ship)[index];
    }
}
