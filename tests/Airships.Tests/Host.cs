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

        /// <summary>What was printed while the plug-in loaded and its first world started.</summary>
        public static string LoadLog { get; private set; }

        /// <summary>What was printed since the last Start.</summary>
        public static string Output => output.ToString();

        public static Player Start(Vector3? playerAt = null)
        {
            if (!loaded)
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
            LoadLog ??= output.ToString();
            return player;
        }
    }
}
