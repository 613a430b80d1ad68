// A plain stand-in of the Unity engine holding only the members this mod calls, so that its code runs;
// not the real Unity engine. This file: time, keyboard, application, screen and settings.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    // Simulated time: every frame is one fixed step of 0.02 s, the clock does not follow the wall.
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime => fixedDeltaTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedTime => time;
        public static float unscaledTime => time;
        public static float realtimeSinceStartup => time;
        public static float timeSinceLevelLoad => time;
        public static int frameCount { get; internal set; }
    }

    public enum KeyCode
    {
        None,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        PageUp, PageDown, LeftShift, RightShift, LeftAlt, RightAlt,
        Space, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Mouse0, Mouse2,
        Escape, Tab, Return,
    }

    // Keys the host holds; a key pressed or released reads as down or up for one frame, and so does
    // a turn of the mouse wheel.
    public static class Input
    {
        internal static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), down = new HashSet<KeyCode>(), up = new HashSet<KeyCode>();

        public static Vector2 mouseScrollDelta { get; internal set; }

        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => up.Contains(key);
    }

    public enum CursorLockMode
    {
        None,
        Locked,
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    // The engine's log goes to the console.
    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
    }

    public static class Application
    {
        internal static bool quitting;

        public static bool runInBackground { get; set; }
        public static void Quit() => quitting = true;
    }

    public sealed class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }

    public sealed class SystemInfo
    {
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Vulkan;
        public static bool graphicsUVStartsAtTop => true;
    }

    public enum ShadowQuality
    {
        Disable,
        All,
    }

    public enum ShadowResolution
    {
        Low,
        High,
    }

    public sealed class QualitySettings
    {
        public static int GetQualityLevel() => 0;
        public static int pixelLightCount { get; set; } = 4;
        public static int antiAliasing { get; set; }
        public static int vSyncCount { get; set; }
        public static float shadowDistance { get; set; } = 150f;
        public static float lodBias { get; set; } = 1f;
        public static ShadowQuality shadows { get; set; } = ShadowQuality.All;
        public static ShadowResolution shadowResolution { get; set; } = ShadowResolution.High;
    }

    public class GUI
    {
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
    }

    public sealed class RenderSettings
    {
        public static Light sun { get; set; }
    }
}

// The mod imports this namespace and uses nothing from it; the game loads its scenes through it.
namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single,
    }

    public static class SceneManager
    {
        /// <summary>Loads a scene in place of the open one: every root object not kept with DontDestroyOnLoad ends.</summary>
        public static void LoadScene(string sceneName)
        {
            foreach (GameObject root in Scene.gameObjects.Where(node => node.transform.parent == null && !node.keptOnLoad).ToList())
                Object.DestroyImmediate(root);
        }
    }
}
