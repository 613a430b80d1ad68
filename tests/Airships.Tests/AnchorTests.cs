/*
 * Drives a hosted game world through the anchor's whole cycle on the Skitalets and the Caravan.
 * Ships are spawned and hovered with key taps at the helm, H drops or raises the anchor, and the
 * checks read the ship's ZDO keys (anchor flags, point, cable length, payout, notice), the HUD's
 * anchor line and the logged output. The scenarios cover seating on ground below, a 2 m/s winch, a
 * cable that holds a climbing ship, refusal while moving, hanging where no ground is in reach,
 * passing over creatures, items and steep surfaces, and resuming after a reload. Each test calls
 * Host.Start first.
 */
using System.Linq;
using UnityEngine;
using ValheimAirships;
using Xunit;

namespace Airships.Tests
{
    public class AnchorTests
    {
        // The world's ground top (GameHost.StartWorld's default); a seated anchor's point lies 0.88 m above what it rests on.
        private const float Ground = 32f, Rest = 0.88f;

        /// <summary>
        /// Spawns the ship with coal in its bunker, takes its helm, lights the burner (F8) and holds
        /// the position (F7) against the wind, so that it hovers still.
        /// </summary>
        private static GameObject Hover(string prefab, Vector3 at)
        {
            GameObject ship = Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity);
            Host.Data(ship).Set("ma_bunker_coal", 20);
            // Twenty frames pass between spawning and taking the helm. The coal set just before
            // gives the burner fuel once F8 lights it.
            EngineHost.Frames(20);
            Host.TakeHelm(ship);
            EngineHost.Tap(KeyCode.F8);
            EngineHost.Frames(3);
            EngineHost.Tap(KeyCode.F7);
            EngineHost.Frames(60);
            return ship;
        }

        /// <summary>
        /// Read from the controller by member name, so it reflects where the cable leaves the ship
        /// at the moment of the call.
        /// </summary>
        private static Vector3 Socket(GameObject ship) => GameAccess.Read<Vector3>(ship.GetComponent<SkitaletsController>(), "AnchorSocket");

        /// <summary>
        /// A straight-line distance. If no point is stored, the zero default measures to the world
        /// origin instead.
        /// </summary>
        private static float Cable(GameObject ship) => Vector3.Distance(Socket(ship), Host.Data(ship).GetVec3("ma_anchor_point", Vector3.zero));

        /// <summary>
        /// An empty string means no anchor notice has been written yet.
        /// </summary>
        private static string Notice(GameObject ship) => Host.Data(ship).GetString("ma_anchor_notice", "");

        private static void Anchor()
        {
            // Two frames after H let the answer reach the ZDO before the caller asserts.
            EngineHost.Tap(KeyCode.H);
            EngineHost.Frames(2);
        }

        /// <summary>
        /// The true argument includes inactive texts. Single throws if no line or more than one
        /// line starts with the prefix, so each call also checks that there is exactly one anchor
        /// line.
        /// </summary>
        private static string HudAnchorLine() =>
            Hud.instance.m_rootObject.GetComponentsInChildren<TMPro.TMP_Text>(true).Select(text => text.text).Single(text => text.StartsWith("ЯКОРЬ"));

