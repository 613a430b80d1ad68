/*
 * Play-mode tests for the ship's passenger seats and work-light switch in a hosted game. A seat is
 * claimed through the ship's ZDO: the ship's owner answers a request RPC, records the occupant
 * under a per-seat key, and frees the seat after a grace if nobody is sitting in it. Clients ask
 * the owner, and only the owner's reply seats them. The light switch flips a synced flag in the
 * same ZDO, which drives lamp enabling, intensities and emission colours on every peer. Only a
 * player standing at the switch's spot on the deck may use it. Helpers spawn ships, find seats by
 * index, aim the view and check the last RPC sent.
 */
using System.Linq;
using UnityEngine;
using ValheimAirships;
using Xunit;

namespace Airships.Tests
{
    /// <summary>Sitting on a bench or the cabin armchair, holding the bow (J11), and the work lights (J12).</summary>
    public class SeatsAndLightsTests
    {
        /// <summary>
        /// A peer ID used both for a second client and, in one test, as the ship's owner;
        /// AssertLastSent expects every checked call to be addressed to it.
        /// </summary>
        private const long OtherPeer = 4242;

        [Fact]
        public void PlayerSitsOnTheNearestBenchWithEAndStandsUpWithSpace()
        {
            Player player = Host.Start();
            GameObject ship = Spawn("MA_Skitalets");
            AirshipPassengerPoint bench = Seat(ship, 0);
            AirshipLightSwitch lightSwitch = ship.GetComponentInChildren<AirshipLightSwitch>();
            // The ship's ZDO, where seat occupants and the light flag are kept.
            ZDO zdo = Host.Data(ship);

            // Beside the first bench, the second one a little further: the switch under the aim is the hover;
            // looking at the sky, the nearest seat is; from 1.3 m away, no seat is.
            Host.Stand(bench.Point.position + Vector3.left * 0.7f, lightSwitch.transform.position);
            Assert.Same(lightSwitch.gameObject, Look(lightSwitch.transform.position));
            Assert.Same(bench.gameObject, Look(player.transform.position + Vector3.up * 10f));

            Host.Use();
            Assert.True(player.IsAttachedToShip());
            Assert.Same(bench.Point, player.GetAttachPoint());
            Assert.Equal("attach_chair", bench.Animation);
            Assert.True(Animating(player, bench.Animation));
            // The occupant is stored as a player ID under the seat's index key; zero means the
            // seat is free, as later checks show.
            Assert.Equal(player.GetPlayerID(), zdo.GetLong("ma_passenger_0"));
            Assert.Contains("Занято", bench.GetHoverText());

            EngineHost.Tap(KeyCode.Space);
            EngineHost.Frames(2);
            Assert.False(player.IsAttached());
            Assert.False(Animating(player, bench.Animation));
            // The owner frees the seat once the grace after granting it is over.
            EngineHost.Run(2.1f);
            Assert.Equal(0L, zdo.GetLong("ma_passenger_0"));

            // From 1.3 m the bench is out of reach, so looking at the sky hovers no seat.
            Host.Stand(bench.Point.position + Vector3.left * 1.3f, bench.Point.position);
            Assert.Null(Look(player.transform.position + Vector3.up * 10f)?.GetComponent<AirshipPassengerPoint>());
        }

        [Fact]
        public void TwoPlayersAskForOneSeatAndTheShipsOwnerGivesItToOne()
        {
            Player player = Host.Start();
            GameObject ship = Spawn("MA_Skitalets");
            AirshipPassengerPoint bench = Seat(ship, 0);
            ZNetView view = ship.GetComponent<ZNetView>();
            // A second player stands near seat 1 with its own peer ID, so its requests arrive from
            // OtherPeer.
            Player other = GameHost.SpawnPlayer(Seat(ship, 1).Point.position + new Vector3(-0.7f, 0.1f, 0.5f), OtherPeer);
            EngineHost.Frames(10);

            // The other player's client asks first: granted, recorded, answered to that peer.
            GameHost.ActAs(OtherPeer, () => view.InvokeRPC("ma_passenger_0_request", other.GetPlayerID()));
            EngineHost.Frame();
            Assert.Equal(other.GetPlayerID(), view.GetZDO().GetLong("ma_passenger_0"));
            // This host owns the ship, so it answers the request itself and sends the reply only
            // to the asking peer.
            AssertLastSent("ma_passenger_0_reply", true);

            Host.Stand(bench.Point.position + Vector3.left * 0.7f, bench.Point.position);
            Assert.Same(bench.gameObject, Look(player.transform.position + Vector3.up * 10f));
            Host.Use();
            Assert.False(player.IsAttached());
            // The local use is refused while the ZDO names another occupant, and the game's
            // localized in-use message is shown.
            Assert.Contains("[Message Center] " + Localization.instance.Localize("$msg_inuse"), Host.Output);

            // The other player never sat down: once the grace is over the owner frees the seat, and this player gets it.
            EngineHost.Run(2.1f);
            Assert.Equal(0L, view.GetZDO().GetLong("ma_passenger_0"));
            Host.Use();
            Assert.Same(bench.Point, player.GetAttachPoint());

            GameHost.ActAs(OtherPeer, () => view.InvokeRPC("ma_passenger_0_request", other.GetPlayerID()));
            EngineHost.Frame();
            // This time the reply to the other peer is false, because a seated player holds the
            // seat.
            AssertLastSent("ma_passenger_0_reply", false);
            // A seated occupant keeps the seat past the grace.
            EngineHost.Run(2.1f);
            Assert.Equal(player.GetPlayerID(), view.GetZDO().GetLong("ma_passenger_0"));
            Assert.Same(bench.Point, player.GetAttachPoint());
        }

