/*
 * Registers two buildable airships based on the Karve boat, plus a hidden alias prefab under the
 * "MA_Sokol" name, with their recipes, cargo sizes, hull health, icons and localized names. Awake
 * binds the config and applies Harmony patches, then defers piece creation until vanilla prefabs
 * exist. While connected, Update keeps every peer on the host's flight balance: the server
 * serializes its settings into one pipe-separated string, applies it and broadcasts it, and
 * clients poll for it until one arrives. Helper types measure the Karve hull in root space, choose
 * its wood material for the generated visuals, and destroy the assets those visuals own.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;

namespace ValheimAirships
{
    [BepInPlugin(Guid, "Valheim Airships", Version)]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "selrelia.valheimairships";
        public const string Version = "0.2.39";
        public const string PrefabName = "MA_Skitalets";
        internal static ManualLogSource Log;
        /// <summary>
        /// Key bindings are read from the local config only and are never part of the balance
        /// packet sent by the host.
        /// </summary>
        internal static ConfigEntry<KeyCode> BurnerKey, BunkerKey, AnchorKey, FuelKey, HoldCourseKey, HoldPositionKey, UpKey, DownKey;
        internal static ConfigEntry<KeyCode> ThrottleUpKey, ThrottleDownKey, LeftKey, RightKey;
        internal static ConfigEntry<double> UnknownAnimalMass;
        internal static ConfigEntry<bool> HideEmptyCages, ShowCargoIndicators, PlacementDiagnostics;
        internal static BepInEx.Configuration.ConfigEntry<BepInEx.Configuration.KeyboardShortcut> AnimalTransportKey;
        /// <summary>
        /// Animal mass in kg that is actually in effect. It starts at 150 and is replaced only when
        /// ApplyBalance accepts a packet, so clients use the host's UnknownMass value rather than
        /// their own.
        /// </summary>
        internal static double AnimalMass = 150;
        /// <summary>
        /// True only while this peer has an accepted balance: on the server once a packet has
        /// applied, and on a client once the host's packet has arrived.
        /// </summary>
        internal static bool BalanceReady;
        /// <summary>
        /// The routed RPC instance the handlers were registered on. A change in this reference
        /// marks a new session and resets the fields below.
        /// </summary>
        private ZRoutedRpc routed;
        private bool receivedBalance;
        /// <summary>
        /// Time.time after which a client may send its next balance request. Zero means a request
        /// goes out on the first Update.
        /// </summary>
        private float requestAt;
        private string lastBalance;
        /// <summary>
        /// The last host string that failed to parse. It is kept so that a bad config is not
        /// re-parsed and re-logged every frame.
        /// </summary>
        private string rejectedBalance;
        private Harmony harmony;
        private readonly List<Sprite> buildIcons = new List<Sprite>(2);

        private void Awake()
        {
            Log = Logger;
            // Any failure in setup disables the mod: the catch undoes any Harmony patches already
            // applied and logs the error, so the game never runs half-patched.
            try
            {
                BurnerKey = Config.Bind("Controls", "BurnerKey", KeyCode.F8, "Toggle the burner while at the helm. Unity KeyCode name, for example F8 or G. Local keyboard preference.");
                BunkerKey = Config.Bind("Controls", "BunkerKey", KeyCode.F9, "Open the separate fuel bunker while aboard.");
                AnchorKey = Config.Bind("Controls", "AnchorKey", KeyCode.H, "Raise/lower anchor at the helm.");
                FuelKey = Config.Bind("Controls", "FuelKey", KeyCode.J, "Preferred bunker fuel.");
                HoldCourseKey = Config.Bind("Controls", "HoldCourseKey", KeyCode.F6, "Hold course and height after leaving helm.");
                HoldPositionKey = Config.Bind("Controls", "HoldPositionKey", KeyCode.F7, "Hold world position, with extra fuel cost.");
                UpKey = Config.Bind("Controls", "UpKey", KeyCode.PageUp, "Ascend.");
                DownKey = Config.Bind("Controls", "DownKey", KeyCode.PageDown, "Descend.");
                ThrottleUpKey = Config.Bind("Controls", "ThrottleUpKey", KeyCode.W, "Increase throttle by 25%.");
                ThrottleDownKey = Config.Bind("Controls", "ThrottleDownKey", KeyCode.S, "Decrease throttle by 25%.");
                LeftKey = Config.Bind("Controls", "LeftKey", KeyCode.A, "Turn left.");
                RightKey = Config.Bind("Controls", "RightKey", KeyCode.D, "Turn right.");
                // The marker defaults to false. Each ship definition's Bind receives true only on
                // launches where the marker is still unset, and the marker is then saved as true.
                ConfigEntry<bool> cruiseMigrated = Config.Bind("Migration", "CruiseSpeed037", false,
                    "Internal marker for the one-time update of the previous default coal speeds.");
                AirshipDefinition.Strannik.Bind(Config, !cruiseMigrated.Value);
                AirshipDefinition.Caravan.Bind(Config, !cruiseMigrated.Value);
                cruiseMigrated.Value = true;                UnknownAnimalMass = Config.Bind("Animals", "UnknownMass", 150.0,
                    new ConfigDescription("Host mass for unknown tamed creatures in kg.", new AcceptableValueRange<double>(1, 100000)));
                HideEmptyCages = Config.Bind("Animals", "HideEmptyCages", true,
                    "Hide empty animal cages. An occupied cage stays visible. Local visual preference.");
                AnimalTransportKey = Config.Bind("Animals", "TransportKey", new BepInEx.Configuration.KeyboardShortcut(KeyCode.R, KeyCode.LeftShift),
                    "At the Caravan helm: load/release the large cage. Hold Alt as well for the small cage. Nearby tamed animals only; release requires stopped ship and clear land.");
                ShowCargoIndicators = Config.Bind("Visuals", "ShowCargoIndicators", true,
                    "Show native crates, chests and barrels as the Caravan's shared cargo fills. These access the existing hold and do not add inventories.");
                PlacementDiagnostics = Config.Bind("Diagnostics", "Placement", false,
                    "Log failed airship placement attempts and their checks. Restart the game after changing this setting.");
                // The adapter is checked before PatchAll. A failure here throws before any patch
                // is applied.
                GameAccess.ValidateAdapter();
                harmony = new Harmony(Guid);
                harmony.PatchAll(typeof(Plugin).Assembly);
                CustomLocalization loc = LocalizationManager.Instance.GetLocalization(); string lang = "Russian";
                loc.AddTranslation(ref lang, new Dictionary<string,string> { { "ma_skitalets", "Скиталец" }, { "ma_skitalets_desc", "Гондола 7,55×2,4 м, посадочная лестница и якорь. Один двигатель, груз 3×3, бункер на 80 предметов. Кузница 2." }, { "ma_caravan", "Караван" }, { "ma_caravan_desc", "Два баллона и два двигателя, застеклённая рубка, грузовой кран, лестница и якорь. Склад на 27 ячеек, бункер на 120 предметов. Кузница 3." }, { "ma_placement_forge", "Для постройки нужна кузница уровня $1 в зоне её действия." }, { "ma_placement_support", "Под дирижаблем нужна прочная площадка или поверхность воды." } });
                lang = "English"; loc.AddTranslation(ref lang, new Dictionary<string,string> { { "ma_skitalets", "Skitalets" }, { "ma_skitalets_desc", "7.55x2.4 m gondola, boarding ladder and anchor. One engine, 3x3 cargo, 80-item bunker. Forge 2." }, { "ma_caravan", "Caravan" }, { "ma_caravan_desc", "Twin envelopes and engines, glazed cabin, cargo crane, boarding ladder and anchor. 27 cargo slots, 120-item bunker. Forge 3." }, { "ma_placement_forge", "Build within range of a level $1 forge." }, { "ma_placement_support", "Place the airship on solid ground, a platform, or the water surface." } });
                // Pieces are cloned from vanilla prefabs, so creation waits for this event rather
                // than happening in Awake.
                PrefabManager.OnVanillaPrefabsAvailable += RegisterShip;
                // These test components are attached only when the matching flag is on the game's
                // command line.
                if (Array.IndexOf(Environment.GetCommandLineArgs(), "-airships-smoke-test") >= 0)
                    gameObject.AddComponent<LocalSmokeChecks>();
                if (Array.IndexOf(Environment.GetCommandLineArgs(), "-airships-qa-autostart") >= 0)
                    gameObject.AddComponent<LocalQaAutostart>();
                Log.LogInfo("Valheim Airships loaded. Game API signatures verified.");
            }
            catch (Exception ex) { if (harmony != null) harmony.UnpatchSelf(); Log.LogError("Airships disabled: incompatible game API. " + ex); }
        }
        /// <summary>
        /// Runs once: on success or failure it unsubscribes itself. If the Skitalets registration
        /// throws, the Caravan and the alias are skipped.
        /// </summary>
        private void RegisterShip()
        {
            try
            {
                Register(AirshipDefinition.Strannik);
                // The alias is cloned from the finished Caravan prefab, so it must come after the
                // Caravan has been registered.
                RegisterLegacyPrefab(Register(AirshipDefinition.Caravan));
                PrefabManager.OnVanillaPrefabsAvailable -= RegisterShip;
                // Graphics work is skipped when there is no graphics device, as on a headless
                // server.
                if (SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null) StartCoroutine(AirshipModels.WarmCaravan());
                Log.LogInfo("Registered Skitalets and Caravan with the legacy MA_Sokol alias for saved ships.");
            }
            catch (Exception ex) { PrefabManager.OnVanillaPrefabsAvailable -= RegisterShip; Log.LogError("Airship registration failed. " + ex); }
        }
        /// <summary>
        /// Builds a Hammer piece cloned from the Karve and returns its prefab. Both throws, for a
        /// missing container or a rejected AddPiece, reach RegisterShip's catch.
        /// </summary>
        private GameObject Register(AirshipDefinition definition)
        {
            bool large = definition.Large;
            string name = large ? "ma_caravan" : "ma_skitalets";
            PieceConfig cfg = new PieceConfig { Name = "$" + name, Description = "$" + name + "_desc", PieceTable = "Hammer", Category = "Airships", CraftingStation = "forge" };
            if (SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null)
            {
                // A null icon leaves the PieceConfig without an icon, and registration still goes
                // ahead.
                Sprite icon = LoadBuildIcon(large ? "caravan" : "skitalets");
                if (icon) cfg.Icon = icon;
            }
            // Recipe by size. The Caravan needs FineWood 80, ElderBark 60, Iron 30, BlackMetal 40,
            // LinenThread 40, LoxPelt 12 and SurtlingCore 10. The Skitalets needs Wood 60,
            // ElderBark 80, Iron 40, DeerHide 30, LeatherScraps 20 and SurtlingCore 6.
            cfg.AddRequirement(large ? "FineWood" : "Wood", large ? 80 : 60, true);
            cfg.AddRequirement("ElderBark", large ? 60 : 80, true);
            cfg.AddRequirement("Iron", large ? 30 : 40, true);
            if (large) { cfg.AddRequirement("BlackMetal", 40, true); cfg.AddRequirement("LinenThread", 40, true); cfg.AddRequirement("LoxPelt", 12, true); }
            else { cfg.AddRequirement("DeerHide", 30, true); cfg.AddRequirement("LeatherScraps", 20, true); }
            cfg.AddRequirement("SurtlingCore", large ? 10 : 6, true);
            CustomPiece piece = new CustomPiece(definition.Prefab, "Karve", cfg);
            GameObject prefab = piece.PiecePrefab;
            // The inactive-inclusive search finds the Karve's storage even on disabled children.
            // The grid is then resized to the definition's columns and rows through GameAccess.
            Container karveContainer = prefab.GetComponentInChildren<Container>(true);
            if (!karveContainer) throw new InvalidOperationException("Karve cargo container not found");
            GameAccess.Write(karveContainer, "m_width", definition.CargoColumns);
            GameAccess.Write(karveContainer, "m_height", definition.CargoRows);
            karveContainer.gameObject.AddComponent<AirshipCargoLayout>();
            WearNTear wnt = prefab.GetComponent<WearNTear>();
            // Hull health comes from the flight spec. Roof and support wear are switched on for
            // this piece.
            if (wnt) { GameAccess.Write(wnt, "m_health", (float)definition.Spec.HullHealth); GameAccess.Write(wnt, "m_noRoofWear", false); GameAccess.Write(wnt, "m_noSupportWear", false); }
            Piece placementPiece = prefab.GetComponent<Piece>();
            if (placementPiece)
            {
                // Both water flags are cleared so the piece is not limited to water placement. The
                // two target fields are written only if this game build has them.
                placementPiece.m_waterPiece = false; placementPiece.m_noInWater = false;
                SetFieldIfPresent(placementPiece, "m_primaryTarget", false); SetFieldIfPresent(placementPiece, "m_randomTarget", false);
            }
            prefab.AddComponent<SkitaletsController>();
            AirshipGeometry.PreparePrefab(prefab, definition);
            if (!PieceManager.Instance.AddPiece(piece)) throw new InvalidOperationException("Could not register airship piece: " + definition.Prefab);
            return prefab;
        }
        /// <summary>
        /// Loads an embedded PNG named "ValheimAirships.Icons.&lt;ship&gt;.png". It returns null
        /// and logs a warning if the resource is missing, cannot be decoded, or is not exactly 256
        /// by 256.
        /// </summary>
        private Sprite LoadBuildIcon(string ship)
        {
            Texture2D texture = null;
            try
            {
                using (Stream stream = typeof(Plugin).Assembly.GetManifestResourceStream("ValheimAirships.Icons." + ship + ".png"))
                using (MemoryStream memory = new MemoryStream())
                {
                    if (stream == null) throw new FileNotFoundException("Missing build icon", ship);
                    stream.CopyTo(memory);
                    // The 2x2 size is a placeholder, because LoadImage resizes the texture to the
                    // PNG's own dimensions.
                    texture = new Texture2D(2, 2, TextureFormat.RGBA32, false)
                    {
                        name = "MA_" + ship + "_icon_texture",
                        wrapMode = TextureWrapMode.Clamp,
                        filterMode = FilterMode.Bilinear
                    };
                    // The second argument of LoadImage marks the texture non-readable after
                    // upload, which frees its CPU copy.
                    if (!texture.LoadImage(memory.ToArray(), true) || texture.width != 256 || texture.height != 256)
                        throw new InvalidDataException("Expected a 256 × 256 PNG build icon");
                }
                // The full 256x256 rect, a centred pivot and 100 pixels per unit. The sprite is
                // stored in buildIcons so OnDestroy can destroy it along with its texture.
                Sprite icon = Sprite.Create(texture, new Rect(0, 0, 256, 256), Vector2.one * 0.5f, 100f, 0, SpriteMeshType.FullRect);
                icon.name = "MA_" + ship + "_build_icon";
                buildIcons.Add(icon);
                return icon;
            }
            catch (Exception exception)
            {
                // A texture created before the failure is destroyed here, so a rejected icon
                // leaves no texture behind.
                if (texture) UnityEngine.Object.Destroy(texture);
                Log.LogWarning("Unable to load the build icon for " + ship + ": " + exception.Message);
                return null;
            }
        }

        /// <summary>
        /// Clones the Caravan as a disabled piece named "MA_Sokol" so that saved objects under that
        /// name still resolve to a prefab. Its eight recipe entries pair by index with the amounts
        /// array.
        /// </summary>
        private static void RegisterLegacyPrefab(GameObject caravan)
        {
            GameObject legacyPrefab = PrefabManager.Instance.CreateClonedPrefab("MA_Sokol", caravan);
            Piece legacyPiece = legacyPrefab.GetComponent<Piece>();
            if (!legacyPiece) throw new InvalidOperationException("Legacy airship Piece component missing");
            // Disabling the piece is meant to keep it off the build menu, but the flag is set only
            // when the field exists in this game build.
            SetFieldIfPresent(legacyPiece, "m_enabled", false);
            GameObject forge = PrefabManager.Instance.GetPrefab("forge");
            CraftingStation station = forge ? forge.GetComponent<CraftingStation>() : null;
            if (!station) throw new InvalidOperationException("Legacy airship forge missing");
            legacyPiece.m_craftingStation = station;
            string[] names = { "FineWood", "ElderBark", "Iron", "DeerHide", "Silver", "WolfPelt", "FreezeGland", "SurtlingCore" };
            int[] amounts = {80, 60, 30, 40, 40, 12, 10, 10};
            legacyPiece.m_resources = new Piece.Requirement[names.Length];
            for (int i = 0; i < names.Length; i++)
            {
                GameObject resource = PrefabManager.Instance.GetPrefab(names[i]);
                ItemDrop item = resource ? resource.GetComponent<ItemDrop>() : null;
                // Every resource must resolve to an ItemDrop. One missing name aborts the alias
                // with an exception.
                if (!item) throw new InvalidOperationException("Legacy airship resource missing: " + names[i]);
                legacyPiece.m_resources[i] = new Piece.Requirement { m_resItem = item, m_amount = amounts[i], m_recover = true };
            }
            PrefabManager.Instance.AddPrefab(new CustomPrefab(legacyPrefab, false));
            // The lookup must return this exact clone. Any other object under the name means the
            // alias did not take effect.
            if (PrefabManager.Instance.GetPrefab("MA_Sokol") != legacyPrefab)
                throw new InvalidOperationException("Could not register legacy airship prefab");
        }
        /// <summary>
        /// Without a network or RPC router there is no session, so readiness drops and nothing else
        /// runs.
        /// </summary>
        private void Update()
        {
            if (!ZNet.instance || ZRoutedRpc.instance == null) { BalanceReady = false; return; }
            // A new router arrives with each session. Handlers are registered before any invoke on
            // it, and the per-session state is cleared so old host data is not reused.
            if (routed != ZRoutedRpc.instance)
            {
                routed = ZRoutedRpc.instance; receivedBalance = false; requestAt = 0; lastBalance = rejectedBalance = null;
                routed.Register("MA_RequestBalance", new Action<long>(OnBalanceRequest));
                routed.Register<string>("MA_HostBalance", new Action<long, string>(OnHostBalance));
            }
            if (ZNet.instance.IsServer())
            {
                // Packet format: Skitalets settings, Caravan settings and animal mass, joined by
                // '|'. Mass uses round-trip "R" formatting with the invariant culture so it parses
                // to the same double on every peer.
                string data = AirshipDefinition.Strannik.ReadHostSettings() + "|" + AirshipDefinition.Caravan.ReadHostSettings() + "|" + UnknownAnimalMass.Value.ToString("R", CultureInfo.InvariantCulture);
                if (data != lastBalance)
                {
                    // The unchanged bad string is not re-parsed. Readiness stays true only if an
                    // earlier string was accepted, and that earlier balance remains in effect.
                    if (data == rejectedBalance) { BalanceReady = lastBalance != null; return; }
                    try { ApplyBalance(data); lastBalance = data; rejectedBalance = null; }
                    catch (Exception ex) { rejectedBalance = data; BalanceReady = lastBalance != null; Log.LogError("Invalid host configuration; keeping last accepted balance. " + ex.Message); return; }
                    // Broadcast happens only when the string has changed and parsed. Peers that
                    // join later get it through OnBalanceRequest instead.
                    routed.InvokeRoutedRPC(ZRoutedRpc.Everybody, "MA_HostBalance", data);
                }
                BalanceReady = true;
            }
            else
            {
                BalanceReady = receivedBalance;
                // Clients ask at most once every 5 seconds until a valid host packet is applied.
                // After that they rely on the host's broadcasts.
                if (!receivedBalance && Time.time >= requestAt) { routed.InvokeRoutedRPC("MA_RequestBalance"); requestAt = Time.time + 5; }
            }
        }
        /// <summary>
        /// A server with no accepted balance yet stays silent, and the client retries after 5
        /// seconds.
        /// </summary>
        private void OnBalanceRequest(long sender) { if (ZNet.instance && ZNet.instance.IsServer() && lastBalance != null) routed.InvokeRoutedRPC(sender, "MA_HostBalance", lastBalance); }
        private void OnHostBalance(long sender, string data)
        {
            // Packets from any peer other than the server are ignored, so only the host can change
            // the balance. The server itself never applies this RPC.
            if (!ZNet.instance || ZNet.instance.IsServer()) return;
            long server = Convert.ToInt64(GameAccess.Call(routed, "GetServerPeerID"));
            if (sender != server) return;
            // A packet that fails to parse leaves receivedBalance as it was. A client that has
            // never been accepted keeps polling.
            try { ApplyBalance(data); receivedBalance = true; BalanceReady = true; } catch (Exception ex) { Log.LogError("Invalid host balance: " + ex.Message); }
        }
        /// <summary>
        /// Parses and validates the whole packet before applying any of it, so a bad packet throws
        /// with no settings changed. For example, "A|B|150" splits into three parts and sets the
        /// mass to 150. A mass of "0.5", a string longer than 4096 characters, or an extra '|' that
        /// yields four parts all throw.
        /// </summary>
        private static void ApplyBalance(string data)
        {
            if (data == null || data.Length > 4096) throw new ArgumentException("Balance packet too large");
            string[] parts = data.Split('|');
            if (parts.Length != 3) throw new ArgumentException("Balance packet incomplete");
            Airships.Core.FlightSpec skitalets = AirshipDefinition.Strannik.Parse(parts[0]), caravan = AirshipDefinition.Caravan.Parse(parts[1]);
            double mass = double.Parse(parts[2], CultureInfo.InvariantCulture);
            if (!Airships.Core.Rules.Finite(mass) || mass < 1 || mass > 100000) throw new ArgumentException("Invalid animal mass");
            AirshipDefinition.Strannik.Apply(skitalets); AirshipDefinition.Caravan.Apply(caravan);
            AnimalMass = mass;
        }
        private static void SetFieldIfPresent(object obj, string name, object value)
        {
            // Looks up the field on the object's runtime type and writes it only if it exists,
            // silently skipping fields this game build lacks.
            if (AccessTools.Field(obj.GetType(), name) != null) GameAccess.Write(obj, name, value);
        }
        private void OnDestroy()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterShip;
            if (harmony != null) harmony.UnpatchSelf();
            AirshipModels.ReleaseCache();
            AirshipCollision.ReleaseCache();
            // Both the sprite and the texture loaded for it are destroyed, because Unity does not
            // free a texture when the sprite using it is destroyed.
            foreach (Sprite icon in buildIcons) if (icon) { UnityEngine.Object.Destroy(icon.texture); UnityEngine.Object.Destroy(icon); }
            buildIcons.Clear();
        }
    }

    internal static class PrototypeVisuals
    {
        /// <summary>
        /// Returns axis-aligned bounds in the root's local space. For a BoxCollider, the eight
        /// corners of its local box go through the box's transform to world space and then into
        /// root space, so a rotated box is fully enclosed. Any other collider uses its world-space
        /// bounds.
        /// </summary>
        internal static Bounds HullBounds(Transform root, Collider hull)
        {
            BoxCollider box = hull as BoxCollider;
            Bounds world = box ? new Bounds(box.center, box.size) : hull.bounds;
            Func<Vector3, Vector3> local = point => root.InverseTransformPoint(box ? box.transform.TransformPoint(point) : point);
            Bounds result = new Bounds(local(world.center), Vector3.zero);
            // Each of x, y and z takes the values -1 and +1, giving the eight corners of the box.
            for (int x = -1; x <= 1; x += 2) for (int y = -1; y <= 1; y += 2) for (int z = -1; z <= 1; z += 2)
                result.Encapsulate(local(world.center + Vector3.Scale(world.extents, new Vector3(x, y, z))));
            return result;
        }

        internal static AirshipVisualRig Create(Transform root, Bounds hull, AirshipDefinition definition)
        {
            Material hullMaterial = FindHullMaterial(root);
            if (!hullMaterial) throw new InvalidOperationException("No loaded Karve material available");
            return AirshipModels.Create(root, hull, definition, hullMaterial);
        }

        /// <summary>
        /// Picks the highest-scoring material under the root. A renderer named "hull" with a
        /// material named "wood" scores 50. A name containing "sail" loses 50, and a render queue
        /// of 3000 or above, the transparent range, loses 100.
        /// </summary>
        internal static Material FindHullMaterial(Transform root)
        {
            Material result = null; int bestScore = int.MinValue;
            foreach (MeshRenderer renderer in root.GetComponentsInChildren<MeshRenderer>(true))
            foreach (Material material in renderer.sharedMaterials)
            {
                if (!material || !material.shader) continue;
                string name = (renderer.name + " " + material.name + " " + material.shader.name).ToLowerInvariant();
                int score = 0;
                if (name.Contains("hull")) score += 30;
                if (name.Contains("wood")) score += 20;
                if (name.Contains("piece")) score += 10;
                if (name.Contains("sail") || name.Contains("water") || name.Contains("foam")) score -= 50;
                if (material.renderQueue >= 3000) score -= 100;
                // The first material found is always taken. Later ones replace it only on a
                // strictly higher score, so ties keep the earlier one. The result is null only
                // when no renderer has a valid material and shader.
                if (result == null || score > bestScore) { result = material; bestScore = score; }
            }
            return result;
        }

        /// <summary>
        /// Destroys the assets owned by the "MA_PrototypeVisuals" child but leaves the child object
        /// itself in place.
        /// </summary>
        internal static void Release(Transform root)
        {
            Transform visuals = root.Find("MA_PrototypeVisuals");
            if (!visuals) return;
            PrototypeVisualResources resources = visuals.GetComponent<PrototypeVisualResources>();
            if (resources) resources.Release();
        }

        internal static void Discard(Transform root)
        {
            Transform visuals = root.Find("MA_PrototypeVisuals");
            if (!visuals) return;
            // Destroy is deferred to the end of the frame, so the object is also deactivated to
            // hide it at once.
            Release(root);
            visuals.gameObject.SetActive(false);
            UnityEngine.Object.Destroy(visuals.gameObject);
        }
    }

    /// <summary>
    /// Tracks assets created for the visuals and destroys them together when released or when this
    /// component is destroyed.
    /// </summary>
    internal sealed class PrototypeVisualResources : MonoBehaviour
    {
        private readonly List<UnityEngine.Object> owned = new List<UnityEngine.Object>();
        /// <summary>
        /// Returns its argument so that creation and registration can happen in one expression.
        /// </summary>
        internal T Own<T>(T asset) where T : UnityEngine.Object { owned.Add(asset); return asset; }
        internal void Release()
        {
            // Assets already destroyed are skipped. Clearing the list afterwards makes a second
            // Release, such as the one from OnDestroy, do nothing.
            foreach (UnityEngine.Object asset in owned) if (asset) UnityEngine.Object.Destroy(asset);
            owned.Clear();
        }
        private void OnDestroy() => Release();
    }
}
