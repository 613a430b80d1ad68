/*
 * Flies ship prefabs in the simulated game with keys at the helm. Each test checks the synced ZDO
 * values (burner, throttle, bunker counts, fuel kind, hold mode) and the rigidbody's motion,
 * against Rules.Evaluate for the Skitalets spec wherever a number is derived. Most tests follow
 * the same order: Host.Start, Place, Bunker, take the helm, light the burner with F8, climb, then
 * set the throttle. The helpers fill the bunker straight through the ZDO and leave frames after
 * each key so the pilot's input reaches the owner. Frames run at 50 a second, so 75 frames is the
 * 1.5 s climb of TakeOff.
 */
using Airships.Core;
using UnityEngine;
using ValheimAirships;
using Xunit;

namespace Airships.Tests
{
    /// <summary>Flying from the helm with the configured keys (burner F8, throttle W/S, turn A/D, climb PageUp/PageDown, fuel J, holds F6/F7).</summary>
    public class FlightTests
    {
        /// <summary>
        /// Spawns the prefab at z = 20 on ground of the given height, and waits 50 frames (1 s) for
        /// it to settle.
        /// </summary>
        internal static GameObject Place(string prefab = "MA_Skitalets", float x = 0f, float ground = 32f)
        {
            GameObject ship = Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), new Vector3(x, ground, 20f), Quaternion.identity);
            EngineHost.Frames(50);
            return ship;
        }

        /// <summary>Fills the bunker under the ZDO keys it keeps its contents in (its window is another job's).</summary>
        internal static void Bunker(GameObject ship, int coal, int wood)
        {
            Host.Data(ship).Set("ma_bunker_coal", coal);
            Host.Data(ship).Set("ma_bunker_wood", wood);
        }

        /// <summary>Taps a key, as often as asked, then waits past the pilot's next input packet.</summary>
        internal static void Tap(KeyCode key, int times = 1)
        {
            // A frame after each tap makes every tap count on its own. The 10 frames after the
            // last let the input packet arrive.
            for (int i = 0; i < times; i++) { EngineHost.Tap(key); EngineHost.Frame(); }
            EngineHost.Frames(10);
        }

        private static void Hold(KeyCode key, int frames)
        {
            EngineHost.Press(key);
            EngineHost.Frames(frames);
            EngineHost.Release(key);
        }

        /// <summary>Speed along the ship's heading, the wind's drift taken off.</summary>
        private static float Airspeed(GameObject ship, float windDrift = 1f)
        {
            // The wind is scaled by the spec's drift, so only the wind's share of the ship's
            // velocity is taken off.
            Vector3 wind = EnvMan.instance.GetWindDir() * EnvMan.instance.GetWindIntensity() * windDrift;
            // Projecting onto the ship's forward gives the speed along the heading, negative when
            // the ship goes backwards.
            return Vector3.Dot(ship.GetComponent<Rigidbody>().linearVelocity - wind, ship.transform.forward);
        }

        private static float ClimbRate(GameObject ship) => ship.GetComponent<Rigidbody>().linearVelocity.y;

        /// <summary>Degrees a second, to the right.</summary>
        private static float YawRate(GameObject ship) => ship.GetComponent<Rigidbody>().angularVelocity.y * Mathf.Rad2Deg;

        /// <summary>
        /// Top speed at full throttle and no climb, for the payload the ship reports now.
        /// </summary>
        private static double TopSpeed(GameObject ship, FuelKind kind) =>
            Rules.Evaluate(FlightSpec.Skitalets, Host.Data(ship).GetFloat("ma_payload"), kind, 1, 0).ForwardSpeed;

        /// <summary>Takes the helm, lights the burner and climbs for a second and a half.</summary>
        private static void TakeOff(GameObject ship)
        {
            Host.TakeHelm(ship);
            Tap(KeyCode.F8);
            Hold(KeyCode.PageUp, 75);
        }

        [Fact]
        public void PilotLightsTheBurnerOnCoalClimbsHoldsAndFliesAtTheSpecSpeed()
        {
            Host.Start();
            GameObject ship = Place();
            // Three coal and no wood.
            Bunker(ship, 3, 0);
            Host.TakeHelm(ship);
            Tap(KeyCode.F8);
            Assert.True(Host.Data(ship).GetBool("ma_burner"));
            Assert.Contains("Скиталец burner ON (accepted by owner).", Host.Output);

            // Landed, the burner draws its first coal as the ship is asked to rise.
            EngineHost.Press(KeyCode.PageUp);
            // 130 frames are 2.6 s of holding PageUp.
            EngineHost.Frames(130);
            // One coal drawn as the climb began: 3 → 2, burning coal.
            Assert.Equal((2, (int)FuelKind.Coal), (Host.Data(ship).GetInt("ma_bunker_coal"), Host.Data(ship).GetInt("ma_fuel_kind")));
            double ascent = Rules.Evaluate(FlightSpec.Skitalets, Host.Data(ship).GetFloat("ma_payload"), FuelKind.Coal, 0, 1).AscentSpeed;
            // The climb may lag the spec by up to 0.1 m/s but exceed it by only 0.02.
            Assert.InRange(ClimbRate(ship), ascent - 0.1, ascent + 0.02);
            EngineHost.Release(KeyCode.PageUp);
            EngineHost.Frames(100);
            // After 100 frames (2 s) with PageUp released, this height is the one the ship should
            // keep.
            float reached = ship.transform.position.y;

            // Four quarter steps take the throttle from 0 to full.
            Tap(KeyCode.W, 4);
            Assert.Equal(1f, Host.Data(ship).GetFloat("ma_throttle"));
            // Nine seconds let the airspeed approach its top.
            EngineHost.Frames(450);
            Assert.InRange(Airspeed(ship), TopSpeed(ship, FuelKind.Coal) - 0.3, TopSpeed(ship, FuelKind.Coal) + 0.05);
            Assert.InRange(ship.transform.position.y, reached - 0.3f, reached + 0.3f);
        }

        [Fact]
        public void ShipTurnsBothWaysAndSinksOnPageDown()
        {
            Host.Start();
            GameObject ship = Place();
            Bunker(ship, 3, 0);
            TakeOff(ship);
            // The rudder turns the ship the more the faster it goes.
            Tap(KeyCode.W, 4);
            // Five seconds turning right at full throttle.
            Hold(KeyCode.D, 250);
            Assert.InRange(Mathf.DeltaAngle(0f, ship.transform.eulerAngles.y), 10f, 60f);
            // Five to 12.5 degrees a second while the rudder is held.
            Assert.InRange(YawRate(ship), 5f, 12.5f);
            Hold(KeyCode.A, 200);
            Assert.InRange(YawRate(ship), -12.5f, -5f);

            Hold(KeyCode.PageDown, 100);
            // PageDown sinks the ship at 1.2 to 2.05 m/s.
            Assert.InRange(ClimbRate(ship), -2.05f, -1.2f);
        }

        [Fact]
        public void ThrottleStepsAQuarterFromReverseToFullAndOnlyThePilotIsHeard()
        {
            Host.Start();
            GameObject ship = Place();
            Bunker(ship, 3, 0);
            ZNetView view = ship.GetComponent<ZNetView>();
            Transform helm = ship.GetComponentInChildren<ShipControlls>().m_attachPoint;
            // On deck before the helm, and then the owner asked straight, with no one at the helm.
            Host.Stand(helm.position + ship.transform.forward * 2f, helm.position + ship.transform.forward * 10f);
            Tap(KeyCode.F8);
            Tap(KeyCode.W);
            view.InvokeRPC("MA_FlightAction", 0);
            view.InvokeRPC("MA_FlightInput", 1f, 0f, 1f);
            EngineHost.Frames(15);
            // The keys off the helm and the RPCs straight to the owner are all ignored. The burner
            // stays off, the throttle at 0, and the 3 coal untouched.
            Assert.Equal((false, 0f, 3), (Host.Data(ship).GetBool("ma_burner"), Host.Data(ship).GetFloat("ma_throttle"), Host.Data(ship).GetInt("ma_bunker_coal")));

            Host.TakeHelm(ship);
            // Three quarter steps give 0.75.
            Tap(KeyCode.W, 3);
            Assert.Equal(0.75f, Host.Data(ship).GetFloat("ma_throttle"));
            // Two more would reach 1.25, but the throttle stops at 1.
            Tap(KeyCode.W, 2);
            Assert.Equal(1f, Host.Data(ship).GetFloat("ma_throttle"));
            // Six steps down from 1 would reach -0.5, but reverse stops at -0.25.
            Tap(KeyCode.S, 6);
            Assert.Equal(-0.25f, Host.Data(ship).GetFloat("ma_throttle"));
            // Another peer, whose player is not the one at the helm, is not heard either.
            GameHost.ActAs(7002, () => view.InvokeRPC("MA_FlightAction", 0));
            EngineHost.Frame();
            // The action from the other peer leaves the burner off.
            Assert.False(Host.Data(ship).GetBool("ma_burner"));
        }

        [Fact]
        public void JPrefersWoodWhichFliesSlowerThanCoal()
        {
            Host.Start();
            GameObject ship = Place();
            Bunker(ship, 3, 3);
            Host.TakeHelm(ship);
            // J switches the preferred fuel to wood before the burner is lit.
            Tap(KeyCode.J);
            Tap(KeyCode.F8);
            Hold(KeyCode.PageUp, 75);
            // Wood is preferred and burnt (3 → 2), while coal stays at 3.
            Assert.Equal(((int)FuelKind.Wood, 3, 2, (int)FuelKind.Wood),
                (Host.Data(ship).GetInt("ma_preferred"), Host.Data(ship).GetInt("ma_bunker_coal"), Host.Data(ship).GetInt("ma_bunker_wood"), Host.Data(ship).GetInt("ma_fuel_kind")));
            Tap(KeyCode.W, 4);
            EngineHost.Frames(400);
            // At full throttle the ship settles at the wood top speed, below the coal one.
            Assert.InRange(Airspeed(ship), TopSpeed(ship, FuelKind.Wood) - 0.2, TopSpeed(ship, FuelKind.Wood) + 0.05);
        }

        [Fact]
        public void ShipSinksWithTheBurnerOffAndWhenTheLastFuelBurnsOut()
        {
            Host.Start();
            GameObject ship = Place();
            // Coal is preferred; with none, the burner takes the wood.
            Bunker(ship, 0, 1);
            TakeOff(ship);
            // The only wood was drawn (1 → 0). Its energy still burns, so the fuel kind stays
            // Wood.
            Assert.Equal((0, (int)FuelKind.Wood), (Host.Data(ship).GetInt("ma_bunker_wood"), Host.Data(ship).GetInt("ma_fuel_kind")));
            Tap(KeyCode.F8);
            EngineHost.Frames(100);
            // With the burner off, the ship sinks at 0.45 to 0.65 m/s.
            Assert.InRange(ClimbRate(ship), -0.65f, -0.45f);

            Tap(KeyCode.F8);
            Tap(KeyCode.W, 4);
            EngineHost.Press(KeyCode.PageUp);
            // Full throttle and climbing use energy fastest. The loop waits at most 400 frames (8
            // s), in 10-frame steps, for the energy to reach 0.
            for (int frames = 0; frames < 400 && Host.Data(ship).GetFloat("ma_energy") > 0f; frames += 10) EngineHost.Frames(10);
            // With no fuel left in the bunker, the fuel kind falls to None.
            Assert.Equal((int)FuelKind.None, Host.Data(ship).GetInt("ma_fuel_kind"));
            EngineHost.Frames(150);
            EngineHost.Release(KeyCode.PageUp);
            Assert.InRange(ClimbRate(ship), -0.65f, -0.5f);
            // Without fuel the ship sinks as with the burner off and slows below 4 m/s.
            Assert.True(Airspeed(ship) < 4f);
        }

        [Fact]
        public void ShipStopsAtItsCeilingAndCannotClimbOverloaded()
        {
            Host.Start();
            // Ground 3 m under the Skitalets' ceiling of 150 m above the sea.
            GameHost.StartWorld(groundHeight: 177f, waterLevel: 30f);
            GameHost.SpawnPlayer(new Vector3(0f, 177f, 0f));
            // A second ship 20 m aside, on the same ground.
            GameObject ship = Place(ground: 177f), heavy = Place(x: 20f, ground: 177f);
            Bunker(ship, 3, 0);
            TakeOff(ship);
            // Four more seconds of climbing would pass the ceiling if nothing stopped it.
            Hold(KeyCode.PageUp, 200);
            double ceiling = Rules.Evaluate(FlightSpec.Skitalets, Host.Data(ship).GetFloat("ma_payload"), FuelKind.Coal, 0, 1).Ceiling;
            // Height above the 30 m sea, compared with the ceiling for this payload.
            Assert.InRange(ship.transform.position.y - 30f, ceiling - 0.2, ceiling + 0.5);
            // Space leaves the helm of the first ship.
            EngineHost.Tap(KeyCode.Space);

            // Nine stacks of iron in the hold: 3240 kg against a limit of 2400.
            Inventory hold = heavy.GetComponentInChildren<Container>().GetInventory();
            ItemDrop.ItemData iron = ObjectDB.instance.GetItemPrefab("Iron").GetComponent<ItemDrop>().m_itemData;
            // 9 stacks of 30 bars make 270 bars in the hold.
            for (int stack = 0; stack < 9; stack++) { ItemDrop.ItemData bar = iron.Clone(); bar.m_stack = 30; hold.AddItem(bar); }
            Bunker(heavy, 3, 0);
            float parked = heavy.transform.position.y;
            TakeOff(heavy);
            Assert.True(Host.Data(heavy).GetFloat("ma_payload") > 2400f);
            // Overloaded, the ship does not rise more than 0.05 m off where it was parked.
            Assert.True(heavy.transform.position.y <= parked + 0.05f);
        }

        [Fact]
        public void CourseHoldKeepsHeadingAndHeightWithNoOneAtTheHelmAndAfterAReload()
        {
            Host.Start();
            GameObject ship = Place();
            Bunker(ship, 3, 0);
            TakeOff(ship);
            // Half throttle, then a second's turn to the right so the held heading is not the
            // starting one.
            Tap(KeyCode.W, 2);
            Hold(KeyCode.D, 50);
            // F6 stores the current heading as the course to hold.
            Tap(KeyCode.F6);
            float heading = Host.Data(ship).GetFloat("ma_hold_heading"), height = ship.transform.position.y;
            // The pilot leaves. Course hold (mode 1) goes on steering with no one at the helm.
            Tap(KeyCode.Space);
            EngineHost.Frames(200);
            Assert.Equal(1, Host.Data(ship).GetInt("ma_hold_mode"));
            Assert.InRange(Mathf.DeltaAngle(ship.transform.eulerAngles.y, heading), -1f, 1f);
            Assert.InRange(ship.transform.position.y, height - 0.3f, height + 0.3f);

            // The ship is unloaded and loaded again: it goes on from what it saved, on the same coal.
            ship = GameHost.Reload(ship);
            EngineHost.Frames(250);
            // After the reload the ship keeps its burner, course hold and half throttle. The
            // bunker still has 2 coal, because only the takeoff drew one.
            Assert.Equal((true, 1, 0.5f, 2), (Host.Data(ship).GetBool("ma_burner"), Host.Data(ship).GetInt("ma_hold_mode"), Host.Data(ship).GetFloat("ma_throttle"), Host.Data(ship).GetInt("ma_bunker_coal")));
            // At half throttle the ship still makes 2.5 to 3.6 m/s.
            Assert.InRange(Airspeed(ship), 2.5f, 3.6f);
            Assert.InRange(Mathf.DeltaAngle(ship.transform.eulerAngles.y, heading), -1f, 1f);
            Assert.InRange(ship.transform.position.y, height - 0.3f, height + 0.3f);
        }

        [Fact]
        public void LeavingAManuallyFlownShipHoldsItsPositionAgainstTheWind()
        {
            Host.Start();
            GameObject ship = Place();
            Bunker(ship, 3, 0);
            TakeOff(ship);
            Tap(KeyCode.W, 2);
            EngineHost.Frames(100);
            Tap(KeyCode.Space);
            // Leaving a ship flown by hand sets position hold (mode 2) and zeroes the throttle.
            Assert.Equal((2, 0f), (Host.Data(ship).GetInt("ma_hold_mode"), Host.Data(ship).GetFloat("ma_throttle")));
            // The point is saved when the pilot leaves. Eight seconds later the ship is still
            // within 0.6 m of it, despite the wind.
            Vector3 point = Host.Data(ship).GetVec3("ma_hold_point", Vector3.zero);
            EngineHost.Frames(400);
            Assert.True(Vector3.Distance(ship.transform.position, point) < 0.6f);

            // Back at the helm: F7 again flies by hand, F6 holds the course, and a turn key takes it back.
            Host.TakeHelm(ship);
            Tap(KeyCode.F7);
            Assert.Equal(0, Host.Data(ship).GetInt("ma_hold_mode"));
            Tap(KeyCode.F6);
            Assert.Equal(1, Host.Data(ship).GetInt("ma_hold_mode"));
            Hold(KeyCode.A, 10);
            // Ten frames of a turn key drop course hold back to manual, mode 0.
            Assert.Equal(0, Host.Data(ship).GetInt("ma_hold_mode"));

            // F7 with the throttle set holds the ship there, past the pilot's next input packets.
            Tap(KeyCode.W, 2);
            Tap(KeyCode.F7);
            point = Host.Data(ship).GetVec3("ma_hold_point", Vector3.zero);
            EngineHost.Frames(200);
            Assert.Equal((2, 0f), (Host.Data(ship).GetInt("ma_hold_mode"), Host.Data(ship).GetFloat("ma_throttle")));
            // Position hold with the throttle at 0 survives the pilot's later input packets and
            // keeps within 0.6 m.
            Assert.True(Vector3.Distance(ship.transform.position, point) < 0.6f);
        }

        [Fact]
        public void OpenBunkerTakesTheThrottleAndTheKeys()
        {
            Host.Start();
            GameObject ship = Place();
            Bunker(ship, 3, 0);
            Host.TakeHelm(ship);
            Tap(KeyCode.W, 2);
            Tap(KeyCode.F9);
            // F9 opens the bunker window and sets the throttle to 0 while it is open.
            Assert.True(AirshipBunker.IsOpen);
            Assert.Equal(0f, Host.Data(ship).GetFloat("ma_throttle"));
            Tap(KeyCode.F8);
            Tap(KeyCode.W);
            // While the bunker is open, F8 and W change nothing.
            Assert.Equal((false, 0f), (Host.Data(ship).GetBool("ma_burner"), Host.Data(ship).GetFloat("ma_throttle")));
            Tap(KeyCode.F9);
            Assert.False(AirshipBunker.IsOpen);
            // Closing the bunker restores the half throttle set before it opened.
            Assert.Equal(0.5f, Host.Data(ship).GetFloat("ma_throttle"));
        }

        [Fact]
        public void LoweredCraneCargoKeepsTheCaravanParked()
        {
            Host.Start();
            GameObject ship = Place("MA_Caravan");
            Bunker(ship, 3, 0);
            // The lever is found among the crane handles by its object name.
            Transform lever = System.Array.Find(ship.GetComponentsInChildren<AirshipCraneHandle>(), handle => handle.name == "MA_CraneLever").transform;
            // Standing 1.2 m beside the lever at deck height, looking at it, so Use reaches the
            // lever.
            Host.Stand(new Vector3(lever.position.x + 1.2f, ship.transform.position.y, lever.position.z), lever.position);
            Host.Use();
            EngineHost.Frames(10);
            Assert.True(ship.GetComponentInChildren<AirshipCrane>().HasLoweredCargo);

            float parked = ship.transform.position.y;
            TakeOff(ship);
            Tap(KeyCode.W);
            // With crane cargo lowered, the throttle tap is refused. The ship stays in position
            // hold with the throttle at 0.
            Assert.Equal((2, 0f), (Host.Data(ship).GetInt("ma_hold_mode"), Host.Data(ship).GetFloat("ma_throttle")));
            // It has not risen more than 0.1 m, and the crane warning is printed.
            Assert.True(ship.transform.position.y < parked + 0.1f);
            Assert.Contains("Поднимите груз крана перед полётом", Host.Output);
        }

        [Fact]
        public void ShipSunkInTheSeaRisesGentlyToFloatOnIt()
        {
            Host.Start();
            // Marks water over x from -20 to 20 and z from 0 to 40, around the spawn point at (0,
            // 20).
            GameHost.MarkWater(new Vector2(-20f, 0f), new Vector2(20f, 40f));
            // Deck a metre under the sea: the game's own float would throw the hull up.
            GameObject ship = Object.Instantiate(ZNetScene.instance.GetPrefab("MA_Skitalets"), new Vector3(0f, 29f, 20f), Quaternion.identity);
            EngineHost.Frames(15);
            // The hull rises at under 1.5 m/s.
            Assert.True(ClimbRate(ship) < 1.5f);
            EngineHost.Frames(200);
            // After 4 s the ship's height less 1.2 m sits within -0.1 to 0.3 m of the 30 m sea.
            Assert.InRange(ship.transform.position.y - 1.2f - 30f, -0.1f, 0.3f);
        }
    }
}
