/*
 * Exercises the Caravan's animal cages in a hosted world. Animals are spawned, tamed and loaded
 * with Shift+R at the helm (Alt picks the small cage) or with E on a cage control, and the checks
 * read the transport's occupants and busy flags, the animal's body state, the ship's payload and
 * the Message Center notices. The tests cover freezing and carrying an animal in flight, release
 * onto clear ground, which animals are taken, the conditions a cage waits for, survival through
 * reloads without growth or breeding, the request and acknowledgement exchange between peers, and
 * the mass each kind adds. Notices counts are cumulative within a test, so the assertions use
 * running totals.
 */
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using ValheimAirships;
using Xunit;

namespace Airships.Tests
{
    /// <summary>Tamed animals in the Caravan's cages (J19, J20, J24, J35): Shift+R at the helm (Alt: the small cage) or E on a cage control.</summary>
    public class AnimalTests
    {
        /// <summary>
        /// Notice texts are matched exactly by Notices. The 12 m and 8 m figures in them are the
        /// reach limits the scenarios stay inside or outside of.
        /// </summary>
        private const string Placed = "Животное размещено в клетке", Released = "Животное выпущено на землю",
            Closer = "Подведите приручённое животное ближе (до 12 м)", Land = "Для выпуска приземлитесь: нужна свободная земля рядом (до 8 м ниже палубы)";

        private static GameObject Caravan()
        {
            // The Caravan is spawned at ground height 32, and 50 frames let it settle before
            // animals are placed.
            GameObject ship = Object.Instantiate(ZNetScene.instance.GetPrefab("MA_Caravan"), new Vector3(0f, 32f, 20f), Quaternion.identity);
            EngineHost.Frames(50);
            return ship;
        }

        private static AirshipAnimalTransport Transport(GameObject ship) => ship.GetComponentInChildren<AirshipAnimalTransport>();
        /// <summary>Where a point just above the animal's feet is on the ship's model.</summary>
        private static Vector3 Local(GameObject ship, GameObject animal) => Transport(ship).Model.InverseTransformPoint(animal.transform.position + Vector3.up * 0.2f);

