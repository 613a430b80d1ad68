using System.Linq;
using UnityEngine;
using ValheimAirships;
using Xunit;

namespace Airships.Tests
{
    /// <summary>Damage, repair and deconstruction of an airship (jobs J13, J14, J15).</summary>
    public class DamageRepairTests
    {
        private const string Refusal = "Для ремонта: посадка, остановка, горелка выключена, кузница 2. На воде нужен якорь.";

        [Fact]
        public void PlayersClubTearsTheEnvelopeItHits()
        {
            Host.Start();
            GameObject ship = Ship();
            SkitaletsController airship = ship.GetComponent<SkitaletsController>();
            TakeClub();
            Transform envelope = ship.GetComponentInChildren<AirshipVisualRig>().Envelope;

            // From the middle of the deck, a blow up at the envelope's starboard underside.
            Host.Stand(ship.transform.position + Vector3.up * 0.05f, envelope.position);
            Host.Click(envelope.GetComponent<Collider>().bounds.center + ship.transform.right * 1.2f + Vector3.down * 0.3f);

            Assert.Equal(900f - 12f, airship.PartHealth(0));
            Assert.Equal(500f, airship.PartHealth(1));
            Assert.Equal(1800f, Hull(ship));
        }

        [Fact]
        public void HitsLandOnTheEngineOrTheHullAndMonstersHitsAreDropped()
        {
            Host.Start();
            GameObject ship = Ship();
            SkitaletsController airship = ship.GetComponent<SkitaletsController>();
            TakeClub();

            // From the ground behind the stern, up at the engine.
            Vector3 engine = ship.GetComponentInChildren<AirshipVisualRig>().Engines[0].GetComponent<Collider>().bounds.center;
            Host.Stand(ship.transform.TransformPoint(new Vector3(0f, -1.15f, -6.2f)), engine);
            Host.Click(engine);
            Assert.Equal(500f - 12f, airship.PartHealth(1));

            // From the ground beside it, at the hull's side: the hull takes it natively.
            Host.Stand(ship.transform.TransformPoint(new Vector3(3.5f, -1.15f, 0f)), ship.transform.position);
            Host.Click(ship.transform.TransformPoint(new Vector3(1.2f, -0.6f, 0f)));
            Assert.Equal(1800f - 12f, Hull(ship));

            // A boar set on the ship bites its hull once a second: every bite is dropped.
            GameObject boar = Object.Instantiate(ZNetScene.instance.GetPrefab("Boar"), ship.transform.TransformPoint(new Vector3(-2.4f, -1.15f, 1.5f)), Quaternion.identity);
            GameHost.Provoke(boar.GetComponent<Character>(), ship);
            EngineHost.Run(2.5f);
            Assert.Equal(1800f - 12f, Hull(ship));
            Assert.Equal((900f, 500f - 12f), (airship.PartHealth(0), airship.PartHealth(1)));
        }

        [Fact]
        public void ACrashFasterThanThreeMetresASecondCostsTheHullOnceASecond()
        {
            Host.Start();
            GameObject ship = Ship();
            Rigidbody body = ship.GetComponent<Rigidbody>();
            // Set down gently when spawned: nothing lost.
            Assert.Equal(1800f, Hull(ship));

            float speed = Crash(ship, body);
            float lost = 1800f - Hull(ship);
            Assert.InRange(speed, 7f, 8f);
            Assert.Equal((speed - 3f) * 25f, lost, 1f);

            // A second crash within the second costs nothing; one after it does.
            Crash(ship, body);
            Assert.Equal(1800f - lost, Hull(ship));
            EngineHost.Run(1f);
            Crash(ship, body);
            Assert.True(Hull(ship) < 1800f - lost - 80f);
        }

        [Fact]
        public void AnEnvelopeBelowATenthSinksTheShipTwiceAsFast()
        {
            Host.Start();
            GameObject ship = Ship(20f);
            float healthy = Sink(ship);
            Host.Data(ship).Set("ma_shell_hp", 85f);
            float torn = Sink(ship);
            Assert.Equal(0.6f, healthy, 0.05f);
            Assert.Equal(1.2f, torn, 0.05f);
        }

