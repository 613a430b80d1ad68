// A plain stand-in of the game's own classes holding only the members this mod calls, so that its
// code runs; not the real game. This file: the host handles, what the example and the tests use to
// play the game's part (start a world, spawn the player, aim the view, choose a piece to build, click
// in the inventory window, set a creature on a target, open water, reload, act as another peer).
using System;
using System.Collections.Generic;
using UnityEngine;

public static class GameHost
{
    private const float WorldSize = 4000f;
    private const float GroundThickness = 10f;
    private const float SeaDepth = 20f;
    private static GameObject s_world;
    private static GameObject s_menu;
    private static float s_groundHeight;
    private static readonly List<Area> s_water = new List<Area>();
    private static readonly List<GameObject> s_ground = new List<GameObject>();

    /// <summary>Raised once a world's vanilla prefabs exist (the mod helper library listens).</summary>
    public static event Action PrefabsReady;

    /// <summary>
    /// Starts a world (ending any earlier one): flat ground whose top is at groundHeight, the sea
    /// at waterLevel below it, wind from windAngle (degrees about up, 0 = toward +z) at
    /// windIntensity (0..1), the network with the local peer as its server (or, given serverPeer, as
    /// a client of the peer with that id), and the vanilla prefabs; then raises PrefabsReady.
    /// </summary>
    public static void StartWorld(float groundHeight = 32f, float waterLevel = 30f, float windAngle = 0f, float windIntensity = 0.5f, long serverPeer = 0)
    {
        EndWorld();
        if (s_menu) UnityEngine.Object.DestroyImmediate(s_menu);
        ZNet.s_serverPeer = serverPeer;
        s_groundHeight = groundHeight;
        s_world = new GameObject("_GameMain");
        s_world.AddComponent<ZNet>();
        s_world.AddComponent<ZNetScene>();
        s_world.AddComponent<ObjectDB>();
        s_world.AddComponent<ZoneSystem>().m_waterLevel = waterLevel;
        EnvMan env = s_world.AddComponent<EnvMan>();
        env.m_windAngle = windAngle;
        env.m_windIntensity = windIntensity;
        s_world.AddComponent<Game>();
        ZoneSystem.instance.m_locationIcons[Game.instance.m_StartLocation] = new Vector3(0f, groundHeight, 0f);
        s_world.AddComponent<MaterialMan>();
        s_world.AddComponent<MessageHud>();
        s_world.AddComponent<Hud>();
        s_world.AddComponent<InventoryGui>();
        s_world.AddComponent<Minimap>();
        s_world.AddComponent<Console>();
        s_world.AddComponent<Menu>();
        s_world.AddComponent<Chat>();
        GameObject camera = new GameObject("_GameCamera");
        camera.transform.SetParent(s_world.transform, false);
        camera.AddComponent<Camera>();
        camera.AddComponent<GameCamera>();
        BuildGround();
        VanillaPrefabs.Build(s_world.transform, ZNetScene.instance, ObjectDB.instance);
        PrefabsReady?.Invoke();
    }

    /// <summary>Ends any world and shows the start menu; its FejdStartup starts with the next frame.</summary>
    public static void ShowMenu()
    {
        EndWorld();
        if (s_menu) UnityEngine.Object.DestroyImmediate(s_menu);
        s_menu = new GameObject("_StartMenu");
        s_menu.AddComponent<FejdStartup>();
    }

