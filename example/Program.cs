// The start: plays the host's part, and no more. It loads the plug-in as the mod loader does,
// shows the start menu for half a second, starts the game world unless a mod already loaded one
// from the menu (the vanilla prefabs appear, the local player spawns) and runs frames until
// the mod quits the application or the seconds given with --seconds (default 10) have passed.
// Every other argument reaches the mod's own command-line checks, e.g. -airships-smoke-test.
using System;
using System.IO;
using BepInEx.Bootstrap;
using UnityEngine;
using ValheimAirships;

int at = Array.IndexOf(args, "--seconds");
float seconds = at >= 0 && at + 1 < args.Length ? float.Parse(args[at + 1], System.Globalization.CultureInfo.InvariantCulture) : 10f;
LoaderHost.ConfigFolder = Path.Combine(AppContext.BaseDirectory, "config");
LoaderHost.LoadPlugin<Plugin>();
GameHost.ShowMenu();
EngineHost.Run(0.5f);
if (!Game.instance)
{
    GameHost.StartWorld();
    GameHost.SpawnPlayer(new Vector3(0f, 32f, 0f));
}
EngineHost.Run(seconds);
System.Console.WriteLine(EngineHost.QuitRequested ? "The mod quit the application." : $"Ran {seconds} s of frames.");
