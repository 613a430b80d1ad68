// A plain stand-in of the game's own classes holding only the members this mod calls, so that its
// code runs; not the real game. This file: the world (wind, sea level, ground, water), the game
// session and the save files, and small shared value types.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public bool m_debugTimeOfDay;
    public float m_debugTime = 0.5f;
    public bool m_debugWind;
    public float m_debugWindAngle;
    public float m_debugWindIntensity;
    /// <summary>The world's wind: the angle (degrees about up, 0 = toward +z) and 0..1 strength.</summary>
    public float m_windAngle;
    public float m_windIntensity;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public Vector3 GetWindDir() => Quaternion.Euler(0f, m_debugWind ? m_debugWindAngle : m_windAngle, 0f) * Vector3.forward;
    public float GetWindIntensity() => m_debugWind ? m_debugWindIntensity : m_windIntensity;
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public float m_waterLevel = 30f;
    /// <summary>Nothing loads in the background: the world is whole from the start.</summary>
    private Dictionary<Vector2s, List<ZDO>> m_loadingObjectsInZones = new Dictionary<Vector2s, List<ZDO>>();
    internal readonly Dictionary<string, Vector3> m_locationIcons = new Dictionary<string, Vector3>();

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public bool GetLocationIcon(string name, out Vector3 pos) => m_locationIcons.TryGetValue(name, out pos);
}

/// <summary>Marks the ground's colliders.</summary>
public class Heightmap : MonoBehaviour { }

/// <summary>An area where the sea reaches the surface; its collider is a trigger down to the sea bed.</summary>
public class WaterVolume : MonoBehaviour
{
    internal static readonly List<WaterVolume> s_all = new List<WaterVolume>();
    private void Awake() => s_all.Add(this);
    private void OnDestroy() => s_all.Remove(this);

    internal static WaterVolume At(Vector3 point)
    {
        foreach (WaterVolume volume in s_all)
        {
            Bounds area = volume.GetComponent<Collider>().bounds;
            if (point.x >= area.min.x && point.x <= area.max.x && point.z >= area.min.z && point.z <= area.max.z) return volume;
        }
        return null;
    }
}

public class Floating : MonoBehaviour
{
    /// <summary>The sea level lies under the whole world; the volume reports the open water there, if any.</summary>
    public static float GetWaterLevel(Vector3 p, ref WaterVolume previousAndOut)
    {
        previousAndOut = WaterVolume.At(p);
        return ZoneSystem.instance ? ZoneSystem.instance.m_waterLevel : -10000f;
    }
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public static int m_worldLevel;
    public string m_StartLocation = "StartTemple";
    private static PlayerProfile s_profile = new PlayerProfile("player", FileHelpers.FileSource.Local);
    private bool m_shuttingDown;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public static void SetProfile(string filename, FileHelpers.FileSource fileSource) => s_profile = new PlayerProfile(filename, fileSource);
    public PlayerProfile GetPlayerProfile() => s_profile;
    public bool IsShuttingDown() => m_shuttingDown;

    /// <summary>Saves the hosted world and the character when asked, then leaves the world on the next frame: for the start menu, or out of the application.</summary>
    public void Logout(bool save, bool changeToStartScene)
    {
        if (m_shuttingDown) return;
        m_shuttingDown = true;
        if (save)
        {
            ZNet.GetWorldIfIsHost()?.Save();
            if (Player.m_localPlayer) s_profile.Save(Player.m_localPlayer.transform.position);
        }
        StartCoroutine(Leave(changeToStartScene));
    }

    private IEnumerator Leave(bool toStartScene)
    {
        yield return null;
        if (toStartScene) GameHost.ShowMenu();
        else Application.Quit();
    }
}

public class FileHelpers
{
    public enum FileSource { Local, Cloud }
}

public enum SaveDataType { World, Character }

public class PlayerProfile
{
    public FileHelpers.FileSource m_fileSource;
    private readonly string m_filename;
    public PlayerProfile(string filename, FileHelpers.FileSource fileSource) { m_filename = filename; m_fileSource = fileSource; }
    /// <summary>Whether the character's file is there to read.</summary>
    public bool Load() => File.Exists(GetPath());
    public string GetFilename() => m_filename;
    public string GetPath() => SaveSystem.PathOf(m_filename, SaveDataType.Character);

    /// <summary>Writes the character's file; it holds where the player logged out.</summary>
    internal void Save(Vector3 logoutPoint)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(GetPath()));
        File.WriteAllText(GetPath(), string.Format(CultureInfo.InvariantCulture, "{0} {1} {2}", logoutPoint.x, logoutPoint.y, logoutPoint.z));
    }
}

public class World
{
    public enum SaveDataError { None, BadVersion, LoadError }
    public string m_name;
    public string m_worldName;
    public FileHelpers.FileSource m_fileSource;
    public SaveDataError m_dataError;
    /// <summary>The world's save folder.</summary>
    private string m_folder;

