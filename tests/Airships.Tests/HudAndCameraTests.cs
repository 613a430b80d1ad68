using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static Airships.Tests.FlightTests;

namespace Airships.Tests
{
    /// <summary>The pilot's instruments under the game's HUD (J8), and the camera aboard (J34).</summary>
    public class HudAndCameraTests
    {
        private const string NoFuel = "НЕТ ТОПЛИВА", Envelope = "ОБОЛОЧКА ПОВРЕЖДЕНА — СНИЖЕНИЕ", Overload = "ПЕРЕГРУЗ — ПОДЪЁМ НЕДОСТУПЕН";

        /// <summary>The airship's panel under the game HUD's root, while it shows.</summary>
        private static Transform Panel()
        {
            Transform panel = Hud.instance.m_rootObject.transform.Find("MA_AirshipInstruments");
            return panel && panel.gameObject.activeInHierarchy ? panel : null;
        }

        private static string[] Texts() => Panel() ? Panel().GetComponentsInChildren<TMP_Text>().Select(text => text.text).ToArray() : new string[0];

        private static string Text(string start) => Texts().Single(text => text.StartsWith(start));

        /// <summary>The panel's image placed at (x, y) from its top-left corner, y downward.</summary>
        private static Image At(float x, float y) => Panel().GetComponentsInChildren<Image>(true).Single(image => image.rectTransform.anchoredPosition.Equals(new Vector2(x, -y)));

        [Fact]
        public void PilotReadsTheShipOnItsPanelUnderTheGameHud()
        {
            Host.Start();
            GameObject ship = Place();
            Bunker(ship, 3, 2);
            Assert.Null(Panel());
            Host.TakeHelm(ship);
            Assert.Equal(Hud.instance.m_rootObject.transform, Panel().parent);
            string[] texts = Texts();
            Assert.Contains("СКИТАЛЕЦ", texts);
            Assert.Contains("ГОРЕЛКА ВЫКЛ.  ·  РУЧНОЕ УПРАВЛЕНИЕ", texts);
            Assert.Contains("3 угля · 2 дерева", texts);
            Assert.Contains("ЯКОРЬ · ПОДНЯТ · 0.0 м", texts);
            Assert.Contains("F8 огонь   H якорь   F6 курс   F7 стоянка   PageUp / PageDown высота   F9 бункер", texts);
            Assert.Equal("ГРУЗ " + Host.Data(ship).GetFloat("ma_payload").ToString("0") + " / 2400 кг", Text("ГРУЗ "));
            // Hull and envelope whole: both bars full.
            Assert.Equal((58f, 58f), (At(263, 122).rectTransform.sizeDelta.x, At(333, 122).rectTransform.sizeDelta.x));

            Tap(KeyCode.F8);
            Tap(KeyCode.W, 2);
            Quaternion wheel = Panel().Find("MA_HudSteeringWheel").rotation;
            EngineHost.Press(KeyCode.PageUp);
            EngineHost.Press(KeyCode.D);
            EngineHost.Frames(150);
            EngineHost.Release(KeyCode.PageUp);
            texts = Texts();
            Assert.Contains("ГОРЕЛКА ВКЛ.  ·  РУЧНОЕ УПРАВЛЕНИЕ", texts);
            Assert.Contains("2 угля · 2 дерева", texts);
            Assert.Contains("50 <size=17>%</size>", texts);
            // Half throttle lights the second and third of the five pips.
            Assert.Equal(new[] { false, true, true, false, false }, Enumerable.Range(0, 5).Select(i => At(354 + i * 18, 85).color == new Color(1f, .78f, .34f)).ToArray());
            Rigidbody body = ship.GetComponent<Rigidbody>();
            Assert.Contains(ship.transform.eulerAngles.y.ToString("000") + "° · " + body.linearVelocity.magnitude.ToString("0.0") + " м/с", texts);
            Assert.True(Quaternion.Angle(wheel, Panel().Find("MA_HudSteeringWheel").rotation) > 10f);
            Image rudder = Panel().Find("MA_HudRudderArc").GetComponent<Image>();
            Assert.True(rudder.gameObject.activeSelf && rudder.fillClockwise);
            Assert.Equal(Host.Data(ship).GetFloat("ma_steering") * .25f, rudder.fillAmount, 3);
            Assert.True(At(211, 84).rectTransform.sizeDelta.x > 0f);

            EngineHost.Release(KeyCode.D);
            Tap(KeyCode.F6);
            Assert.Contains("ГОРЕЛКА ВКЛ.  ·  КУРС / ВЫСОТА", Texts());
        }