        [Fact]
        public void OnAClientTheShipsOwnerAnswersForTheSeatAndSwitchesTheLights()
        {
            Player player = Host.Start();
            GameObject ship = Spawn("MA_Skitalets");
            AirshipPassengerPoint bench = Seat(ship, 0);
            AirshipLightSwitch lightSwitch = ship.GetComponentInChildren<AirshipLightSwitch>();
            ZNetView view = ship.GetComponent<ZNetView>();
            // Handing ownership to OtherPeer makes this host a client of the ship, so seat and
            // light requests go to the owner.
            view.GetZDO().SetOwner(OtherPeer);
            EngineHost.Frames(2);

            Host.Stand(bench.Point.position + Vector3.left * 0.7f, lightSwitch.transform.position);
            Look(lightSwitch.transform.position);
            Host.Use();
            // Using the switch sends an RPC with no arguments to the owner instead of toggling
            // here, so the lights are still on.
            AssertLastSent("MA_WorkLights");
            Assert.True(lightSwitch.Lighting.IsOn);
            // What the owner writes, this peer's lamps follow.
            view.GetZDO().Set("ma_lights_on", false);
            EngineHost.Frame();
            Assert.All(lightSwitch.Lighting.Lamps, lamp => Assert.False(lamp.enabled));
            Assert.True(lightSwitch.Lighting.EmissionsMatch(false));

            Look(player.transform.position + Vector3.up * 10f);
            Host.Use();
            AssertLastSent("ma_passenger_0_request", player.GetPlayerID());
            Assert.False(player.IsAttached());
            // The request alone neither seats the player nor records them.
            Assert.Equal(0L, view.GetZDO().GetLong("ma_passenger_0"));
            // Only the owner's answer seats the player.
            GameHost.ActAs(OtherPeer + 1, () => view.InvokeRPC(ZNet.GetUID(), "ma_passenger_0_reply", true));
            Assert.False(player.IsAttached());
            GameHost.ActAs(OtherPeer, () => view.InvokeRPC(ZNet.GetUID(), "ma_passenger_0_reply", true));
            Assert.Same(bench.Point, player.GetAttachPoint());
            Assert.True(Animating(player, bench.Animation));
        }