        [Fact]
        public void PilotDropsTheAnchorOntoTheGroundBelowAndRaisesItAgain()
        {
            Host.Start();
            // The ship hovers 6 m above the ground, well within either ship's cable.
            GameObject ship = Hover("MA_Skitalets", new Vector3(0f, Ground + 6f, 20f));
            // Course hold (F6) with a quarter throttle (W), dropped before the ship gathers speed.
            EngineHost.Tap(KeyCode.F6);
            EngineHost.Frames(2);
            EngineHost.Tap(KeyCode.W);
            EngineHost.Frames(10);
            ZDO data = Host.Data(ship);
            // Hold mode 1 and a 0.25 throttle confirm that course hold is engaged before the drop,
            // so the later zeroes show that seating cancelled it.
            Assert.Equal(1, data.GetInt("ma_hold_mode", 0));
            Assert.Equal(0.25f, data.GetFloat("ma_throttle", 0f));
            // The socket is captured before the drop. The seat's x and z are then checked against
            // it to within 0.05, so the anchor falls straight down.
            Vector3 socket = Socket(ship);

            Anchor();
            Assert.Equal("Якорь опускается", Notice(ship));
            // Both flags are set when ground lies within the cable. The hanging case below sets
            // only ma_anchor_deployed.
            Assert.True(data.GetBool("ma_anchor", false));
            Assert.True(data.GetBool("ma_anchor_deployed", false));
            // Seating cancels the hold and zeroes the throttle, for good.
            EngineHost.Frames(25);
            // The defaults of -1 make a missing key fail rather than read as 0.
            Assert.Equal(0, data.GetInt("ma_hold_mode", -1));
            Assert.Equal(0f, data.GetFloat("ma_throttle", -1f));
            Vector3 point = data.GetVec3("ma_anchor_point", Vector3.zero);
            // 32 + 0.88 = 32.88, matched to two decimal places.
            Assert.Equal(Ground + Rest, point.y, 2);
            Assert.Equal(socket.x, point.x, 0.05f);
            Assert.Equal(socket.z, point.z, 0.05f);
            float length = data.GetFloat("ma_cable_length", 0f);
            // Since the seat lies directly below the socket, the cable length is just their height
            // difference.
            Assert.Equal(socket.y - point.y, length, 0.05f);

            // The winch pays out at 2 m/s; the HUD's anchor line follows it.
            EngineHost.Frames(25);
            // Fifty frames have passed since the drop. At 0.02 s a frame (see the reload test)
            // that is 1 s, so about 2 m is out.
            Assert.Equal(2f, data.GetFloat("ma_anchor_payout", 0f), 1);
            Assert.StartsWith("ЯКОРЬ · ОПУСКАЕТСЯ · 2", HudAnchorLine());
            // At 2 m/s, length / 2 seconds pays the cable out fully, and the payout stops at
            // exactly the length rather than overshooting it.
            EngineHost.Run(length / 2f);
            Assert.Equal(length, data.GetFloat("ma_anchor_payout", 0f));
            Assert.Equal("Якорь на опоре", Notice(ship));
            // The HUD prints the length with one decimal and a metre suffix, matching
            // length.ToString("0.0").
            Assert.Equal("ЯКОРЬ · НА ОПОРЕ · " + length.ToString("0.0") + " м", HudAnchorLine());

            // Seated, the cable holds the climbing ship to its length.
            EngineHost.Press(KeyCode.PageUp);
            // Holding PageUp for 2.5 s tries to climb. The cable must keep the socket within 0.05
            // m of its length, and the vertical speed must stay below 0.1.
            EngineHost.Run(2.5f);
            EngineHost.Release(KeyCode.PageUp);
            Assert.InRange(Cable(ship), length - 0.05f, length + 0.05f);
            Assert.True(ship.GetComponent<Rigidbody>().velocity.y < 0.1f, "held at the cable's end, not climbing");

            Anchor();
            Assert.Equal("Якорь поднимается", Notice(ship));
            // Raising clears both flags at once, before the winch has hauled anything in.
            Assert.False(data.GetBool("ma_anchor", true));
            Assert.False(data.GetBool("ma_anchor_deployed", true));
            Assert.StartsWith("ЯКОРЬ · ПОДНИМАЕТСЯ", HudAnchorLine());
            // The extra 0.1 s is a margin beyond length / 2 at 2 m/s. The payout then reads
            // exactly 0.
            EngineHost.Run(length / 2f + 0.1f);
            Assert.Equal(0f, data.GetFloat("ma_anchor_payout", -1f));
            Assert.Equal("Якорь поднят", Notice(ship));
            Assert.Equal("ЯКОРЬ · ПОДНЯТ · 0.0 м", HudAnchorLine());
            // Every notice is also logged with the ship's name as a prefix.
            foreach (string notice in new[] { "Якорь опускается", "Якорь на опоре", "Якорь поднимается", "Якорь поднят" })
                Assert.Contains("Скиталец: " + notice, Host.Output);
        }

