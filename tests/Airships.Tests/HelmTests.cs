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
            GameObject ship = Object.Instantiate(ZNetScene.instance.GetPrefab("MA_Skitalets"), new Vector3(0f, 32f, 20f), Quaternion.identity);
            EngineHost.Frames(50);
            ShipControlls helm = ship.GetComponentInChildren<ShipControlls>();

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
    }
}