    /// <summary>
    /// Puts the local player at the point; it takes the input and the camera. Given another peer's
    /// id, the player is that peer's instead: its ZDO is owned by that peer.
    /// </summary>
    public static Player SpawnPlayer(Vector3 position, long peer = 0)
    {
        Player player = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), position, Quaternion.identity).GetComponent<Player>();
        if (peer != 0)
        {
            player.GetComponent<ZNetView>().GetZDO().SetOwner(peer);
            player.SetPlayerID(Math.Abs((long)("player" + peer).GetStableHashCode()) + 1);
            return player;
        }
        Player.m_localPlayer = player;
        player.SetPlayerID(Math.Abs((long)Game.instance.GetPlayerProfile().GetFilename().GetStableHashCode()) + 1);
        return player;
    }

    /// <summary>Runs the action as the other peer: the routed and object RPCs it sends carry that peer's id.</summary>
    public static void ActAs(long peer, Action action)
    {
        ZRoutedRpc.instance.m_actingPeer = peer;
        try { action(); }
        finally { ZRoutedRpc.instance.m_actingPeer = 0; }
    }

    /// <summary>The RPCs of this world sent on to other peers (to everybody, or to a peer other than the local one), in order.</summary>
    public static IReadOnlyList<(long sender, long target, string method, object[] parameters)> Sent => ZRoutedRpc.instance.m_sent;

    /// <summary>Turns the local player to face the direction, and its eyes to look along it.</summary>
    public static void AimView(Vector3 direction)
    {
        Player player = Player.m_localPlayer;
        Vector3 flat = new Vector3(direction.x, 0f, direction.z);
        if (flat.sqrMagnitude > 0f) player.transform.rotation = Quaternion.LookRotation(flat);
        player.m_eye.rotation = Quaternion.LookRotation(direction);
        player.SetLookDir(direction);
    }

    /// <summary>
    /// Chooses a piece by its prefab name in the build menu of the tool in the local player's hand
    /// (the hammer's first entry, "piece_repair", is its repair tool); false when the tool offers no such piece.
    /// </summary>
    public static bool ChoosePiece(string name)
    {
        PieceTable table = Player.m_localPlayer.GetRightItem()?.m_shared.m_buildPieces;
        return table && table.SetSelectedPiece(name);
    }

    /// <summary>Sets a wild creature on the target: it strikes at it once a second, and the blow lands on what is within its reach.</summary>
    public static void Provoke(Character creature, GameObject target) => creature.GetComponent<MonsterAI>().SetAttackTarget(target);

    /// <summary>
    /// The mouse points at a cell of a grid of the inventory window and clicks it: the first click
    /// picks up the item there, the next drops it on the cell clicked then; with Shift held, a click
    /// moves the item at once into the other grid's inventory.
    /// </summary>
    public static void Click(InventoryGrid grid, Vector2i cell) => grid.Click(cell);

    /// <summary>The mouse clicks a button of the inventory window: its m_takeAllButton or m_stackAllButton.</summary>
    public static void Click(GameObject button) => InventoryGui.instance.Click(button);

    /// <summary>Opens the sea over an area (x, z from min to max): the ground there gives way to water down to a sea bed.</summary>
    public static void MarkWater(Vector2 min, Vector2 max)
    {
        Area area = new Area(min.x, min.y, max.x, max.y);
        s_water.Add(area);
        float waterLevel = ZoneSystem.instance.m_waterLevel;
        GameObject water = new GameObject("_Water");
        water.transform.SetParent(s_world.transform, false);
        water.transform.position = area.Center(waterLevel - SeaDepth / 2f);
        BoxCollider volume = water.AddComponent<BoxCollider>();
        volume.isTrigger = true;
        volume.size = area.Size(SeaDepth);
        water.AddComponent<WaterVolume>();
        Box("_SeaBed", area.Center(waterLevel - SeaDepth - GroundThickness / 2f), area.Size(GroundThickness));
        BuildGround();
    }

    /// <summary>Unloads the object, keeping its ZDO, and creates it again from that ZDO, as leaving and coming back does.</summary>
    public static GameObject Reload(GameObject go) => ZNetScene.instance.Reload(go);

    /// <summary>Another scene loads: all that the old one held ends, but for what the loader keeps.</summary>
    private static void EndWorld()
    {
        UnityEngine.SceneManagement.SceneManager.LoadScene("main");
        s_water.Clear();
        s_ground.Clear();
    }

    /// <summary>The ground is the world's square less the open water, cut into boxes.</summary>
    private static void BuildGround()
    {
        foreach (GameObject box in s_ground) UnityEngine.Object.DestroyImmediate(box);
        s_ground.Clear();
        List<Area> land = new List<Area> { new Area(-WorldSize / 2f, -WorldSize / 2f, WorldSize / 2f, WorldSize / 2f) };
        foreach (Area water in s_water)
        {
            List<Area> left = new List<Area>();
            foreach (Area part in land) left.AddRange(part.Without(water));
            land = left;
        }
        foreach (Area part in land)
            s_ground.Add(Box("_Ground", part.Center(s_groundHeight - GroundThickness / 2f), part.Size(GroundThickness)));
    }

    private static GameObject Box(string name, Vector3 center, Vector3 size)
    {
        GameObject box = new GameObject(name);
        box.layer = LayerMask.NameToLayer("terrain");
        box.transform.SetParent(s_world.transform, false);
        box.transform.position = center;
        box.AddComponent<BoxCollider>().size = size;
        box.AddComponent<Heightmap>();
        return box;
    }

    /// <summary>A rectangle of the ground plane, x and z from min to max.</summary>
    private struct Area
    {
        private readonly float m_x0, m_z0, m_x1, m_z1;
        public Area(float x0, float z0, float x1, float z1) { m_x0 = x0; m_z0 = z0; m_x1 = x1; m_z1 = z1; }
        public Vector3 Center(float y) => new Vector3((m_x0 + m_x1) / 2f, y, (m_z0 + m_z1) / 2f);
        public Vector3 Size(float height) => new Vector3(m_x1 - m_x0, height, m_z1 - m_z0);

        /// <summary>What is left after cutting another area out: up to four areas.</summary>
        public IEnumerable<Area> Without(Area cut)
        {
            if (cut.m_x0 >= m_x1 || cut.m_x1 <= m_x0 || cut.m_z0 >= m_z1 || cut.m_z1 <= m_z0) { yield return this; yield break; }
            if (cut.m_x0 > m_x0) yield return new Area(m_x0, m_z0, cut.m_x0, m_z1);
            if (cut.m_x1 < m_x1) yield return new Area(cut.m_x1, m_z0, m_x1, m_z1);
            float x0 = Mathf.Max(m_x0, cut.m_x0), x1 = Mathf.Min(m_x1, cut.m_x1);
            if (cut.m_z0 > m_z0) yield return new Area(x0, m_z0, x1, cut.m_z0);
            if (cut.m_z1 < m_z1) yield return new Area(x0, cut.m_z1, x1, m_z1);
        }
    }
}
