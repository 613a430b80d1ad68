// A plain stand-in of BepInEx holding only the members this mod calls, so that its code runs; not the real BepInEx.
using System;
using System.IO;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    /// <summary>
    /// Host handle: what the example and the tests use to play the mod loader.
    /// </summary>
    public static class LoaderHost
    {
        /// <summary>The folder of the plugins' config files, each named after its plugin's GUID.</summary>
        public static string ConfigFolder { get; set; } = Path.Combine(Environment.CurrentDirectory, "config");

        /// <summary>
        /// Loads a plugin as the loader does: a GameObject with the plugin's component on it, so
        /// that its Awake runs (its Config and Logger are made before that), kept when a scene loads.
        /// </summary>
        public static T LoadPlugin<T>() where T : BaseUnityPlugin
        {
            GameObject holder = new GameObject(typeof(T).Name);
            UnityEngine.Object.DontDestroyOnLoad(holder);
            return holder.AddComponent<T>();
        }
    }
}