        /// <summary>A creature on the ground at the point, tamed the game's way.</summary>
        private static GameObject Animal(string prefab, float x, float z, bool tame = true)
        {
            GameObject animal = Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), new Vector3(x, 32f, z), Quaternion.identity);
            // Passing tame: false leaves a wild animal, which the selection test expects to be
            // refused.
            if (tame) animal.GetComponent<MonsterAI>().MakeTame();
            EngineHost.Frames(2);
            return animal;
        }

        /// <summary>Shift+R (with Alt: the small cage) and the answers.</summary>
        private static void TransportKey(bool small = false)
        {
            // Shift (and Alt, for the small cage) are held across the R tap and the 15 answering
            // frames. Alt is released either way, which is harmless when it was never pressed.
            EngineHost.Press(KeyCode.LeftShift);
            if (small) EngineHost.Press(KeyCode.LeftAlt);
            EngineHost.Tap(KeyCode.R);
            EngineHost.Frames(15);
            EngineHost.Release(KeyCode.LeftShift);
            EngineHost.Release(KeyCode.LeftAlt);
        }

        /// <summary>Stands by a cage's latch on the helm console (or, for the large cage, its handle) and presses E on it.</summary>
        private static void UseControl(GameObject ship, int slot, bool handle = false)
        {
            Transform model = Transport(ship).Model;
            Vector3 control = handle ? AirshipAnimalCageLayout.Handle(slot) : AirshipAnimalCageLayout.HelmConsole(slot);
            // For the large cage the player stands at a fixed offset from the handle in model
            // space; for a console latch, at the console's shared standing point. Either way the
            // player faces the control so that Use reaches it.
            Host.Stand(model.TransformPoint(handle ? control + new Vector3(1.1f, -1.05f, 0f) : AirshipAnimalCageLayout.HelmConsoleStanding), model.TransformPoint(control));
            Host.Use();
            EngineHost.Frames(12);
        }

        /// <summary>
        /// Regex.Escape makes the notice text literal, since texts such as Closer contain
        /// parentheses. The count includes every earlier match in the output.
        /// </summary>
        private static int Notices(string text) => Regex.Matches(Host.Output, Regex.Escape("[Message Center] " + text)).Count;

        private static bool Frozen(GameObject animal) =>
            animal.GetComponent<Rigidbody>().isKinematic && !animal.GetComponent<Rigidbody>().useGravity && !animal.GetComponent<MonsterAI>().enabled &&
            animal.GetComponentsInChildren<Collider>(true).All(collider => !collider.enabled);

        [Fact]
        public void ATamedBoarLoadedAtTheHelmRidesFrozenInTheOpenWellWeighedAndCarriedInFlight()
        {
            Host.Start();
            // Wind is turned off for this test.
            GameHost.StartWorld(windIntensity: 0f);
            GameHost.SpawnPlayer(new Vector3(0f, 32f, 0f));
            // The boar stands about 8.2 m from the ship's spawn point (0, 32, 20), inside the 12 m
            // reach.
            GameObject ship = Caravan(), boar = Animal("Boar", 8f, 18f);
            AirshipAnimalTransport transport = Transport(ship);
            Host.TakeHelm(ship);
            EngineHost.Frames(30);
            float payload = Host.Data(ship).GetFloat("ma_payload");

            TransportKey();
            Assert.Equal(1, Notices(Placed));
            // Shift+R without Alt fills slot 0, the large cage, with the boar's ZDO id.
            Assert.Equal(Host.Data(boar).m_uid, transport.Occupant(0));
            Assert.True(Frozen(boar));
            // Local gives the point just above the boar's feet in model space, and it must lie
            // inside cage 0's interior.
            Assert.True(AirshipAnimalCageLayout.Interior(0).Contains(Local(ship, boar)));
            AirshipAnimalCages cages = ship.GetComponentInChildren<AirshipAnimalCages>();
            // Only the occupied cage shows, since hiding empty cages is on by default (see the
            // release test), and the well opens for the load.
            Assert.Equal((true, false, true), (cages.IsVisible(0), cages.IsVisible(1), ship.GetComponentInChildren<AirshipAnimalWellGeometry>().Open));
            EngineHost.Frames(30);
            // Payload is read 30 frames after loading; the boar adds 100 to it.
            Assert.Equal(100f, Host.Data(ship).GetFloat("ma_payload") - payload, 2);

            // Climbing, the boar keeps its berth each frame, and its ZDO names the ship as where it stands.
            Vector3 berth = Host.Data(boar).GetVec3("ma_animal_local_position", Vector3.zero);
            Host.Data(ship).Set("ma_bunker_coal", 3);
            EngineHost.Tap(KeyCode.F8);
            EngineHost.Frames(10);
            EngineHost.Press(KeyCode.PageUp);
            for (int frame = 0; frame < 250; frame++)
            {
                EngineHost.Frame();
                // On every one of the 250 climbing frames the boar must stay within 1 mm of its
                // berth, so it never lags behind the ship.
                Assert.True(Vector3.Distance(ship.transform.TransformPoint(berth), boar.transform.position) < 0.001f);
            }
            EngineHost.Release(KeyCode.PageUp);
            // Above 41, which is more than 9 m over the start at 32.
            Assert.True(ship.transform.position.y > 41f, ship.transform.position.ToString());
            // The boar is attached through the game's own sync-transform link to the ship's ZDO,
            // with its relative position set to the berth.
            Assert.Equal((Host.Data(ship).m_uid, berth), (Host.Data(boar).GetConnectionZDOID(ZDOExtraData.ConnectionType.SyncTransform), Host.Data(boar).GetVec3(ZDOVars.s_relPosHash, Vector3.zero)));

            // Held in the air, the ship lets no animal out.
            EngineHost.Tap(KeyCode.Space);
            EngineHost.Frames(100);
            // After Space and 100 frames the ship is still in the air, so E on the latch gets the
            // landing notice and the boar stays frozen.
            UseControl(ship, 0);
            Assert.Equal(1, Notices(Land));
            Assert.True(Frozen(boar));
        }

        [Fact]
        public void ReleasedBesideTheHullOnClearGroundTheAnimalWalksAgainAndTheWellClosesBehindIt()
        {
            Host.Start();
            GameObject ship = Caravan(), boar = Animal("Boar", 8f, 24f);
            AirshipAnimalTransport transport = Transport(ship);
            AirshipAnimalCages cages = ship.GetComponentInChildren<AirshipAnimalCages>();
            // The pen's escape ladder is looked up by its in-game name; Single fails if there is
            // none or more than one.
            Ladder ladder = ship.GetComponentsInChildren<Ladder>(true).Single(native => native.m_name == "Лестница из загона");
            // The ladder stays inactive until the well opens.
            Assert.False(ladder.gameObject.activeInHierarchy);
            UseControl(ship, 0, handle: true);
            Assert.Equal(transport.Occupant(0), Host.Data(boar).m_uid);

            // E on the open well's escape ladder puts the player at its exit on the deck.
            Transform model = transport.Model;
            // The player stands inside the well at a model-space point and looks at the ladder
            // 0.61 above its base.
            Host.Stand(model.TransformPoint(new Vector3(-2f, -1.2f, 0.8f)), ladder.transform.position + Vector3.up * 0.61f);
            Host.Use();
            // Using the ladder places the player at its target within 0.2.
            Assert.True(Vector3.Distance(ladder.m_targetPos.position, Player.m_localPlayer.transform.position) < 0.2f);

            UseControl(ship, 0, handle: true);
            Assert.Equal((1, true), (Notices(Released), transport.Occupant(0).IsNone()));
            Vector3 local = Local(ship, boar);
            // A model-space |x| above 4.9 puts the boar beside the hull rather than back in the
            // well.
            Assert.True(Mathf.Abs(local.x) > 4.9f, local.ToString());
            // The boar lands at ground height 32 within a small tolerance.
            Assert.InRange(boar.transform.position.y, 31.95f, 32.1f);
            Rigidbody body = boar.GetComponent<Rigidbody>();
            Assert.Equal((false, true, true), (body.isKinematic, body.useGravity, boar.GetComponent<MonsterAI>().enabled));
            Assert.True(boar.GetComponentsInChildren<Collider>(true).All(collider => collider.enabled));
            // The link to the ship in the boar's ZDO is cleared on release.
            Assert.True(Host.Data(boar).GetZDOID("ma_animal_ship").IsNone());
            EngineHost.Frames(30);
            // Thirty frames after release the cages hide, the well closes and the ladder is
            // deactivated again.
            Assert.Equal((0, false, false), (cages.VisibleCount, ship.GetComponentInChildren<AirshipAnimalWellGeometry>().Open, ladder.gameObject.activeInHierarchy));

            // Empty cages show when the player's setting no longer hides them.
            try
            {
                // The finally block restores the default, so later tests still see empty cages
                // hidden.
                Plugin.HideEmptyCages.Value = false;
                EngineHost.Frame();
                // One frame after the setting changes, both empty cages show.
                Assert.Equal(2, cages.VisibleCount);
            }
            finally { Plugin.HideEmptyCages.Value = true; }
            EngineHost.Frame();
            Assert.Equal(0, cages.VisibleCount);
        }

        [Fact]
        public void OnlyALiveTamedUnriddenAnimalWithin12MThatFitsTheCageIsTaken()
        {
            Host.Start();
            // A wild boar at about 8.2 m from the ship, so only its wildness can cause the first
            // refusal.
            GameObject ship = Caravan(), boar = Animal("Boar", 8f, 18f, tame: false);
            AirshipAnimalTransport transport = Transport(ship);
            Host.TakeHelm(ship);
            // Wild, then tamed but too far, then near but dead.
            TransportKey();
            boar.GetComponent<MonsterAI>().MakeTame();
            // At (14, 32, 18) the boar is about 14.1 m from the ship, beyond the 12 m reach.
            boar.transform.position = new Vector3(14f, 32f, 18f);
            EngineHost.Frames(2);
            TransportKey();
            boar.transform.position = new Vector3(8f, 32f, 18f);
            boar.GetComponent<Character>().SetHealth(0f);
            EngineHost.Frames(2);
            TransportKey();
            // Wild, too far and dead all produce the same Closer notice, hence three.
            Assert.Equal(3, Notices(Closer));

            // A lox that another player rides; unridden, it is too large for the small cage and fits the large one.
            GameObject lox = Animal("Lox", -9f, 22f);
            const long rider = 7003;
            Player other = GameHost.SpawnPlayer(new Vector3(-9f, 32f, 26f), rider);
            Sadle saddle = lox.GetComponent<Tameable>().m_saddle;
            // Another peer's player mounts the saddle, and Shift+R then counts the lox as not
            // available.
            saddle.Interact(other, false, false);
            TransportKey();
            Assert.Equal(4, Notices(Closer));
            // Once dismounted, the lox is refused by the small cage for its size but taken by the
            // large one.
            saddle.OnUseStop(other);
            TransportKey(small: true);
            Assert.Equal(1, Notices("Животное не помещается в эту клетку"));
            TransportKey();
            Assert.Equal((Host.Data(lox).m_uid, 1), (transport.Occupant(0), Notices(Placed)));
            // Once caged, it is no longer one to take.
            TransportKey(small: true);
            Assert.Equal((5, true), (Notices(Closer), transport.Occupant(1).IsNone()));
        }

        [Fact]
        public void TheCageWaitsForAStoppedShipAnEmptyPenAndGroundToReleaseOn()
        {
            Host.Start();
            // Water is marked over the strip from x -7 to 7 along z 0..45, under the ship, so it
            // floats; the hen at x -9 stands outside it on land.
            GameHost.MarkWater(new Vector2(-7f, 0f), new Vector2(7f, 45f));
            GameObject ship = Caravan(), hen = Animal("Hen", -9f, 18f);
            // Two hundred fifty frames let the ship settle afloat.
            EngineHost.Frames(250);
            AirshipAnimalTransport transport = Transport(ship);
            const long crew = 7004;
            // A second player standing in cage 1's centre blocks the load until that player is
            // destroyed.
            Player other = GameHost.SpawnPlayer(transport.Model.TransformPoint(AirshipAnimalCageLayout.Centers[1]), crew);
            Host.TakeHelm(ship);
            TransportKey(small: true);
            Assert.Equal((1, true), (Notices("Освободите клетку перед посадкой животного"), transport.Occupant(1).IsNone()));
            ZNetScene.instance.Destroy(other.gameObject);
            EngineHost.Frame();
            TransportKey(small: true);
            Assert.Equal(Host.Data(hen).m_uid, transport.Occupant(1));

            // Afloat, there is no ground within reach of the hull to let it out on.
            TransportKey(small: true);
            Assert.Equal(1, Notices(Land));
            // Burner and PageUp set the ship climbing, and both cage keys are refused while it
            // moves.
            Host.Data(ship).Set("ma_bunker_coal", 3);
            EngineHost.Tap(KeyCode.F8);
            EngineHost.Frames(10);
            EngineHost.Press(KeyCode.PageUp);
            EngineHost.Frames(50);
            TransportKey();
            TransportKey(small: true);
            EngineHost.Release(KeyCode.PageUp);
            Assert.Equal(2, Notices("Для работы с клеткой остановите корабль"));
            // The refused requests changed nothing: the large cage is still empty and the hen is
            // still in the small one.
            Assert.True(transport.Occupant(0).IsNone());
            Assert.Equal(Host.Data(hen).m_uid, transport.Occupant(1));
        }

        [Fact]
        public void CagedAnimalsStayAboardThroughReloadsNeitherGrowNorBreedAndGoFreeWhenTheShipIsDestroyed()
        {
            Host.Start();
            GameObject ship = Caravan(), boar = Animal("Boar", 6f, 18f), piggy = Animal("Boar_piggy", -9f, 18f);
            // The breeding interval and growth time are shortened so that either would show within
            // the few seconds run below.
            boar.GetComponent<Procreation>().m_updateInterval = 0.5f;
            piggy.GetComponent<Growup>().m_growTime = 2f;
            Host.TakeHelm(ship);
            TransportKey();
            TransportKey(small: true);
            Assert.Equal(2, Notices(Placed));
            // Three seconds is longer than the piggy's 2 s growth time, so a frozen piggy that
            // still exists has not grown.
            EngineHost.Run(3f);
            float payload = Host.Data(ship).GetFloat("ma_payload");

            // Unloaded and loaded again, ship first, then the boar: each is back at its berth, frozen and weighed.
            ship = GameHost.Reload(ship);
            EngineHost.Frames(30);
            // The ship is reloaded first, then the boar; the shortened interval is set again on
            // the new boar instance.
            boar = GameHost.Reload(boar);
            boar.GetComponent<Procreation>().m_updateInterval = 0.5f;
            EngineHost.Frames(30);
            Assert.Equal((Host.Data(boar).m_uid, Host.Data(piggy).m_uid), (Transport(ship).Occupant(0), Transport(ship).Occupant(1)));
            foreach (GameObject animal in new[] { boar, piggy })
            {
                Assert.True(Frozen(animal));
                Assert.True(Vector3.Distance(ship.transform.TransformPoint(Host.Data(animal).GetVec3("ma_animal_local_position", Vector3.zero)), animal.transform.position) < 0.001f);
            }
            Assert.True(AirshipAnimalCageLayout.Interior(1).Contains(Local(ship, piggy)));
            // Reloading neither drops nor doubles the cages' weight.
            Assert.Equal(payload, Host.Data(ship).GetFloat("ma_payload"));
            EngineHost.Run(2f);
            // Unity's bool conversion: the piggy object still exists, so it has not grown into
            // another object.
            Assert.True(piggy);
            // No love points and no pregnancy timestamp while caged.
            Assert.Equal((0, 0L), (boar.GetComponent<Procreation>().GetLovePoints(), Host.Data(boar).GetLong(ZDOVars.s_pregnant, 0L)));

            // The ship is gone: both drop free, move again, and go on growing and breeding.
            ship.GetComponent<ZNetView>().Destroy();
            // Three seconds after the ship is destroyed the piggy has grown (its object is gone),
            // and the boar is unfrozen on the ground at about 32 and breeding again.
            EngineHost.Run(3f);
            Assert.False(piggy);
            Assert.True(Host.Data(boar).GetZDOID("ma_animal_ship").IsNone());
            Assert.Equal((false, true, 32), (boar.GetComponent<Rigidbody>().isKinematic, boar.GetComponent<MonsterAI>().enabled, (int)System.Math.Round(boar.transform.position.y)));
            Assert.True(boar.GetComponent<Procreation>().GetLovePoints() > 0 || Host.Data(boar).GetLong(ZDOVars.s_pregnant, 0L) != 0L);
        }

        [Fact]
        public void TheShipsOwnerReservesTheCageAndTheAnimalsOwnerMovesItAnsweringOnlyForTheLatestRequest()
        {
            Host.Start();
            const long keeper = 7005, crew = 7006;
            GameObject ship = Caravan(), boar = Animal("Boar", 8f, 18f);
            ZNetView view = ship.GetComponent<ZNetView>();
            AirshipAnimalTransport transport = Transport(ship);
            // The boar is owned by another peer, so loading has to ask that peer.
            Host.Data(boar).SetOwner(keeper);
            Host.TakeHelm(ship);
            TransportKey();
            var asked = GameHost.Sent.Last();
            // The request goes to the animal's owner and carries the ship's ZDO id and slot 0; its
            // third parameter is the request's nonce.
            Assert.Equal((keeper, "MA_AnimalCagePassenger", view.GetZDO().m_uid, 0), (asked.target, asked.method, (ZDOID)asked.parameters[0], (int)asked.parameters[1]));
            // The cage is reserved for the boar and marked busy until the answer comes.
            Assert.Equal((Host.Data(boar).m_uid, true), (transport.Occupant(0), transport.Busy(0)));
            TransportKey();
            // A second request for a busy cage gets the wait notice.
            Assert.Equal(1, Notices("Дождитесь завершения работы клетки"));

            // Only the animal's owner answers, and only for the latest request; a refusal frees the cage.
            int nonce = (int)asked.parameters[2];
            // Acknowledges as the given peer with the given nonce, as a refusal (false) with a
            // reason text.
            void Answer(long peer, int answered) =>
                GameHost.ActAs(peer, () => view.InvokeRPC("MA_AnimalCageAck", 0, answered, Host.Data(boar).m_uid, false, "Животное слишком далеко"));
            // A stale nonce from the owner and the right nonce from a non-owner are both ignored,
            // so the cage stays busy.
            Answer(keeper, nonce - 1);
            Answer(crew, nonce);
            Assert.True(transport.Busy(0));
            Answer(keeper, nonce);
            // The owner's matching refusal frees the cage and shows its reason.
            Assert.Equal((false, true, 1), (transport.Busy(0), transport.Occupant(0).IsNone(), Notices("Животное слишком далеко")));

            // Asked for both cages before it answers, the boar, once its owner is this peer, goes into the first; the second is refused.
            TransportKey();
            TransportKey(small: true);
            // Both cages are reserved for the same boar before any answer arrives.
            Assert.Equal(transport.Occupant(0), transport.Occupant(1));
            Host.Data(boar).SetOwner(ZNet.GetUID());
            EngineHost.Run(2.5f);
            // Once this peer owns the boar, the first cage takes it and the second is refused
            // because the boar is already caged.
            Assert.Equal((1, 1), (Notices(Placed), Notices("Это животное уже находится в клетке")));
            Assert.Equal((Host.Data(boar).m_uid, true), (transport.Occupant(0), transport.Occupant(1).IsNone()));

            // Another peer's player at the console asks for the small cage; the answer goes back to that peer.
            GameObject hen = Animal("Hen", -9f, 18f);
            Player other = GameHost.SpawnPlayer(transport.Model.TransformPoint(AirshipAnimalCageLayout.HelmConsoleStanding), crew);
            EngineHost.Frames(10);
            // A request arriving from another peer carries that peer's player id.
            GameHost.ActAs(crew, () => view.InvokeRPC("MA_AnimalCageRequest", 1, other.GetPlayerID()));
            EngineHost.Frames(15);
            Assert.Equal(Host.Data(hen).m_uid, transport.Occupant(1));
            // The placement notice is sent back to the requesting peer rather than shown locally.
            Assert.Contains(GameHost.Sent, rpc => rpc.method == "MA_AnimalCageNotice" && rpc.target == crew && (string)rpc.parameters[0] == Placed);
        }

        [Fact]
        public void EachKindWeighsItsOwnAndAnUnknownKindWhatTheHostSets()
        {
            Host.Start();
            // The host setting is saved and restored in finally so later tests keep its previous
            // value.
            double before = Plugin.UnknownAnimalMass.Value;
            try
            {
                Plugin.UnknownAnimalMass.Value = 222.5;
                EngineHost.Frame();
                string[] kinds = { "Hen", "Chicken", "Boar_piggy", "Wolf", "Lox", "Asksvin" };
                // Known kinds weigh their own mass, from Hen at 10 to Lox at 1000, while Asksvin
                // takes the unknown-kind setting of 222.5. The animals are spawned 10 m apart so
                // they do not overlap.
                Assert.Equal(new[] { 10, 10, 100, 150, 1000, 222.5 },
                    kinds.Select((kind, i) => AirshipAnimalTransport.MassOf(Animal(kind, 10f * i, 0f).GetComponent<Character>())));
            }
            finally { Plugin.UnknownAnimalMass.Value = before; EngineHost.Frame(); }
        }
    }
}