    public static World LoadWorld(SaveWithBackups saveFile) => new World
    {
        m_name = saveFile.PrimaryFile.m_name, m_worldName = saveFile.PrimaryFile.m_name, m_fileSource = saveFile.PrimaryFile.m_source,
        m_folder = saveFile.PrimaryFile.m_path, m_dataError = Directory.Exists(saveFile.PrimaryFile.m_path) ? SaveDataError.None : SaveDataError.LoadError,
    };

    public List<string> GetSavePaths() => new List<string> { m_folder };

    /// <summary>
    /// The world's objects live in memory only; a save commits the next numbered `_main.N.ok`
    /// marker in the world's folder, holding N.
    /// </summary>
    internal void Save()
    {
        int commit = Directory.GetFiles(m_folder, "_main.*.ok").Length + 1;
        File.WriteAllBytes(Path.Combine(m_folder, "_main." + commit + ".ok"), BitConverter.GetBytes(commit));
    }
}

public class SaveFile
{
    public FileHelpers.FileSource m_source;
    internal string m_name;
    internal string m_path;
}

public class SaveWithBackups
{
    public bool IsDeleted { get; set; }
    public SaveFile PrimaryFile { get; set; }
}

/// <summary>
/// Local saves, in the user's folder where the mod's QA code looks for them: a folder per world in
/// worlds_local, a .fch file per character in characters_local. There is no cloud storage.
/// </summary>
public static class SaveSystem
{
    internal static string PathOf(string name, SaveDataType dataType) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "AppData", "LocalLow", "IronGate", "Valheim",
            dataType == SaveDataType.World ? "worlds_local" : "characters_local", dataType == SaveDataType.World ? name : name + ".fch");

    public static bool TryGetSaveByName(string name, SaveDataType dataType, out SaveWithBackups save)
    {
        string path = PathOf(name, dataType);
        save = Directory.Exists(path) || File.Exists(path)
            ? new SaveWithBackups { PrimaryFile = new SaveFile { m_source = FileHelpers.FileSource.Local, m_name = name, m_path = path } }
            : null;
        return save != null;
    }

    /// <summary>Only local saves can be written here.</summary>
    public static bool CanSaveToCloudStorage(World world, PlayerProfile playerProfile) =>
        world.m_fileSource == FileHelpers.FileSource.Local && playerProfile.m_fileSource == FileHelpers.FileSource.Local;
}

public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;
    public GameObject m_ndaPanel;
    public SoftReferenceableAssets.SceneReference m_mainScene;
    private void Start() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
}

public static class CinematicsManager
{
    public static bool IsPlaying() => false;
    public static void Stop() { }
}

public static class SystemResourceManager
{
    /// <summary>The main scene is the world: it starts (leaving the start menu) and the player spawns at its start location.</summary>
    public static void FastLoadScene(SoftReferenceableAssets.SceneReference scene, SoftReferenceableAssets.SceneManagement.LoadSceneMode mode)
    {
        GameHost.StartWorld();
        GameHost.SpawnPlayer(ZoneSystem.instance.m_locationIcons[Game.instance.m_StartLocation]);
    }
}

namespace SoftReferenceableAssets
{
    public struct SceneReference { }
    namespace SceneManagement
    {
        public enum LoadSceneMode { Single, Additive }
    }
}

/// <summary>How much of the sky is blocked around a point.</summary>
public static class Cover
{
    private const float Range = 30f;

    public static void GetCoverForPoint(Vector3 startPos, out float coverPercentage, out bool underRoof, float offset = 0.5f)
    {
        Vector3 start = startPos + Vector3.up * offset;
        int mask = LayerMask.GetMask("Default", "static_solid", "piece"), blocked = 0, rays = 0;
        // Rays fan out over the upper half of the sky: straight up and three rings around it.
        for (int ring = 0; ring < 4; ring++)
        for (int step = 0; step < (ring == 0 ? 1 : 8); step++, rays++)
            if (Physics.Raycast(start, Quaternion.Euler(ring * 22.5f, step * 45f, 0f) * Vector3.up, out RaycastHit hit, Range, mask, QueryTriggerInteraction.Ignore))
                blocked++;
        coverPercentage = (float)blocked / rays;
        underRoof = Physics.Raycast(start, Vector3.up, out RaycastHit roof, Range, mask, QueryTriggerInteraction.Ignore);
    }
}

public static class Utils
{
    /// <summary>The name of the prefab an object was made from.</summary>
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone >= 0 ? name.Substring(0, clone) : name;
    }
}

public struct Vector2i
{
    public int x;
    public int y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public override string ToString() => "(" + x + ", " + y + ")";
}

public struct Vector2s
{
    public short x;
    public short y;
    public Vector2s(short x, short y) { this.x = x; this.y = y; }
}