        [Fact]
        public void EnginePowerAndLiftFollowThePartsHealth()
        {
            Host.Start();
            EnvMan.instance.m_windIntensity = 0f;
            GameObject ship = Ship();
            ZDO data = Host.Data(ship);
            data.Set("ma_bunker_coal", 20);
            Rigidbody body = ship.GetComponent<Rigidbody>();
            Host.TakeHelm(ship);
            EngineHost.Tap(KeyCode.F8);

            // Climbing with the envelope whole, then at 55 % (half the lift).
            EngineHost.Press(KeyCode.PageUp);
            EngineHost.Run(3f);
            float whole = body.velocity.y;
            data.Set("ma_shell_hp", 900f * 0.55f);
            EngineHost.Run(2f);
            float half = body.velocity.y;
            EngineHost.Release(KeyCode.PageUp);
            Assert.True(whole > 0.5f, "climbs at " + whole);
            Assert.Equal(whole / 2f, half, 0.05f);

            // Full throttle with the engine whole, then with it wrecked: no thrust at all.
            for (int step = 0; step < 4; step++) { EngineHost.Tap(KeyCode.W); EngineHost.Frames(2); }
            EngineHost.Run(3f);
            float driven = Vector3.Dot(body.velocity, ship.transform.forward);
            data.Set("ma_engine_hp_1", 0f);
            EngineHost.Run(4f);
            Assert.True(driven > 1.5f, "drives at " + driven);
            Assert.Equal(0f, Vector3.Dot(body.velocity, ship.transform.forward), 0.1f);
        }

        [Fact]
        public void TheHammerRepairsALandedShipByAForgeOfItsLevel()
        {
            Host.Start();
            GameObject ship = Ship();
            SkitaletsController airship = ship.GetComponent<SkitaletsController>();
            Damage(ship);
            Forge(ship, 2);

            Host.Hammer("piece_repair");
            Host.Stand(ship.transform.TransformPoint(new Vector3(4f, -1.15f, 0f)), ship.transform.position);
            Host.Click(ship.transform.TransformPoint(new Vector3(1.2f, -0.6f, 0f)));

            Assert.Equal((900f, 500f, 1800f), (airship.PartHealth(0), airship.PartHealth(1), Hull(ship)));
        }

        [Fact]
        public void RepairIsRefusedInFlightOnWaterWithoutAnchorAndWithoutTheForgesLevel()
        {
            Host.Start();
            GameHost.MarkWater(new Vector2(-40f, 40f), new Vector2(-20f, 80f));
            Host.Hammer("piece_repair");
            // In flight (sinking from 10 m), by a forge of level 2.
            GameObject flying = Ship(10f);
            Forge(flying, 2);
            AssertRepairRefused(flying, new Vector3(4f, -11f, 0f));
            // Landed, by a forge of level 1 only.
            GameObject landed = Ship(0f, new Vector3(80f, 0f, 12f));
            Forge(landed, 1);
            AssertRepairRefused(landed, new Vector3(4f, -1.15f, 0f));
            // Afloat without its anchor, the player on the shore by a forge of level 2.
            GameObject afloat = Ship(-1f, new Vector3(-30f, 0f, 50f));
            Forge(afloat, 2, new Vector3(-15f, 32f, 50f));
            AssertRepairRefused(afloat, new Vector3(-17f, 32f, 50f) - afloat.transform.position);
        }

        [Fact]
        public void RequestsFromFurtherThanTwentyMetresAreRefused()
        {
            Host.Start();
            GameObject ship = Ship();
            SkitaletsController airship = ship.GetComponent<SkitaletsController>();
            Damage(ship);
            // The player stands 25 m off, by a forge of its own: its hammer takes the repair, the
            // ship's owner refuses both the parts' request and the hull's repair.
            Vector3 side = ship.transform.TransformPoint(new Vector3(1.2f, -0.6f, 0f));
            Forge(ship, 2, ship.transform.TransformPoint(new Vector3(28f, 0f, 0f)));
            Host.Hammer("piece_repair");
            Host.Stand(ship.transform.TransformPoint(new Vector3(25f, -1.15f, 0f)), side);
            Host.Click(side);
            Assert.Contains("$msg_repaired", Host.Output);
            Assert.Equal((600f, 1700f), (airship.PartHealth(0), Hull(ship)));
            Host.Click(side, KeyCode.Mouse2);
            Assert.True(ship);

            // From 12 m both go through.
            Host.Stand(ship.transform.TransformPoint(new Vector3(12f, -1.15f, 0f)), side);
            EngineHost.Run(1f);
            Host.Click(side);
            Assert.Equal((900f, 1800f), (airship.PartHealth(0), Hull(ship)));
            Host.Click(side, KeyCode.Mouse2);
            Assert.False(ship);
        }