        [Fact]
        public void OneWarningShowsByPriorityAndTheFuelLeftCountsTheTank()
        {
            Host.Start();
            GameObject ship = Place();
            Bunker(ship, 0, 1);
            Host.TakeHelm(ship);
            // Rising, the burner takes the wood into its tank: the bunker is empty, yet minutes of fuel are left.
            Tap(KeyCode.F8);
            EngineHost.Press(KeyCode.PageUp);
            EngineHost.Frames(20);
            Assert.Contains("0 угля · 0 дерева", Texts());
            Assert.NotEqual("0.0 <size=17>мин</size>", Texts().Single(text => text.EndsWith("мин</size>")));
            Assert.DoesNotContain(NoFuel, Texts());

            Tap(KeyCode.W, 4);
            for (int frames = 0; frames < 400 && Host.Data(ship).GetFloat("ma_energy") > 0f; frames += 10) EngineHost.Frames(10);
            EngineHost.Release(KeyCode.PageUp);
            EngineHost.Frame();
            Assert.Contains(NoFuel, Texts());
            Assert.Contains("0.0 <size=17>мин</size>", Texts());
            // With the burner off, an empty bunker is no warning.
            Tap(KeyCode.F8);
            Assert.DoesNotContain(NoFuel, Texts());
            Tap(KeyCode.F8);
            Assert.Contains(NoFuel, Texts());

            // A torn envelope comes before the fuel, and its bar turns red.
            Host.Data(ship).Set("ma_shell_hp", 50f);
            EngineHost.Frame();
            Assert.Contains(Envelope, Texts());
            Assert.DoesNotContain(NoFuel, Texts());
            Assert.Equal(new Color(1f, .33f, .2f), At(333, 122).color);

            // Nine stacks of iron in the hold, 3240 kg against 2400: the overload comes first, its bar red.
            Inventory hold = ship.GetComponentInChildren<Container>().GetInventory();
            ItemDrop.ItemData iron = ObjectDB.instance.GetItemPrefab("Iron").GetComponent<ItemDrop>().m_itemData;
            for (int stack = 0; stack < 9; stack++) { ItemDrop.ItemData bar = iron.Clone(); bar.m_stack = 30; hold.AddItem(bar); }
            EngineHost.Frames(60);
            Assert.Contains(Overload, Texts());
            Assert.DoesNotContain(Envelope, Texts());
            Assert.Equal("ГРУЗ " + Host.Data(ship).GetFloat("ma_payload").ToString("0") + " / 2400 кг", Text("ГРУЗ "));
            Assert.Equal(new Color(1f, .33f, .2f), At(18, 122).color);
        }

        [Fact]
        public void PanelHidesUnderEachWindowAndOffTheHelmWhileTheWindowsKeepTheKeys()
        {
            Host.Start();
            GameObject ship = Place();
            Bunker(ship, 3, 0);
            Host.TakeHelm(ship);
            Tap(KeyCode.F8);
            Tap(KeyCode.W, 2);
            // Inventory, menu, console, map, bunker: each hides the panel while it is open.
            foreach (KeyCode key in new[] { KeyCode.Tab, KeyCode.Escape, KeyCode.F5, KeyCode.M, KeyCode.F9 })
            {
                Tap(key);
                Assert.True(Panel() == null, key + " hides the panel");
                Tap(key);
                Assert.True(Panel() != null, key + " again shows it");
            }

            // The open inventory takes turning and climbing, and the throttle keys; the set throttle is kept.
            Tap(KeyCode.Tab);
            Assert.True(InventoryGui.instance.m_player.gameObject.activeSelf);
            EngineHost.Press(KeyCode.D);
            EngineHost.Press(KeyCode.PageUp);
            Tap(KeyCode.W);
            EngineHost.Frames(20);
            Assert.Equal((0.5f, 0f, 0f), (Host.Data(ship).GetFloat("ma_throttle"), Host.Data(ship).GetFloat("ma_rudder_input"), Host.Data(ship).GetFloat("ma_climb")));
            EngineHost.Release(KeyCode.D);
            EngineHost.Release(KeyCode.PageUp);
            Tap(KeyCode.Tab);

            // The menu and the chat's line take the throttle too; closed, it comes back. The chat leaves the panel shown.
            foreach (KeyCode key in new[] { KeyCode.Escape, KeyCode.Return })
            {
                Tap(key);
                Tap(KeyCode.W);
                Assert.Equal(0f, Host.Data(ship).GetFloat("ma_throttle"));
                Assert.Equal(key == KeyCode.Return, Panel() != null);
                Tap(key);
                Assert.Equal(0.5f, Host.Data(ship).GetFloat("ma_throttle"));
            }

            Tap(KeyCode.Space);
            Assert.False(Player.m_localPlayer.IsAttached());
            Assert.Null(Panel());
        }

        [Fact]
        public void CameraAboardZoomsOutThroughItsOwnShipButNotThroughAnother()
        {
            Host.Start();
            // Another ship 20 m behind.
            Object.Instantiate(ZNetScene.instance.GetPrefab("MA_Skitalets"), new Vector3(0f, 32f, 0f), Quaternion.identity);
            GameObject ship = Place();
            Host.TakeHelm(ship);
            Player player = Player.m_localPlayer;
            Transform camera = GameCamera.instance.transform;
            float Distance() => Vector3.Distance(camera.position, player.m_eye.position);
            // At the helm the camera follows the player, not the helm's attach point.
            Assert.Null(player.GetAttachCameraPoint());

            // Looking ahead and down, the camera stands back up and behind, through the ship's own envelope and engine.
            GameHost.AimView(ship.transform.forward - Vector3.up * 0.3f);
            for (int i = 0; i < 5; i++) { EngineHost.Scroll(-1f); EngineHost.Frame(); }
            Assert.Equal(30f, Distance(), 2);
            // Looking level, the other ship behind stops it.
            GameHost.AimView(ship.transform.forward);
            EngineHost.Frame();
            Assert.InRange(Distance(), 8f, 15f);

            // Standing on the deck is aboard too; off the ship the camera comes back within the game's own 6 m.
            GameHost.AimView(ship.transform.forward - Vector3.up * 0.3f);
            Tap(KeyCode.Space);
            Assert.Equal(30f, Distance(), 2);
            Host.Stand(new Vector3(10f, 32f, 20f), new Vector3(10f, 32f, 40f));
            EngineHost.Frame();
            Assert.True(Distance() <= 6.01f);
        }
    }
}
