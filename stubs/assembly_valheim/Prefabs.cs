// A plain stand-in of the game's own classes holding only the members this mod calls, so that its
// code runs; not the real game. This file: the item and status-effect database, and the vanilla
// prefabs the mod looks up by name, built in code with only the parts the mod reads.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Holds the item and status-effect lists, looked up by the stable hash of a name, and builds in
/// code the game prefabs that the mod reads. Build must run after ObjectDB.instance is the same
/// database it fills, because Requirements resolves resource items through that instance. It must
/// also run after the items are added, because the forge, the ship and the hammer's table refer to
/// them. Every prefab is placed under one inactive root, so none of them wakes. Materials are
/// shared by name, so painting one later changes every body that uses it. The hammer's table is
/// built last from the scene's pieces, with the repair entry first.
/// </summary>
public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());
    public GameObject GetItemPrefab(int hash) => m_items.Find(item => item && item.name.GetStableHashCode() == hash);
    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.Find(effect => effect && effect.NameHash() == nameHash);
}

/// <summary>
/// Builds the vanilla prefabs under an inactive root, so that none of them wakes: the scene makes
/// live copies of them. Each has only the parts the mod reads.
/// </summary>
internal static class VanillaPrefabs
{
    private static Transform s_root;
    private static readonly Dictionary<string, Material> s_materials = new Dictionary<string, Material>();

    /// <summary>name, weight, stack size; the item's text is "$item_" + the lower-case name.</summary>
    private static readonly (string name, float weight, int stack)[] s_items =
    {
        ("Wood", 2f, 50), ("Coal", 2f, 50), ("FineWood", 2f, 50), ("ElderBark", 2f, 50), ("Stone", 2f, 50),
        ("Iron", 12f, 30), ("BlackMetal", 12f, 30), ("Silver", 12f, 30), ("Bronze", 12f, 30), ("BronzeNails", 0.5f, 100),
        ("LinenThread", 0.2f, 50), ("LoxPelt", 2f, 50), ("DeerHide", 1f, 50), ("LeatherScraps", 0.5f, 50), ("WolfPelt", 1f, 50),
        ("FreezeGland", 0.1f, 50), ("SurtlingCore", 1f, 50), ("WolfArmorChest", 10f, 1), ("Hammer", 2f, 1), ("Lantern", 1f, 1),
        ("Club", 2f, 1),
    };