        [Fact]
        public void AnchorIsRefusedWhileMovingAndHangsWhereNoGroundIsInItsCable()
        {
            Host.Start();
            // Without the burner the ship sinks (and drifts with the wind): too fast to anchor.
            GameObject ship = Object.Instantiate(ZNetScene.instance.GetPrefab("MA_Skitalets"), new Vector3(0f, Ground + 30f, 20f), Quaternion.identity);
            EngineHost.Frames(60);
            Host.TakeHelm(ship);
            Assert.True(ship.GetComponent<Rigidbody>().velocity.magnitude >= 0.5f);
            Anchor();
            // The refusal names the same 0.5 m/s limit that the velocity assertion above checks
            // against.
            Assert.Equal("Для якоря остановитесь: скорость должна быть ниже 0,5 м/с", Notice(ship));
            Assert.Contains("Скиталец: Для якоря остановитесь", Host.Output);
            Assert.False(Host.Data(ship).GetBool("ma_anchor_deployed", false));
            EngineHost.Frames(25);
            // After the refusal nothing deploys, and the winch stays at 0 payout for 25 frames.
            Assert.Equal(0f, Host.Data(ship).GetFloat("ma_anchor_payout", -1f));

            // Hovering still 30 m up, the Skitalets' 20 m cable reaches no ground: it pays out in full and hangs.
            Host.Data(ship).Set("ma_bunker_coal", 20);
            EngineHost.Tap(KeyCode.F8);
            EngineHost.Frames(3);
            EngineHost.Tap(KeyCode.F7);
            EngineHost.Frames(60);
            Vector3 socket = Socket(ship);
            Anchor();
            ZDO data = Host.Data(ship);
            Assert.Equal("Якорь опускается на 20 м; без твёрдой опоры корабль не закреплён", Notice(ship));
            Assert.True(data.GetBool("ma_anchor_deployed", false));
            Assert.False(data.GetBool("ma_anchor", true));
            // With no ground within reach, the full 20 m becomes the cable length, the point is
            // set 20 m below the socket, and ma_anchor stays false.
            Assert.Equal(20f, data.GetFloat("ma_cable_length", 0f));
            Assert.Equal(socket.y - 20f, data.GetVec3("ma_anchor_point", Vector3.zero).y, 0.05f);
            // Ten seconds is enough for 20 m at 2 m/s, after which the notice changes to the
            // hanging one.
            EngineHost.Run(10f);
            Assert.Equal("Якорь висит на 20 м; корабль не закреплён", Notice(ship));
            Assert.Equal("ЯКОРЬ · БЕЗ ОПОРЫ · 20.0 м", HudAnchorLine());
            Assert.Contains("Скиталец: Якорь висит на 20 м", Host.Output);

            // The Caravan's 40 m cable reaches the ground from the same height.
            EngineHost.Tap(KeyCode.Space);
            // The Caravan is placed 40 m to the side at the same 30 m height.
            GameObject caravan = Hover("MA_Caravan", new Vector3(40f, Ground + 30f, 20f));
            Anchor();
            Assert.Equal("Якорь опускается", Notice(caravan));
            Assert.True(Host.Data(caravan).GetBool("ma_anchor", false));
            Assert.Equal(Ground + Rest, Host.Data(caravan).GetVec3("ma_anchor_point", Vector3.zero).y, 2);
            // A length above 20 is one the Skitalets could not reach; 40 is the Caravan's maximum.
            Assert.InRange(Host.Data(caravan).GetFloat("ma_cable_length", 0f), 20f, 40f);
        }

