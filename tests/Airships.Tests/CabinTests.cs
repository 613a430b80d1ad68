using System.Linq;
using UnityEngine;
using ValheimAirships;
using Xunit;

namespace Airships.Tests
{
    /// <summary>The Caravan's cabin (comfort, shelter, warmth, armchair) and its moving parts (boarding ladder, cabin doors).</summary>
    public class CabinTests
    {
        // Points in the ship's own frame: inside the cabin by its bow door, on the deck beside the
        // ladder's fold handle, and on the ladder's head.
        private static readonly Vector3 ByBowDoor = new Vector3(0.3f, 0.42f, -6.05f), ByHandle = new Vector3(-3.6f, 0.02f, 1.15f), LadderHead = new Vector3(-4.6f, 0.33f, 0.25f);

        /// <summary>A calm day (so a landed ship stays put), and a Caravan in it.</summary>
        private static GameObject Caravan(Vector3 at)
        {
            EnvMan.instance.m_windIntensity = 0f;
            GameObject ship = Object.Instantiate(ZNetScene.instance.GetPrefab("MA_Caravan"), at, Quaternion.identity);
            EngineHost.Frames(10);
            return ship;
        }
        private static CaravanMovingParts Moving(GameObject ship) => ship.GetComponentInChildren<CaravanMovingParts>();
        private static Transform Handle(GameObject ship, int action) => ship.GetComponentsInChildren<CaravanMovingHandle>().Single(h => h.Action == action).transform;
        private static Vector3 Center(Component part) => part.GetComponent<Collider>().bounds.center;
        private static bool BoardingOut(GameObject ship) => ship.transform.Find("MA_BoardingLadder").gameObject.activeSelf;

        /// <summary>Stands at a point of the ship, aims at the part (again after landing, as the ship may move) and presses E; returns what was printed meanwhile.</summary>
        private static string UseFrom(GameObject ship, Vector3 local, Transform part)
        {
            Host.Stand(ship.transform.TransformPoint(local), Center(part));
            Host.Aim(Center(part));
            EngineHost.Frame();
            Assert.Same(part.gameObject, GameAccess.Read<GameObject>(Player.m_localPlayer, "m_hovering"));
            Host.Aim(Center(part));
            int mark = Host.Output.Length;
            Host.Use();
            return Host.Output.Substring(mark);
        }

        private static string HoverText(Transform part) => part.GetComponent<CaravanMovingHandle>().GetHoverText();

        [Fact]
        public void SeatedInTheCabinThePlayerIsShelteredWarmAndRestsByItsFurniture()
        {
            Player player = Host.Start();
            GameObject ship = Caravan(new Vector3(0f, 32f, 20f));
            AirshipCabinComfort cabin = ship.GetComponentInChildren<AirshipCabinComfort>();
            Host.Stand(ship.transform.TransformPoint(cabin.TestPosition), cabin.SeatUseTransforms[1].position);
            Host.Use();

            // The second armchair is a chair of the game's own: it seats the player, on the ship.
            Assert.True(player.IsAttachedToShip());
            Assert.Same(cabin.SeatsTransform[1], player.GetAttachPoint());
            Assert.True(player.InShelter());
            Assert.True(player.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectCampFire));
            // Sheltered 2, plus the best of each kind: an armchair 3, the rug, banner, table and lit brazier 1 each.
            Assert.Equal(9, player.GetComfortLevel());
            Assert.Equal(5, cabin.Pieces.Select(p => p.m_comfortGroup).Distinct().Count());

            EngineHost.Frames(510);
            SE_Rested rested = (SE_Rested)player.GetSEMan().GetStatusEffect(SEMan.s_statusEffectRested);
            Assert.Equal(rested.m_baseTTL + 8 * rested.m_TTLPerComfortLevel, rested.m_ttl);
        }

        [Fact]
        public void CabinComfortCountsOnlyOnALiveShipAndItsBrazierOnlyWhileLit()
        {
            Player player = Host.Start();
            GameObject ship = Caravan(new Vector3(0f, 32f, 20f));
            AirshipCabinComfort cabin = ship.GetComponentInChildren<AirshipCabinComfort>();
            Host.Stand(ship.transform.TransformPoint(ByBowDoor), ship.transform.position);
            Assert.Equal(9, player.GetComfortLevel());
            Assert.True(player.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectCampFire));