        [Fact]
        public void LightSwitchTurnsTheSkitaletsLanternsOffAndOnFromTheDeckOnly()
        {
            Player player = Host.Start();
            GameObject ship = Spawn("MA_Skitalets");
            AirshipLightSwitch lightSwitch = ship.GetComponentInChildren<AirshipLightSwitch>();
            AirshipLighting lighting = lightSwitch.Lighting;
            ZNetView view = ship.GetComponent<ZNetView>();
            // The Skitalets has two lamps, bow then stern, in this order.
            Assert.Equal(new[] { "MA_BowLanternLight", "MA_SternLanternLight" }, lighting.Lamps.Select(lamp => lamp.name));
            // The starting intensities, so the test can check that switching back on restores them
            // exactly.
            float[] strengths = lighting.Lamps.Select(lamp => lamp.intensity).ToArray();
            Assert.True(lighting.IsOn);
            AssertGlowing(lighting);

            StandAtSwitch(lightSwitch);
            Host.Use();
            // The default passed to GetBool is the opposite of the expected value, so a missing
            // key fails the check.
            Assert.False(view.GetZDO().GetBool("ma_lights_on", true));
            AssertDark(lighting);
            Host.Use();
            Assert.True(view.GetZDO().GetBool("ma_lights_on", false));
            // A disabled lamp maps to -1, which matches no recorded intensity, so this checks both
            // the enabled state and the restored strength.
            Assert.Equal(strengths, lighting.Lamps.Select(lamp => lamp.enabled ? lamp.intensity : -1f));
            AssertGlowing(lighting);

            // Refused without a word: from the ground beside the hull, within 3 m of the switch, and from the bow.
            int printed = Host.Output.Length;
            Vector3 beside = lightSwitch.transform.position + Vector3.right * 1.5f;
            Host.Stand(new Vector3(beside.x, 32f, beside.z), lightSwitch.transform.position);
            // Confirms the player is within 3 m of the switch, so nearness alone is not what
            // decides the refusal.
            Assert.True(Vector3.Distance(player.transform.position + Vector3.up, lightSwitch.transform.position) < 3f);
            Assert.False(lightSwitch.Interact(player, false, false));
            Host.Stand(Seat(ship, 2).Point.position + Vector3.back * 0.6f, lightSwitch.transform.position);
            Assert.False(lightSwitch.Interact(player, false, false));
            Assert.True(lighting.IsOn);
            Assert.DoesNotContain("[Message", Host.Output.Substring(printed));

            // Another peer's switch: the owner judges where that peer's player stands.
            Player other = GameHost.SpawnPlayer(new Vector3(beside.x + 1.5f, 32f, beside.z), OtherPeer);
            EngineHost.Frames(5);
            // The other peer's player stands off the deck, so the owner ignores its request and
            // the lights stay on.
            GameHost.ActAs(OtherPeer, () => view.InvokeRPC("MA_WorkLights"));
            Assert.True(lighting.IsOn);
            // Once that player stands at the switch's standing point, the same point StandAtSwitch
            // uses, the next request is honoured.
            other.TeleportTo(lightSwitch.transform.parent.TransformPoint(lighting.SwitchStandingInModel), Quaternion.identity, false);
            EngineHost.Frames(5);
            GameHost.ActAs(OtherPeer, () => view.InvokeRPC("MA_WorkLights"));
            AssertDark(lighting);
        }

        [Fact]
        public void CaravanSwitchDimsItsTenLanternsAndTheCabinBrazierAndItsFirstSeatIsTheCabinArmchair()
        {
            Player player = Host.Start();
            GameObject ship = Spawn("MA_Caravan");
            AirshipVisualRig rig = ship.GetComponentInChildren<AirshipVisualRig>();
            AirshipCabinComfort cabin = ship.GetComponentInChildren<AirshipCabinComfort>();
            AirshipLightSwitch lightSwitch = ship.GetComponentInChildren<AirshipLightSwitch>();
            // Eight deck lamps and two cabin lamps, controlled in that order, make the ten
            // lanterns counted in the test name.
            Assert.Equal(8, rig.DeckLights.Length);
            Assert.Equal(2, rig.CabinLights.Length);
            Assert.Equal(rig.DeckLights.Concat(rig.CabinLights), lightSwitch.Lighting.Lamps);
            // The cabin heat effect is active while the lights are on and is switched with them.
            Assert.True(cabin.HeatEffect.gameObject.activeInHierarchy);
            AssertGlowing(lightSwitch.Lighting);

            StandAtSwitch(lightSwitch);
            Host.Use();
            AssertDark(lightSwitch.Lighting);
            Assert.False(cabin.HeatEffect.gameObject.activeInHierarchy);
            Assert.False(cabin.HeatEffect.IsOn);

            // Back from a reload, the ship stays dark; switched on, every lantern glows again and the brazier burns.
            ship = GameHost.Reload(ship);
            EngineHost.Frames(5);
            cabin = ship.GetComponentInChildren<AirshipCabinComfort>();
            lightSwitch = ship.GetComponentInChildren<AirshipLightSwitch>();
            AssertDark(lightSwitch.Lighting);
            Assert.False(cabin.HeatEffect.gameObject.activeInHierarchy);
            StandAtSwitch(lightSwitch);
            Host.Use();
            Assert.True(lightSwitch.Lighting.IsOn);
            // This is checked by a threshold rather than against recorded strengths, because the
            // lamp objects from before the reload are gone.
            Assert.All(lightSwitch.Lighting.Lamps, lamp => Assert.True(lamp.enabled && lamp.intensity > 2f));
            AssertGlowing(lightSwitch.Lighting);
            Assert.True(cabin.HeatEffect.IsOn);

            // Seat 0 sits at the native attach point of the first cabin armchair, with its animation.
            AirshipPassengerPoint seat = Seat(ship, 0);
            Transform armchair = cabin.DecorRoot.Find("MA_NativeCabinArmchair0");
            Chair native = ZNetScene.instance.GetPrefab("piece_chair03").GetComponent<Chair>();
            Assert.Same(cabin.PrimarySeat, seat);
            // The seat point matches the native chair's attach point, mapped through the
            // armchair's transform, to within a millimetre.
            Assert.True(Vector3.Distance(armchair.TransformPoint(native.m_attachPoint.localPosition), seat.Point.position) < 0.001f);
            Host.Stand(seat.Point.position + seat.transform.forward * 0.8f, seat.Point.position);
            Assert.Same(seat.gameObject, Look(seat.Point.position));
            Host.Use();
            Assert.Same(seat.Point, player.GetAttachPoint());
            Assert.True(Animating(player, native.m_attachAnimation));
            Assert.Equal(player.GetPlayerID(), Host.Data(ship).GetLong("ma_passenger_0"));
        }