        [Fact]
        public void TheHammerTakesDownAnEmptyParkedShipAndRefundsItsRecipe()
        {
            Host.Start();
            GameObject ship = Ship();
            Forge(ship, 2);
            Host.Hammer("piece_repair");
            Host.Stand(ship.transform.TransformPoint(new Vector3(4f, -1.15f, 0f)), ship.transform.position);
            Host.Click(ship.transform.TransformPoint(new Vector3(1.2f, -0.6f, 0f)), KeyCode.Mouse2);

            Assert.False(ship);
            Assert.Equal(new[] { ("DeerHide", 30), ("ElderBark", 80), ("Iron", 40), ("LeatherScraps", 20), ("SurtlingCore", 6), ("Wood", 60) }, Dropped());
        }

        [Fact]
        public void RemovalIsRefusedInFlightWithoutAForgeWithCargoOrWithFuelStoredOrBurning()
        {
            Host.Start();
            GameObject ship = Ship(6f);
            GameObject forge = Forge(ship, 2);
            Host.Hammer("piece_repair");
            Vector3 below = ship.transform.TransformPoint(new Vector3(4f, -1.15f, 0f)) + Vector3.down * (ship.transform.position.y - 33.2f);
            Host.Stand(below, ship.transform.position);
            AssertRemovalRefused(ship);

            // Set down, but without a forge about.
            ship.transform.position = new Vector3(ship.transform.position.x, 33.2f, ship.transform.position.z);
            Object.Destroy(forge);
            EngineHost.Frames(20);
            AssertRemovalRefused(ship);
            Forge(ship, 2);

            Inventory hold = ship.GetComponentInChildren<Container>().GetInventory();
            hold.AddItem(ObjectDB.instance.GetItemPrefab("Stone").GetComponent<ItemDrop>().m_itemData.Clone());
            AssertRemovalRefused(ship);
            hold.RemoveAll();

            Host.Data(ship).Set("ma_bunker_coal", 1);
            AssertRemovalRefused(ship);

            // The coal drawn by a short climb, the burner put out and the ship set down again: the
            // bunker is empty, but the drawn coal still burns.
            Host.TakeHelm(ship);
            EngineHost.Tap(KeyCode.F8);
            EngineHost.Press(KeyCode.PageUp);
            EngineHost.Frames(20);
            EngineHost.Release(KeyCode.PageUp);
            EngineHost.Tap(KeyCode.F8);
            EngineHost.Frames(5);
            EngineHost.Tap(KeyCode.Space);
            EngineHost.Run(3f);
            Assert.Equal((0, false), (Host.Data(ship).GetInt("ma_bunker_coal"), Host.Data(ship).GetBool("ma_burner")));
            Host.Stand(below, ship.transform.position);
            AssertRemovalRefused(ship);
        }

        [Fact]
        public void ALegacySokolRefundsItsOwnList()
        {
            Host.Start();
            // Saved with its ladder folded: deployed, the ladder's foot props the hull off the ground.
            GameObject ship = Object.Instantiate(ZNetScene.instance.GetPrefab("MA_Sokol"), new Vector3(0f, 32f, 20f), Quaternion.identity);
            Host.Data(ship).Set("ma_v4_ladder_folded", true);
            Host.Data(ship).Set("ma_v4_ladder_phase", 1f);
            EngineHost.Frames(100);
            Forge(ship, 3, ship.transform.TransformPoint(new Vector3(12f, -4.8f, 0f)));
            Host.Hammer("piece_repair");
            Host.Stand(ship.transform.TransformPoint(new Vector3(8f, -4.8f, 0f)), ship.transform.position);
            Host.Click(ship.transform.TransformPoint(new Vector3(4.3f, -2.4f, 0f)), KeyCode.Mouse2);

            Assert.False(ship);
            Assert.Equal(new[] { ("DeerHide", 40), ("ElderBark", 60), ("FineWood", 80), ("FreezeGland", 10), ("Iron", 30), ("Silver", 40), ("SurtlingCore", 10), ("WolfPelt", 12) }, Dropped());
        }

