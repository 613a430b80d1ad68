using System;
using System.IO;
using BepInEx.Bootstrap;
using UnityEngine;
using ValheimAirships;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Airships.Tests
{
    /// <summary>
    /// The host's start as example/ plays it, for the tests: the plug-in is loaded once per test
    /// process (as the mod loader does), and each test starts a fresh world with the local player.
    /// What the mod logs and the game prints is kept in Output.
    /// </summary>
    internal static class Host
    {
        private static bool loaded;
        private static readonly StringWriter output = new StringWriter();

        public static string ConfigFile => Path.Combine(LoaderHost.ConfigFolder, Plugin.Guid + ".cfg");

        /// <summary>What was printed while the plug-in loaded and the first world (whose prefabs it registers from) started.</summary>
        public static string LoadLog { get; private set; }

        /// <summary>A networked object's ZDO, where the mod keeps its state.</summary>
        public static ZDO Data(GameObject go) => go.GetComponent<ZNetView>().GetZDO();
        public static ZDO Data(Component component) => Data(component.gameObject);

        /// <summary>What was printed since the last Start.</summary>
        public static string Output => output.ToString();

        public static Player Start(Vector3? playerAt = null)
        {
            bool first = !loaded;
            if (first)
            {
                System.Console.SetOut(output);
                LoaderHost.ConfigFolder = Path.Combine(Path.GetTempPath(), "airships-tests-" + Environment.ProcessId);
                Directory.CreateDirectory(LoaderHost.ConfigFolder);
                LoaderHost.LoadPlugin<Plugin>();
                loaded = true;
            }
            else output.GetStringBuilder().Clear();
            GameHost.StartWorld();
            Player player = GameHost.SpawnPlayer(playerAt ?? new Vector3(0f, 32f, 0f));
            EngineHost.Frames(2);
            if (first) LoadLog = output.ToString();
            return player;
        }

        // Driving the player as a player does, through the keys and the few host handles.

        /// <summary>Puts the local player at the point, lets it land, and turns its view to another point.</summary>
        public static void Stand(Vector3 at, Vector3 lookAt)
        {
            Player.m_localPlayer.TeleportTo(at, Quaternion.identity, false);
            EngineHost.Frames(10);
            Aim(lookAt);
        }

        public static void Aim(Vector3 point) => GameHost.AimView(point - Player.m_localPlayer.m_eye.position);

        /// <summary>Presses E (with Shift for the other use) and lets the answers come.</summary>
        public static void Use(bool alt = false)
        {
            if (alt) EngineHost.Press(KeyCode.LeftShift);
            EngineHost.Tap(KeyCode.E);
            EngineHost.Frames(3);
            if (alt) EngineHost.Release(KeyCode.LeftShift);
        }

        /// <summary>Stands at the ship's helm looking ahead, and presses E.</summary>
        public static void TakeHelm(GameObject ship)
        {
            Transform seat = ship.GetComponentInChildren<ShipControlls>().m_attachPoint;
            Stand(seat.position, seat.position + Vector3.up * 1.6f + ship.transform.forward * 10f);
            Use();
        }

        /// <summary>Gives the local player an amount of an item, in full stacks.</summary>
        public static void Give(string item, int amount)
        {
            ItemDrop.ItemData data = ObjectDB.instance.GetItemPrefab(item).GetComponent<ItemDrop>().m_itemData;
            for (; amount > 0; amount -= data.m_shared.m_maxStackSize)
            {
                ItemDrop.ItemData stack = data.Clone();
                stack.m_stack = Math.Min(amount, data.m_shared.m_maxStackSize);
                Player.m_localPlayer.GetInventory().AddItem(stack);
            }
        }

        /// <summary>
        /// Takes the hammer in hand with key 1 (giving one first into the empty first hotbar slot)
        /// and chooses a piece in its menu by prefab name ("piece_repair" is its repair tool).
        /// </summary>
        public static void Hammer(string piece)
        {
            if (Player.m_localPlayer.GetInventory().GetItemAt(0, 0) == null) Give("Hammer", 1);
            if (!GameHost.ChoosePiece(piece))
            {
                EngineHost.Tap(KeyCode.Alpha1);
                EngineHost.Frame();
                Assert.True(GameHost.ChoosePiece(piece), "the hammer offers " + piece);
            }
            EngineHost.Frames(2);
        }

        /// <summary>Aims at the point and clicks: Mouse0 places the chosen piece (or repairs), Mouse2 removes.</summary>
        public static void Click(Vector3 at, KeyCode button = KeyCode.Mouse0)
        {
            Aim(at);
            EngineHost.Frame();
            EngineHost.Tap(button);
            EngineHost.Frames(3);
        }
    }
}