    internal static void Build(Transform world, ZNetScene scene, ObjectDB db)
    {
        GameObject root = new GameObject("_VanillaPrefabs");
        root.SetActive(false);
        root.transform.SetParent(world, false);
        s_root = root.transform;
        foreach ((string name, float weight, int stack) in s_items) db.m_items.Add(Item(name, weight, stack));
        scene.m_prefabs.AddRange(db.m_items);
        scene.m_prefabs.Add(Forge());
        scene.m_prefabs.Add(Karve());
        scene.m_prefabs.Add(PlayerPrefab());
        // The creatures that breed have a young form that grows into the adult.
        foreach ((string adult, string young, float radius, float height, float health) in new[]
                 { ("Hen", "Chicken", 0.2f, 0.5f, 10f), ("Boar", "Boar_piggy", 0.4f, 1f, 20f), ("Wolf", "Wolf_cub", 0.45f, 1.2f, 40f), ("Lox", "Lox_Calf", 1.3f, 3.2f, 400f), ("Asksvin", "Asksvin_hatchling", 0.5f, 1.6f, 100f) })
        {
            GameObject grown = Creature(adult, radius, height, health, null);
            scene.m_prefabs.Add(grown);
            scene.m_prefabs.Add(Creature(young, radius * 0.5f, height * 0.5f, health * 0.25f, grown));
        }
        scene.m_prefabs.AddRange(Decor());
        db.m_items.Find(item => item.name == "Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = HammerPieces(scene);
        db.m_StatusEffects.AddRange(StatusEffects());
        foreach (GameObject item in db.m_items) Localization.instance.AddWord("item_" + item.name.ToLowerInvariant(), item.name);
        Localization.instance.AddWord("KEY_Use", "E");
        Localization.instance.AddWord("piece_forge", "Forge");
        Localization.instance.AddWord("msg_inuse", "In use");
        Localization.instance.AddWord("msg_invalidplacement", "Invalid placement");
        Localization.instance.AddWord("msg_needspace", "Needs more space");
        Localization.instance.AddWord("msg_missingrequirement", "Missing requirements");
    }

    private static GameObject Prefab(string name, string layer)
    {
        GameObject prefab = new GameObject(name);
        prefab.transform.SetParent(s_root, false);
        prefab.layer = LayerMask.NameToLayer(layer);
        return prefab;
    }

    private static T Networked<T>(GameObject prefab, bool persistent) where T : Component
    {
        prefab.AddComponent<ZNetView>().m_persistent = persistent;
        return prefab.AddComponent<T>();
    }

    private static GameObject Child(GameObject parent, string name, Vector3 position)
    {
        GameObject child = new GameObject(name);
        child.layer = parent.layer;
        child.transform.SetParent(parent.transform, false);
        child.transform.localPosition = position;
        return child;
    }

    /// <summary>A solid box with a mesh and a material: the visible shape of a prefab.</summary>
    private static GameObject Body(GameObject parent, string name, Vector3 center, Vector3 size, string material)
    {
        GameObject body = GameObject.CreatePrimitive(PrimitiveType.Cube);
        body.name = name;
        body.layer = parent.layer;
        body.transform.SetParent(parent.transform, false);
        body.transform.localPosition = center;
        body.transform.localScale = size;
        body.GetComponent<MeshRenderer>().sharedMaterial = Paint(material);
        return body;
    }

    private static Material Paint(string name)
    {
        if (!s_materials.TryGetValue(name, out Material material))
        {
            // A piece material has a colour and an emission colour, black until something glows.
            s_materials[name] = material = new Material(Shader.Find("Custom/Piece")) { name = name };
            material.SetColor("_Color", Color.white);
            material.SetColor("_EmissionColor", Color.black);
        }
        return material;
    }

    private static Sprite Icon(string name)
    {
        Sprite icon = Sprite.Create(new Texture2D(64, 64, TextureFormat.RGBA32, false), new Rect(0, 0, 64, 64), Vector2.one * 0.5f, 100f, 0, SpriteMeshType.FullRect);
        icon.name = name + "_icon";
        return icon;
    }

    private static GameObject Item(string name, float weight, int stack)
    {
        GameObject prefab = Prefab(name, "Default");
        Networked<Rigidbody>(prefab, true).mass = weight;
        ItemDrop drop = prefab.AddComponent<ItemDrop>();
        drop.m_itemData.m_dropPrefab = prefab;
        ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
        shared.m_name = "$item_" + name.ToLowerInvariant();
        shared.m_weight = weight;
        shared.m_maxStackSize = stack;
        shared.m_icons = new[] { Icon(name) };
        if (name == "Club") shared.m_damage = 12f;
        Body(prefab, "model", Vector3.zero, Vector3.one * 0.3f, name == "SurtlingCore" ? "surtling_core" : name.ToLowerInvariant());
        if (name != "Lantern") return prefab;
        // The lantern carries its held form, whose glass glows, and its light.
        Body(Child(Child(prefab, "attach", Vector3.zero), "equiped", Vector3.zero), "default", Vector3.zero, Vector3.one * 0.3f, "lantern_glow");
        Paint("lantern_glow").SetColor("_EmissionColor", new Color(1f, 0.62f, 0.3f));
        Child(prefab.transform.Find("model").gameObject, "Point Light", Vector3.up * 0.1f).AddComponent<Light>();
        prefab.transform.Find("model").name = "default";
        return prefab;
    }

    private static PieceTable HammerPieces(ZNetScene scene)
    {
        PieceTable table = Prefab("_HammerPieceTable", "Default").AddComponent<PieceTable>();
        table.m_pieces.AddRange(scene.m_prefabs.FindAll(prefab => prefab.GetComponent<Piece>() && prefab.name != "Karve"));
        // First in the menu is the repair tool, a piece that is never placed.
        Piece repair = Prefab("piece_repair", "piece").AddComponent<Piece>();
        repair.m_name = "$piece_repair";
        repair.m_repairPiece = true;
        table.m_pieces.Insert(0, repair.gameObject);
        return table;
    }

    private static Piece Buildable(GameObject prefab, string name, int comfort = 0, Piece.ComfortGroup group = Piece.ComfortGroup.None)
    {
        Piece piece = Networked<Piece>(prefab, true);
        piece.m_name = name;
        piece.m_description = name + "_description";
        piece.m_comfort = comfort;
        piece.m_comfortGroup = group;
        prefab.AddComponent<WearNTear>();
        return piece;
    }

    private static GameObject Forge()
    {
        GameObject prefab = Prefab("forge", "piece");
        Buildable(prefab, "$piece_forge").m_resources = Requirements(("Stone", 4), ("Coal", 4), ("Wood", 10));
        CraftingStation station = prefab.AddComponent<CraftingStation>();
        station.m_name = "$piece_forge";
        Body(prefab, "forge_iron", Vector3.up * 0.75f, new Vector3(2f, 1.5f, 1.5f), "forge_iron_metal");
        return prefab;
    }

    private static Piece.Requirement[] Requirements(params (string item, int amount)[] requirements) =>
        Array.ConvertAll(requirements, r => new Piece.Requirement { m_resItem = ObjectDB.instance.GetItemPrefab(r.item).GetComponent<ItemDrop>(), m_amount = r.amount });

    /// <summary>
    /// The small longboat: a hull with its float box (reaching from the keel to 2 m above the
    /// deck, which is at the origin), a helm, a cargo chest, two seats and a sail.
    /// </summary>
    private static GameObject Karve()
    {
        GameObject prefab = Prefab("Karve", "vehicle");
        Networked<Rigidbody>(prefab, true).mass = 300f;
        prefab.AddComponent<ZSyncTransform>().m_syncBodyVelocity = true;
        Ship ship = prefab.AddComponent<Ship>();
        Piece piece = Buildable(prefab, "$ship_karve");
        piece.m_waterPiece = true;
        piece.m_resources = Requirements(("FineWood", 30), ("DeerHide", 10), ("ElderBark", 20));
        prefab.GetComponent<WearNTear>().m_health = 1000f;
        GameObject floatBox = Child(prefab, "FloatCollider", Vector3.zero);
        ship.m_floatCollider = floatBox.AddComponent<BoxCollider>();
        ship.m_floatCollider.center = new Vector3(0f, 0.5f, 0f);
        ship.m_floatCollider.size = new Vector3(2.4f, 3f, 7.55f);
        Body(prefab, "hull", new Vector3(0f, -0.5f, 0f), new Vector3(2.4f, 1f, 7.55f), "hull_wood");
        BoxCollider area = Child(prefab, "ship_area", Vector3.zero).AddComponent<BoxCollider>();
        area.isTrigger = true;
        area.size = new Vector3(2.6f, 3f, 8f);
        GameObject mast = Child(prefab, "mast", new Vector3(0f, 0f, 0.5f));
        Body(mast, "sail", new Vector3(0f, 4f, 0f), new Vector3(3f, 3f, 0.05f), "sail_cloth");
        Body(mast, "rope", new Vector3(0f, 3f, -1.5f), new Vector3(0.05f, 3f, 0.05f), "rope");
        ship.m_shipControlls = Child(prefab, "controls", new Vector3(0f, 0.5f, -3f)).AddComponent<ShipControlls>();
        ship.m_shipControlls.m_ship = ship;
        ship.m_shipControlls.m_attachPoint = Child(ship.m_shipControlls.gameObject, "attachpoint", new Vector3(0f, -0.4f, -0.4f)).transform;
        ship.m_shipControlls.m_attachAnimation = "attach_helm";
        ship.m_controlGuiPos = Child(prefab, "ControlGui", new Vector3(0f, 1.5f, -3f)).transform;
        Seat(prefab, "sit_bench", new Vector3(0f, 0.4f, 0f), "attach_chair");
        Seat(prefab, "sit_bow", new Vector3(0f, 0.2f, 3f), "attach_bow");
        Container cargo = Child(prefab, "piece_chest", new Vector3(0f, 0.3f, -1.5f)).AddComponent<Container>();
        cargo.m_name = "$ship_karve_storage";
        cargo.m_width = 2;
        cargo.m_height = 2;
        cargo.m_bkg = Icon("container_bkg");
        return prefab;
    }

    private static Chair Seat(GameObject parent, string name, Vector3 position, string animation)
    {
        Chair chair = Child(parent, name, position).AddComponent<Chair>();
        chair.m_attachPoint = Child(chair.gameObject, "attach", Vector3.zero).transform;
        chair.m_attachAnimation = animation;
        chair.m_name = "$piece_chair";
        chair.m_inShip = true;
        return chair;
    }

    private static GameObject PlayerPrefab()
    {
        GameObject prefab = Prefab("Player", "character");
        Rigidbody body = Networked<Rigidbody>(prefab, false);
        body.mass = 80f;
        body.constraints = RigidbodyConstraints.FreezeRotationX | RigidbodyConstraints.FreezeRotationY | RigidbodyConstraints.FreezeRotationZ;
        CapsuleCollider capsule = prefab.AddComponent<CapsuleCollider>();
        capsule.radius = 0.4f;
        capsule.height = 1.8f;
        capsule.center = Vector3.up * 0.9f;
        prefab.AddComponent<ZSyncTransform>().m_characterParentSync = true;
        prefab.AddComponent<ZSyncAnimation>();
        Player player = prefab.AddComponent<Player>();
        player.m_name = "Player";
        player.m_health = 25f;
        player.m_eye = Child(prefab, "EyePos", Vector3.up * 1.6f).transform;
        prefab.AddComponent<PlayerController>();
        return prefab;
    }

    /// <summary>A tameable animal; a young one grows into its grown form, a grown one breeds young.</summary>
    private static GameObject Creature(string name, float radius, float height, float health, GameObject grown)
    {
        GameObject prefab = Prefab(name, "character");
        Rigidbody body = Networked<Rigidbody>(prefab, true);
        body.mass = 50f * radius * height;
        body.constraints = RigidbodyConstraints.FreezeRotationX | RigidbodyConstraints.FreezeRotationY | RigidbodyConstraints.FreezeRotationZ;
        CapsuleCollider capsule = prefab.AddComponent<CapsuleCollider>();
        capsule.radius = radius;
        capsule.height = height;
        capsule.center = Vector3.up * height / 2f;
        prefab.AddComponent<ZSyncTransform>().m_syncBodyVelocity = true;
        prefab.AddComponent<ZSyncAnimation>();
        Character character = prefab.AddComponent<Character>();
        character.m_name = "$enemy_" + name.ToLowerInvariant();
        character.m_health = health;
        prefab.AddComponent<MonsterAI>();
        Tameable tame = prefab.AddComponent<Tameable>();
        // The lox carries a saddle that a player can ride in.
        if (name == "Lox") tame.m_saddle = Child(prefab, "saddle", Vector3.up * height).AddComponent<Sadle>();
        // The body is drawn skinned, as animals are; without bones it keeps the box's shape.
        GameObject visual = Body(prefab, "Visual", capsule.center, new Vector3(radius * 2f, height, radius * 3f), name.ToLowerInvariant());
        SkinnedMeshRenderer skin = visual.AddComponent<SkinnedMeshRenderer>();
        skin.sharedMesh = visual.GetComponent<MeshFilter>().sharedMesh;
        skin.sharedMaterial = visual.GetComponent<MeshRenderer>().sharedMaterial;
        foreach (Component box in new Component[] { visual.GetComponent<Collider>(), visual.GetComponent<MeshRenderer>(), visual.GetComponent<MeshFilter>() })
            UnityEngine.Object.DestroyImmediate(box);
        if (grown) { prefab.AddComponent<Growup>().m_grownPrefab = grown; return prefab; }
        prefab.AddComponent<Procreation>();
        return prefab;
    }

    /// <summary>The pieces the mod copies for comfort, light, cargo props, cages and glass.</summary>
    private static IEnumerable<GameObject> Decor()
    {
        GameObject chair = Prefab("piece_chair03", "piece");
        Buildable(chair, "$piece_chair03", 3, Piece.ComfortGroup.Chair);
        Body(chair, "seat", Vector3.up * 0.25f, new Vector3(0.7f, 0.5f, 0.7f), "darkwood");
        Chair seat = chair.AddComponent<Chair>();
        seat.m_name = "$piece_chair03";
        seat.m_attachPoint = Child(chair, "attach", Vector3.up * 0.5f).transform;
        yield return chair;
        foreach ((string name, int comfort, Piece.ComfortGroup group, Vector3 size, string material) in new[]
                 {
                     ("piece_table", 1, Piece.ComfortGroup.Table, new Vector3(2f, 1f, 1f), "wood_table"),
                     ("piece_banner01", 1, Piece.ComfortGroup.Banner, new Vector3(1f, 2f, 0.05f), "banner_cloth"),
                     ("rug_fur", 1, Piece.ComfortGroup.Carpet, new Vector3(2f, 0.02f, 3f), "rug_fur"),
                     ("wood_floor", 0, Piece.ComfortGroup.None, new Vector3(2f, 0.2f, 2f), "wood_floor"),
                     ("iron_grate", 0, Piece.ComfortGroup.None, new Vector3(1f, 1f, 0.05f), "iron_grate_metal"),
                     ("iron_wall_2x2", 0, Piece.ComfortGroup.None, new Vector3(2f, 2f, 0.1f), "iron_wall"),
                     ("crystal_wall_1x1", 0, Piece.ComfortGroup.None, new Vector3(1f, 1f, 0.1f), "crystal_window"),
                 })
        {
            GameObject prefab = Prefab(name, "piece");
            Buildable(prefab, "$" + name, comfort, group);
            Body(prefab, "model", Vector3.up * size.y / 2f, size, material);
            yield return prefab;
        }
        Paint("crystal_window").renderQueue = 3000;
        GameObject chest = Prefab("piece_chest_wood", "piece");
        Buildable(chest, "$piece_chestwood");
        Body(chest, "model", Vector3.up * 0.4f, new Vector3(1.2f, 0.8f, 0.8f), "chest_wood");
        chest.AddComponent<Container>().m_name = "$piece_chestwood";
        yield return chest;
        GameObject lantern = Prefab("dvergrprops_lantern_standing", "piece");
        Buildable(lantern, "$piece_dvergr_lantern");
        GameObject fixture = Body(lantern, "lantern", Vector3.up * 0.6f, new Vector3(0.3f, 1.2f, 0.3f), "dvergr_lantern");
        Paint("dvergr_lantern").SetColor("_EmissionColor", new Color(0.45f, 0.7f, 1f));
        Child(fixture, "Point Light", Vector3.up * 0.4f).AddComponent<Light>();
        yield return lantern;
        GameObject brazier = Prefab("piece_brazierceiling01", "piece");
        Buildable(brazier, "$piece_brazierceiling01", 1, Piece.ComfortGroup.Fire);
        Body(brazier, "bowl", Vector3.down * 0.3f, new Vector3(0.6f, 0.3f, 0.6f), "bronze_metal");
        Fireplace fire = brazier.AddComponent<Fireplace>();
        fire.m_enabledObjectHigh = Child(brazier, "_enabled_high", Vector3.down * 0.2f);
        Child(fire.m_enabledObjectHigh, "flames", Vector3.zero).AddComponent<ParticleSystem>();
        Child(fire.m_enabledObjectHigh, "smoke", Vector3.up).AddComponent<ParticleSystem>();
        yield return brazier;
    }

    private static IEnumerable<StatusEffect> StatusEffects()
    {
        StatusEffect harpooned = Effect<StatusEffect>("Harpooned");
        GameObject line = Prefab("fx_harpoon_line", "Default");
        line.AddComponent<LineRenderer>().sharedMaterial = Paint("harpoon_rope");
        line.AddComponent<LineConnect>();
        harpooned.m_startEffects.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = line } };
        yield return harpooned;
        yield return Effect<SE_Rested>("Rested");
        // Resting and warmth last a second past the last time the player was by the fire.
        SE_Cozy resting = Effect<SE_Cozy>("Resting");
        resting.m_ttl = 1f;
        yield return resting;
        StatusEffect fire = Effect<StatusEffect>("CampFire");
        fire.m_ttl = 1f;
        yield return fire;
    }

    private static T Effect<T>(string name) where T : StatusEffect, new()
    {
        T effect = new T();
        effect.name = name;
        return effect;
    }
}