        // A Skitalets spawned that high above the ground, let to settle.
        private static GameObject Ship(float height = 0f, Vector3? at = null)
        {
            Vector3 spot = (at ?? new Vector3(0f, 0f, 12f)) + Vector3.up * (32f + height);
            GameObject ship = Object.Instantiate(ZNetScene.instance.GetPrefab("MA_Skitalets"), spot, Quaternion.identity);
            EngineHost.Frames(100);
            return ship;
        }
        private static float Hull(GameObject ship) => Host.Data(ship).GetFloat(ZDOVars.s_health, 1800f);

        private static GameObject Forge(GameObject ship, int level, Vector3? at = null)
        {
            Vector3 spot = at ?? ship.transform.TransformPoint(new Vector3(6f, -1.2f, 4f));
            GameObject forge = Object.Instantiate(ZNetScene.instance.GetPrefab("forge"), new Vector3(spot.x, 32f, spot.z), Quaternion.identity);
            forge.GetComponent<CraftingStation>().m_level = level;
            return forge;
        }

        private static void TakeClub()
        {
            Host.Give("Club", 1);
            EngineHost.Tap(KeyCode.Alpha1);
            EngineHost.Frame();
        }

        // A torn envelope and a dented hull.
        private static void Damage(GameObject ship)
        {
            Host.Data(ship).Set("ma_shell_hp", 600f);
            Host.Data(ship).Set(ZDOVars.s_health, 1700f);
        }

        // Lifts the ship 2 m and throws it at the ground at 8 m/s; the speed it met the ground with.
        private static float Crash(GameObject ship, Rigidbody body)
        {
            ship.transform.position += Vector3.up * 2f;
            body.velocity = Vector3.down * 8f;
            float speed = 8f;
            for (int frame = 0; frame < 30 && body.velocity.y < -1f; frame++)
            {
                speed = -body.velocity.y;
                EngineHost.Frame();
            }
            EngineHost.Frames(5);
            return speed;
        }

        // How fast the ship sinks, measured over a second once it has settled into it.
        private static float Sink(GameObject ship)
        {
            EngineHost.Run(1.5f);
            float from = ship.transform.position.y;
            EngineHost.Run(1f);
            return from - ship.transform.position.y;
        }

        private static void AssertRepairRefused(GameObject ship, Vector3 standAt)
        {
            SkitaletsController airship = ship.GetComponent<SkitaletsController>();
            Damage(ship);
            int shown = Count(Host.Output, Refusal);
            Host.Stand(ship.transform.position + standAt, ship.transform.position);
            Host.Click(ship.transform.TransformPoint(new Vector3(1.2f, -0.6f, 0f)));
            Assert.Equal(shown + 1, Count(Host.Output, Refusal));
            Assert.Equal((600f, 1700f), (airship.PartHealth(0), Hull(ship)));
        }

        // A click of the middle button on the hull's side: refused, with the game's message.
        private static void AssertRemovalRefused(GameObject ship)
        {
            int shown = Count(Host.Output, "$msg_cantremovenow");
            Host.Click(ship.transform.TransformPoint(new Vector3(1.2f, -0.6f, 0f)), KeyCode.Mouse2);
            Assert.Equal(shown + 1, Count(Host.Output, "$msg_cantremovenow"));
            Assert.True(ship);
            Assert.Empty(Dropped());
        }

        private static int Count(string text, string part) => (text.Length - text.Replace(part, "").Length) / part.Length;

        // The item stacks lying about, totalled by item.
        private static (string, int)[] Dropped() =>
            Object.FindObjectsOfType<ItemDrop>().Where(drop => drop.GetComponent<ZNetView>().IsValid())
                .GroupBy(drop => Utils.GetPrefabName(drop.gameObject)).OrderBy(group => group.Key)
                .Select(group => (group.Key, group.Sum(drop => drop.m_itemData.m_stack))).ToArray();
    }
}