            // Out on the deck, at the helm, the cabin's brazier warms nobody.
            Host.Stand(ship.GetComponentInChildren<ShipControlls>().m_attachPoint.position, ship.transform.position);
            EngineHost.Frames(50);
            Assert.False(player.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectCampFire));

            // The light switch, on the cabin's front outside, puts out the brazier: its comfort and its warmth go, the rest stays.
            AirshipLighting lighting = ship.GetComponentInChildren<AirshipLighting>();
            Host.Stand(lighting.transform.TransformPoint(lighting.SwitchStandingInModel), Center(ship.GetComponentInChildren<AirshipLightSwitch>()));
            Host.Use();
            Assert.False(Host.Data(ship).GetBool(AirshipLighting.StateKey, true));
            Host.Stand(ship.transform.TransformPoint(ByBowDoor), ship.transform.position);
            EngineHost.Frames(50);
            Assert.Equal(8, player.GetComfortLevel());
            Assert.Equal(0, cabin.Pieces.Single(p => p.m_comfortGroup == Piece.ComfortGroup.Fire).GetComfort());
            Assert.False(player.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectCampFire));

            // The hammer's ghost of a Caravan carries the same furniture, but no live ship: no comfort.
            Object.Destroy(ship);
            Host.Stand(new Vector3(0f, 32f, 0f), new Vector3(0f, 32f, 6f));
            Host.Hammer("MA_Caravan");
            AirshipCabinComfort ghost = GameAccess.Read<GameObject>(player, "m_placementGhost").GetComponentInChildren<AirshipCabinComfort>();
            Assert.All(ghost.Pieces, piece => Assert.True(Vector3.Distance(piece.transform.position, player.transform.position) < 10f));
            Assert.Equal(1, player.GetComfortLevel());
        }

        [Fact]
        public void PlacedCaravanUnfoldsItsLadderAndTheHandleFoldsItForGood()
        {
            Player player = Host.Start();
            EnvMan.instance.m_windIntensity = 0f;
            Object.Instantiate(ZNetScene.instance.GetPrefab("forge"), new Vector3(-12f, 32f, -2f), Quaternion.identity).GetComponent<CraftingStation>().m_level = 3;
            Host.Hammer("MA_Caravan");
            foreach ((string item, int amount) in new[] { ("FineWood", 80), ("ElderBark", 60), ("Iron", 30), ("BlackMetal", 40), ("LinenThread", 40), ("LoxPelt", 12), ("SurtlingCore", 10) })
                Host.Give(item, amount);
            Host.Click(player.transform.position + new Vector3(0f, 0f, 12f));
            GameObject ship = Object.FindObjectsOfType<CaravanMovingParts>().Select(p => p.GetComponentInParent<ZNetView>()).Single(v => v.IsValid()).gameObject;

            // A new Caravan shows its ladder folded, then lets it down, and only then is it climbable.
            Assert.True(Moving(ship).Phase > 0.9f);
            Assert.False(BoardingOut(ship));
            EngineHost.Frames(170);
            Assert.True(Moving(ship).Deployed);
            Assert.True(BoardingOut(ship));

            Transform handle = Handle(ship, 0);
            Assert.Contains("] Сложить посадочную лестницу", HoverText(handle));
            UseFrom(ship, ByHandle, handle);
            Assert.True(Host.Data(ship).GetBool("ma_v4_ladder_folded"));
            Assert.Contains("] Разложить посадочную лестницу", HoverText(handle));
            Assert.Contains("Дождитесь остановки лестницы", UseFrom(ship, ByHandle, handle));
            Assert.True(Host.Data(ship).GetBool("ma_v4_ladder_folded"));
            EngineHost.Frames(170);
            Assert.Equal(1f, Moving(ship).Phase);
            Assert.False(BoardingOut(ship));

            // Folded it stays when the ship is loaded again; the handle lets it down again.
            ship = GameHost.Reload(ship);
            EngineHost.Frames(2);
            Assert.Equal(1f, Moving(ship).Phase);
            Assert.False(BoardingOut(ship));
            UseFrom(ship, ByHandle, Handle(ship, 0));
            Assert.False(Host.Data(ship).GetBool("ma_v4_ladder_folded"));
            EngineHost.Frames(170);
            Assert.True(Moving(ship).Deployed && BoardingOut(ship));
        }

        [Fact]
        public void LadderFoldsInTheAirButNotUnderWayNorWithSomeoneAtItsHead()
        {
            Host.Start();
            GameObject ship = Caravan(new Vector3(0f, 32f, 20f));
            Assert.True(Moving(ship).Deployed);
            Assert.Contains("Освободите пространство у лестницы или двери", UseFrom(ship, LadderHead, Handle(ship, 0)));
            Assert.False(Host.Data(ship).GetBool("ma_v4_ladder_folded"));

            // A ship saved with wood in its bunker takes off and flies ahead; its pilot leaves the helm.
            Host.Data(ship).Set("ma_bunker_wood", 50);
            ship = GameHost.Reload(ship);
            EngineHost.Frames(10);
            Host.TakeHelm(ship);
            EngineHost.Tap(KeyCode.F8);
            EngineHost.Press(KeyCode.PageUp);
            for (int step = 0; step < 4; step++)
            {
                EngineHost.Tap(KeyCode.W);
                EngineHost.Frames(3);
            }
            EngineHost.Frames(100);
            EngineHost.Release(KeyCode.PageUp);
            EngineHost.Frames(50);
            EngineHost.Tap(KeyCode.Space);
            EngineHost.Frames(2);
            Rigidbody body = ship.GetComponent<Rigidbody>();
            Assert.Contains("Для складывания лестницы остановите корабль", UseFrom(ship, ByHandle, Handle(ship, 0)));
            Assert.True(body.linearVelocity.magnitude > 0.5f);
            Assert.False(Host.Data(ship).GetBool("ma_v4_ladder_folded"));

            // Once it has come to a halt in the air, the ladder folds.
            for (int wait = 0; wait < 10 && body.linearVelocity.magnitude > 0.5f; wait++) EngineHost.Frames(25);
            Assert.True(ship.transform.position.y > 38.5f);
            UseFrom(ship, ByHandle, Handle(ship, 0));
            Assert.True(Host.Data(ship).GetBool("ma_v4_ladder_folded"));
        }

        [Fact]
        public void CabinDoorShutsAndOpensOnlyWithItsWayClearAndStaysShutAcrossAReload()
        {
            Host.Start();
            GameObject ship = Caravan(new Vector3(0f, 32f, 20f));
            Transform door = Handle(ship, 1);
            Assert.Contains("] Закрыть дверь рубки", HoverText(door));
            Vector3 swingEnd = ship.transform.InverseTransformPoint(Center(door));
            swingEnd.y = ByHandle.y;

            // Beside the open leaf a player keeps it from shutting.
            Assert.Contains("Освободите пространство у лестницы или двери", UseFrom(ship, new Vector3(0.5f, 0.42f, -4.9f), door));
            Assert.True(Host.Data(ship).GetBool("ma_v4_door_open0", true));

            // From the doorway it is shut, but halts short of the player there; a door under way is no handle.
            UseFrom(ship, new Vector3(-0.3f, 0.42f, -4.86f), door);
            Assert.False(Host.Data(ship).GetBool("ma_v4_door_open0", true));
            EngineHost.Frames(40);
            Assert.Equal(0.01f, Host.Data(ship).GetFloat("ma_v4_door_phase0"), 3);
            Assert.False(door.GetComponent<Collider>().enabled);
            Assert.NotSame(door.gameObject, GameAccess.Read<GameObject>(Player.m_localPlayer, "m_hovering"));
            Host.Stand(ship.transform.TransformPoint(ByBowDoor), Center(door));
            EngineHost.Frames(5);
            Assert.Equal(0f, Host.Data(ship).GetFloat("ma_v4_door_phase0"));
            Assert.True(door.GetComponent<Collider>().enabled);
            Assert.Contains("] Открыть дверь рубки", HoverText(door));

            ship = GameHost.Reload(ship);
            EngineHost.Frames(2);
            door = Handle(ship, 1);
            Assert.Equal(Quaternion.identity, door.parent.localRotation);
            Assert.True(door.GetComponent<Collider>().enabled);
            Assert.True(Host.Data(ship).GetBool("ma_v4_door_open1", true));

            // Opened by a player standing where it swings to, it halts short until the way is clear.
            UseFrom(ship, swingEnd, door);
            Assert.True(Host.Data(ship).GetBool("ma_v4_door_open0", true));
            EngineHost.Frames(40);
            Assert.Equal(0.99f, Host.Data(ship).GetFloat("ma_v4_door_phase0"), 3);
            Host.Stand(ship.transform.TransformPoint(ByBowDoor), Center(door));
            EngineHost.Frames(5);
            Assert.Equal(1f, Host.Data(ship).GetFloat("ma_v4_door_phase0"));
        }
    }
}