        private static GameObject Spawn(string prefab)
        {
            // Every ship is spawned at the same spot, 32 units up, and given 50 frames before use.
            GameObject ship = Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), new Vector3(0f, 32f, 20f), Quaternion.identity);
            EngineHost.Frames(50);
            return ship;
        }

        /// <summary>
        /// Single throws unless exactly one seat has the index, so a duplicate or missing index
        /// fails the test.
        /// </summary>
        private static AirshipPassengerPoint Seat(GameObject ship, int index) =>
            ship.GetComponentsInChildren<AirshipPassengerPoint>().Single(point => point.Index == index);

        /// <summary>Turns the view to the point and returns the player's hover object a frame later.</summary>
        private static GameObject Look(Vector3 point)
        {
            // Aims and steps a frame twice, so the returned hover comes from at least one full
            // update with the view on the point.
            Host.Aim(point);
            EngineHost.Frame();
            Host.Aim(point);
            EngineHost.Frame();
            return GameAccess.Read<GameObject>(Player.m_localPlayer, "m_hovering");
        }

        /// <summary>Stands at the switch's own standing point and aims at it.</summary>
        private static void StandAtSwitch(AirshipLightSwitch lightSwitch)
        {
            Host.Stand(lightSwitch.transform.parent.TransformPoint(lightSwitch.Lighting.SwitchStandingInModel), lightSwitch.transform.position);
            Assert.Same(lightSwitch.gameObject, Look(lightSwitch.transform.position));
        }

        /// <summary>The attach animation as the player's peers see it, from its ZDO.</summary>
        private static bool Animating(Player player, string animation) =>
            Host.Data(player).GetBool(438569 + ZSyncAnimation.GetHash(animation));

        private static void AssertLastSent(string method, params object[] parameters)
        {
            // Only the most recent RPC is checked; earlier sends are ignored.
            var sent = GameHost.Sent[GameHost.Sent.Count - 1];
            // Every checked call must come from this peer and be addressed to OtherPeer.
            Assert.Equal((ZNet.GetUID(), OtherPeer, method), (sent.sender, sent.target, sent.method));
            // The parameters must match in order and number, so passing none means the call must
            // carry none.
            Assert.Equal(parameters, sent.parameters);
        }

        private static void AssertDark(AirshipLighting lighting)
        {
            Assert.False(lighting.IsOn);
            // Dark means each lamp is disabled and at zero intensity, not just one of the two.
            Assert.All(lighting.Lamps, lamp => Assert.True(!lamp.enabled && lamp.intensity == 0f));
            Assert.True(lighting.EmissionsMatch(false));
            // Besides the emission check, every controlled material must have its emission colour
            // set to black.
            Assert.All(lighting.ControlledMaterials, m => Assert.Equal(Color.black, m.GetColor("_EmissionColor")));
        }

        /// <summary>Every lantern material glows with the colour it had when the ship was built.</summary>
        private static void AssertGlowing(AirshipLighting lighting)
        {
            Assert.True(lighting.EmissionsMatch(true));
            // Every controlled material must have its emission property counted, so none is left
            // out.
            Assert.Equal(lighting.ControlledMaterials.Length, lighting.EmissionPropertyCount);
            // A colour component above 0.1 counts as glowing.
            Assert.All(lighting.ControlledMaterials, m => Assert.True(m.GetColor("_EmissionColor").maxColorComponent > 0.1f));
        }
    }
}
