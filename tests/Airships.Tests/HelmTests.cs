/*
 * Play-mode tests of the airship helm in a hosted game. A spawned ship gets 50 frames to settle,
 * then the local player takes the helm with the use key through the hatch object on the helm and
 * stands up with Space. An overloaded player is refused the helm. While the player steers the
 * airship, the game's own ship HUD stays hidden and its sailing steer stays at zero.
 */
using UnityEngine;
using ValheimAirships;
using Xunit;

namespace Airships.Tests
{
    public class HelmTests
    {
        [Fact]
        public void PlayerAtTheHelmTakesItWithEAndStandsUpWithSpace()
        {
            Player player = Host.Start();
            // The ship is spawned 32 units up and given 50 frames, so it and its parts are set up
            // before the helm is looked up.
            GameObject ship = Object.Instantiate(ZNetScene.instance.GetPrefab("MA_Skitalets"), new Vector3(0f, 32f, 20f), Quaternion.identity);
            EngineHost.Frames(50);
            ShipControlls helm = ship.GetComponentInChildren<ShipControlls>();

            // The view is raised and aimed ten metres ahead along the ship's forward, so no
            // collider lies under the aim.
            Host.Stand(helm.m_attachPoint.position, helm.m_attachPoint.position + Vector3.up * 1.6f + ship.transform.forward * 10f);
            EngineHost.Frame();

            // Nothing is under the view, so the hover is the helm's hatch that the mod put there.
            Assert.Equal(ship.GetComponentInChildren<AirshipHelmHatch>().gameObject, GameAccess.Read<GameObject>(player, "m_hovering"));
            Host.Use();
            Assert.Equal(player.GetPlayerID(), helm.GetUser());
            Assert.True(player.IsAttachedToShip());
            Assert.Same(helm.m_attachPoint, player.GetAttachPoint());
            Assert.True(GameAccess.LocalPiloting(ship.GetComponent<SkitaletsController>()));

            EngineHost.Tap(KeyCode.Space);
            EngineHost.Frames(2);
            Assert.False(player.IsAttached());
            Assert.Null(player.GetDoodadController());
            Assert.Equal(0L, helm.GetUser());
        }

        [Fact]
        public void EncumberedPlayerIsRefusedTheHelm()
        {
            Player player = Host.Start();
            GameObject ship = Object.Instantiate(ZNetScene.instance.GetPrefab("MA_Skitalets"), new Vector3(0f, 32f, 20f), Quaternion.identity);
            EngineHost.Frames(50);
            // Thirty iron leaves the player encumbered before the attempt on the helm.
            Host.Give("Iron", 30);
            Host.TakeHelm(ship);
            Assert.Contains("[Message Center] С перегрузом нельзя занять штурвал", Host.Output);
            Assert.Equal(0L, ship.GetComponentInChildren<ShipControlls>().GetUser());
            Assert.False(player.IsAttached());
        }

        [Fact]
        public void AtTheAirshipHelmTheGamesShipHudAndSailingStandAside()
        {
            Host.Start();
            GameObject ship = Object.Instantiate(ZNetScene.instance.GetPrefab("MA_Skitalets"), new Vector3(0f, 32f, 20f), Quaternion.identity);
            EngineHost.Frames(50);
            Host.TakeHelm(ship);
            // W and D are held for three frames, so the game's sailing code receives forward and
            // turn input it could store.
            EngineHost.Press(KeyCode.W);
            EngineHost.Press(KeyCode.D);
            EngineHost.Frames(3);
            EngineHost.Release(KeyCode.W);
            EngineHost.Release(KeyCode.D);
            // The game still counts this ship as the one being controlled, yet its HUD is hidden.
            Assert.Same(ship.GetComponent<Ship>(), Player.m_localPlayer.GetControlledShip());
            Assert.False(Hud.instance.m_shipHudRoot.activeSelf);
            // The game's sailing keeps the moves it is given in its steering.
            Assert.Equal(Vector3.zero, GameAccess.Read<Vector3>(ship.GetComponent<Ship>(), "m_steer"));
        }
    }
}