        [Fact]
        public void AnchorPassesOverCharactersItemsAndSteepSlopesToTheGround()
        {
            Host.Start();
            GameObject ship = Hover("MA_Skitalets", new Vector3(0f, Ground + 10f, 20f));
            Vector3 socket = Socket(ship);
            Vector3 below = new Vector3(socket.x, Ground, socket.z);
            Object.Instantiate(ZNetScene.instance.GetPrefab("Boar"), below, Quaternion.identity);
            Object.Instantiate(ZNetScene.instance.GetPrefab("Wood"), below + Vector3.up * 0.1f, Quaternion.identity);
            // A plank 4 m up, tilted 75°: steeper than an anchor can hold on.
            GameObject plank = GameObject.CreatePrimitive(PrimitiveType.Cube);
            plank.transform.position = below + Vector3.up * 4f;
            plank.transform.localScale = new Vector3(3f, 0.2f, 3f);
            plank.transform.rotation = Quaternion.Euler(75f, 0f, 0f);
            EngineHost.Frames(10);
            // Three colliders in the anchor's path that belong neither to the ship nor to terrain:
            // the boar, the wood and the plank. This proves the later seat was reached past all of
            // them.
            Assert.Equal(3, Physics.RaycastAll(socket, Vector3.down, 20f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)
                .Count(hit => !hit.collider.transform.IsChildOf(ship.transform) && hit.collider.gameObject.layer != LayerMask.NameToLayer("terrain")));

            Anchor();
            Assert.Equal("Якорь опускается", Notice(ship));
            // The point still sits at ground plus the 0.88 rest, below the plank, the boar and the
            // wood.
            Assert.Equal(Ground + Rest, Host.Data(ship).GetVec3("ma_anchor_point", Vector3.zero).y, 2);

            // Raised and dropped again, it rests on the same plank laid at a gentle 20°.
            Anchor();
            Assert.Equal("Якорь поднимается", Notice(ship));
            // The plank is turned only between a raise and a drop, so the second drop is tested
            // against the gentle angle.
            plank.transform.rotation = Quaternion.Euler(20f, 0f, 0f);
            Anchor();
            Assert.Equal("Якорь опускается", Notice(ship));
            // The allowed range runs from the plank's centre height up by 1.5, which leaves room
            // for its thickness, its tilt and the anchor's rest height.
            Assert.InRange(Host.Data(ship).GetVec3("ma_anchor_point", Vector3.zero).y, Ground + 4f, Ground + 4f + 1.5f);
            // The plank is no part of the world, so it would outlast it into the next test's.
            Object.Destroy(plank);
        }

        [Fact]
        public void AnchorStateSurvivesAReloadOfTheShip()
        {
            Host.Start();
            GameObject ship = Hover("MA_Skitalets", new Vector3(0f, Ground + 8f, 20f));
            Anchor();
            // Fifty frames after the drop the winch is partway down; the InRange check below makes
            // sure the reload happens mid-payout.
            EngineHost.Frames(50);
            ZDO data = Host.Data(ship);
            Vector3 point = data.GetVec3("ma_anchor_point", Vector3.zero);
            float length = data.GetFloat("ma_cable_length", 0f), payout = data.GetFloat("ma_anchor_payout", 0f);
            Assert.InRange(payout, 1f, length - 2f);

            GameObject again = GameHost.Reload(ship);
            // The reload yields a new object, so the values read afterwards come from the stored
            // ZDO, not from the old component.
            Assert.NotSame(ship, again);
            EngineHost.Frame();
            data = Host.Data(again);
            Assert.True(data.GetBool("ma_anchor", false));
            Assert.True(data.GetBool("ma_anchor_deployed", false));
            Assert.Equal(2, data.GetInt("ma_anchor_version", 0));
            Assert.Equal(point, data.GetVec3("ma_anchor_point", Vector3.zero));
            Assert.Equal(length, data.GetFloat("ma_cable_length", 0f));
            // The reloaded winch goes on from where it stood, to the same seat.
            Assert.Equal(payout + 0.04f, data.GetFloat("ma_anchor_payout", 0f), 2);
            // The time left for the remaining cable at 2 m/s, plus a 0.1 s margin.
            EngineHost.Run((length - payout) / 2f + 0.1f);
            Assert.Equal(length, data.GetFloat("ma_anchor_payout", 0f));
            Assert.Equal("Якорь на опоре", Notice(again));
            Assert.Equal(point, data.GetVec3("ma_anchor_point", Vector3.zero));
        }
    }
}
