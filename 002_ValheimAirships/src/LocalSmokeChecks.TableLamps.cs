/*
 * Checks that the caravan airship's eight tabletop lamps replaced the old lantern enclosures, and
 * declares the record and snapshot types used by other smoke checks. AuditedFormerTableFaces loads
 * the embedded caravan model for one LOD, walks fixed triangle ranges of its Rigging part, assigns
 * each triangle to the nearest of eight deck centres and returns one key set per deck.
 * CheckTableLamps is a coroutine that compares those sets with the triangles of the live Rigging
 * meshes for both LODs. It then requires one fixture per deck near that deck's table base, logs
 * each deck and reports a single pass or fail through Check. The remaining nested classes only
 * hold captured values.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Airships.Core;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Extensions;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

namespace ValheimAirships;
sealed partial class LocalSmokeChecks : MonoBehaviour
{
    /// <summary>
    /// F5 with the invariant culture prints five decimals with a dot in every locale; an unmatched
    /// deck passes infinity here and prints the invariant infinity symbol.
    /// </summary>
    static string TableNumber(float value) => value.ToString("F5", CultureInfo.InvariantCulture);
    /// <summary>
    /// Packs three vertex indices into one 64-bit key: a sits above bit 36, b in bits 18–35 and c
    /// in bits 0–17. Keys are distinct only while each index is below 2^18 (262144). Order matters,
    /// so (1,2,3) and (2,3,1) give different keys. Example: (1,2,3) gives 2^36 + 2·2^18 + 3 =
    /// 68720001027.
    /// </summary>
    static ulong TableTriangleKey(int a, int b, int c) => ((ulong)(uint)a << 36)
        | ((ulong)(uint)b << 18) | (uint)c;

    /// <summary>
    /// Builds per-deck sets of the audited enclosure faces for one LOD, or throws when the embedded
    /// source no longer fits the audit.
    /// </summary>
    static HashSet<ulong>[] AuditedFormerTableFaces(int lod)
    {
        // Nine half-open [start, end) triangle ranges per LOD. For LOD0 the first spans 736
        // triangles and the other eight span 426 each (736 + 8·426 = 4144). The LOD1 spans add up
        // to 1090.
        var ranges = lod == 0
            ? new[,] { { 27668, 28404 }, { 28540, 28966 }, { 29102, 29528 },
                { 29664, 30090 }, { 30226, 30652 }, { 30788, 31214 },
                { 31350, 31776 }, { 31912, 32338 }, { 32474, 32900 } }
            : new[,] { { 9620, 9818 }, { 9858, 9984 }, { 10024, 10118 },
                { 10158, 10284 }, { 10324, 10450 }, { 10490, 10604 },
                { 10644, 10762 }, { 10802, 10896 }, { 10936, 11030 } };
        ModelData source;
        // Picks "caravan.vamesh" for LOD0 and "caravan_lod1.vamesh" otherwise; the using block
        // disposes the stream once the model is read.
        using (var stream = typeof(Plugin).Assembly.GetManifestResourceStream(
            "ValheimAirships.Models.caravan" + (lod == 0 ? "" : "_lod1") + ".vamesh"))
            source = ModelData.Read(stream);
        // Single throws unless exactly one part is named Rigging; CheckTableLamps catches that and
        // logs it.
        var rigging = source.Parts.Single(part => part.Name == "Rigging");
        var decks = Enumerable.Range(0, 8).Select(_ => new HashSet<ulong>()).ToArray();
        int count = 0;
        for (int range = 0; range < ranges.GetLength(0); range++)
            for (int triangle = ranges[range, 0]; triangle < ranges[range, 1]; triangle++)
            {
                // Triangles are stored as three consecutive entries in the flat index list, so
                // triangle t starts at 3t.
                int offset = triangle * 3;
                int a = rigging.Indices[offset], b = rigging.Indices[offset + 1], c = rigging.Indices[offset + 2];
                var va = rigging.Vertices[a]; var vb = rigging.Vertices[b]; var vc = rigging.Vertices[c];
                // Height is dropped (y = 0), so the deck match uses only the horizontal position;
                // the deck centre gets the same treatment below.
                var centroid = new Vector3((va.X + vb.X + vc.X) / 3f, 0f, (va.Z + vb.Z + vc.Z) / 3f);
                // Nearest centre by squared distance; the strict comparison keeps the lower deck
                // index on a tie.
                int deck = 0; float best = float.PositiveInfinity;
                for (int i = 0; i < 8; i++)
                {
                    var center = AirshipLampMount.CaravanDeckCenters[i]; center.y = 0f;
                    float d = (center - centroid).sqrMagnitude;
                    if (d < best) { deck = i; best = d; }
                }
                // Throws when the nearest centre is more than 0.25 units away (compared squared,
                // 0.0625), or when that deck's set already holds the same key. A repeat is
                // detected only within the deck it maps to.
                if (best > 0.25f * 0.25f || !decks[deck].Add(TableTriangleKey(a, b, c)))
                    throw new InvalidOperationException("Audited old lantern enclosure identity no longer matches the source");
                count++;
            }
        // The totals must equal the range sums above (4144 or 1090), and every deck must hold at
        // least 100 faces.
        if (count != (lod == 0 ? 4144 : 1090) || decks.Any(set => set.Count < 100))
            throw new InvalidOperationException("Incomplete prior lantern enclosure coverage");
        return decks;
    }

    /// <summary>
    /// Reads the rendered high and low Rigging meshes (readable only under the smoke flag) and
    /// requires that none of each deck's audited former enclosure faces is still drawn, and that
    /// each of the eight decks carries exactly one native tabletop lamp standing on its own centre.
    /// </summary>
    IEnumerator CheckTableLamps(AirshipVisualRig rig, AirshipDefinition definition)
    {
        // The true argument includes inactive children, so hidden mounts are still counted.
        var tables = rig.GetComponentsInChildren<AirshipLampMount>(true).Where(m => m.TabletopFixture).ToArray();
        Transform root = rig.transform.Find("MA_Rigging");
        // Both arrays are indexed [lod, deck]; former holds audited set sizes for the log,
        // rendered holds matches still drawn.
        var former = new int[2, 8];
        var rendered = new int[2, 8];
        bool complete = true;
        for (int lod = 0; lod < 2; lod++)
        {
            // Each audit reads a whole embedded model, so each LOD gets a frame of its own.
            yield return null;
            // The LOD1 mesh is looked up under MA_Rigging; the Unity null checks let a missing
            // object fall through to a null mesh.
            Transform target = lod == 0 ? root : (root ? root.Find("MA_LOD1_Rigging") : null);
            MeshFilter filter = target ? target.GetComponent<MeshFilter>() : null;
            Mesh mesh = filter ? filter.sharedMesh : null;
            HashSet<ulong>[] faces = null;
            // The audit runs only on a readable mesh. Exceptions are logged and not rethrown, so
            // the other LOD is still checked.
            try { if (mesh && mesh.isReadable) faces = AuditedFormerTableFaces(lod); }
            catch (Exception exception) { Plugin.Log.LogWarning("LOCAL QA TABLE LAMPS audit error lod=" + lod + ": " + exception.Message); }
            // A skipped LOD leaves its rendered counts at zero, which the per-deck test cannot
            // catch; clearing complete makes the final check fail instead.
            if (faces == null) { complete = false; continue; }
            // Mesh.triangles returns the indices of all submeshes in one array, three entries per
            // triangle.
            int[] triangles = mesh.triangles;
            // Rendered triangles keep their source vertex indices and winding, so a former face
            // still drawn has the same key.
            for (int i = 0; i < triangles.Length; i += 3)
            {
                ulong key = TableTriangleKey(triangles[i], triangles[i + 1], triangles[i + 2]);
                // Each rendered triangle is looked up in all eight deck sets and increments every
                // deck that holds its key.
                for (int deck = 0; deck < 8; deck++) if (faces[deck].Contains(key)) rendered[lod, deck]++;
            }
            for (int deck = 0; deck < 8; deck++) former[lod, deck] = faces[deck].Count;
        }
        // Starts true only with exactly eight tabletop mounts; each deck below can only turn it
        // false.
        bool standing = tables.Length == 8;
        for (int deck = 0; deck < 8; deck++)
        {
            // A deck needs exactly one mount with its index and a Fixture; zero or several give an
            // infinite distance, which fails the deck.
            var lamps = tables.Where(m => m.TableIndex == deck && m.Fixture).ToArray();
            // The native base sits 24 mm below the pad centre, sunk into the retained iron pad.
            float distance = lamps.Length == 1 ? Vector3.Distance(rig.transform.InverseTransformPoint(lamps[0].Fixture.position),
                AirshipLampMount.CaravanTableBase(deck)) : float.PositiveInfinity;
            // The distance is measured in rig-local space against CaravanTableBase and must be
            // under 0.03. Both LODs must draw none of the deck's audited faces. The loop does not
            // stop on failure, so every deck is logged.
            standing &= distance < 0.03f && rendered[0, deck] == 0 && rendered[1, deck] == 0;
            // Face counts print as LOD0/LOD1.
            Plugin.Log.LogInfo("LOCAL QA TABLE LAMP deck=" + deck + "; lamps=" + lamps.Length + "; baseDistance=" +
                TableNumber(distance) + "; formerFaces=" + former[0, deck] + "/" + former[1, deck] +
                "; renderedFormerFaces=" + rendered[0, deck] + "/" + rendered[1, deck]);
        }
        Check(complete && standing, definition.Name +
            " eight native tabletop lamps stand on their deck pads and no former lantern enclosure face is rendered in either LOD");
    }
    /// <summary>
    /// Snapshot of a creature's identity, taken from its ZDO and Character, for comparison after an
    /// operation.
    /// </summary>
    sealed class QaAnimalIdentity
    {
        internal ZDOID Id;
        internal int Level;
        internal float Health;
        internal string Name;
        internal long Feeding;
        internal bool Tamed;

        internal static QaAnimalIdentity Read(Character animal)
        {
            // Read assumes a ZNetView with a ZDO on the creature.
            var zdo = animal.GetComponent<ZNetView>().GetZDO();
            return new QaAnimalIdentity
            {
                Id = zdo.m_uid, Level = animal.GetLevel(), Health = animal.GetHealth(),
                Name = zdo.GetString(ZDOVars.s_tamedName, ""),
                Feeding = zdo.GetLong(ZDOVars.s_tameLastFeeding, 0), Tamed = animal.IsTamed()
            };
        }

        /// <summary>
        /// False for a destroyed or null creature. Each comparison calls Read again. Health must
        /// match within 0.02 unless exactHealth is false, which ignores health entirely.
        /// </summary>
        internal bool Same(Character animal, bool exactHealth = true) =>
            animal && Id == Read(animal).Id && Level == Read(animal).Level && Name == Read(animal).Name
                && Feeding == Read(animal).Feeding && Tamed == Read(animal).Tamed &&
                    (!exactHealth || Mathf.Abs(Health - Read(animal).Health) < 0.02f);
    }

    /// <summary>
    /// Holds a Procreation component with two timing floats, invoke and restore flags, known child
    /// ids, a parent id, pregnancy and love values, and an offspring prefab name.
    /// </summary>
    sealed class QaAnimalBreedingFixture
    {
        internal Procreation Component; internal float Duration, Interval;
        internal bool WasInvoking, Restored;
        internal readonly HashSet<ZDOID> KnownChildren = new();
        internal ZDOID ParentId; internal long Pregnancy; internal int Love;
        internal string OffspringPrefab;
    }

    /// <summary>
    /// Serializable record for one animal photo: pose, cage and cargo visibility, and an embedded
    /// capture frame.
    /// </summary>
    [Serializable]
    sealed class QaAnimalPhoto
    {
        public string version = "0.2.39"; public string scope = "native single-player QA; no manual keyboard or multiplayer claim";
        public string state, utc; public LightingCaptureFrame image;
        public bool wellOpen; public int visibleCages, visibleCargoProps;
        public float cargoFillRatio;
        public string animalUid, animalName; public Vector3 animalPosition, animalScale, nativeAnimalScale;
    }
    /// <summary>
    /// Holds a status effect with its Duration and Ttl values.
    /// </summary>
    sealed class CabinParkedEffect { internal StatusEffect Effect; internal float Duration, Ttl; }

    [Serializable]
    sealed class CabinComfortPhoto
    {
        public string version = "0.2.39"; public string scope = "native single-player QA; no keyboard or multiplayer claim";
        public string utc, state; public LightingCaptureFrame image;
        public string[] sourcePrefabs; public int comfort; public bool shelter, warm, resting, rested;
    }
    [Serializable]
    sealed class AccessHudFrame
    {
        public string version = "0.2.39";
        public string kind = "controlled AirshipReadings display probe; no flight or keyboard claim";
        public string utc, file; public int side, unityFrame, screenWidth, screenHeight, width, height, cropX, cropY;
        public float wheelDelta, hubDrift, fill;
        public bool clockwise, arcVisible, gpuUvStartsAtTop, readbackRowsFlipped;
    }
    [Serializable]
    sealed class CraneLiftCapture
    {
        public string version = "0.2.39";
        public string state;
        public float travel;
        public Vector3 playerPosition;
        public bool attached, nativeGroundOnBox;
        public LightingCaptureFrame frame;
    }
    /// <summary>
    /// Keyed by the source sail object; each state lists the component clones created for it.
    /// </summary>
    readonly Dictionary<GameObject, LegacySailState> legacySailStates = new();

    sealed class LegacySailEntry
    {
        internal Component Source, Clone; internal bool SourceEnabled, SourceForcedHidden;
        internal string Path;
    }
    sealed class LegacySailState
    {
        internal GameObject Source;
        internal readonly List<LegacySailEntry> Entries = new();
    }

    [Serializable]
    sealed class LightingCaptureQuality
    {
        public int level, pixelLights, antiAliasing, vSync;
        public float shadowDistance, lodBias;
        public string shadows, shadowResolution;

        /// <summary>
        /// Captures the current QualitySettings; enum values are stored as their names.
        /// </summary>
        internal static LightingCaptureQuality Read() => new LightingCaptureQuality
        {
            level = QualitySettings.GetQualityLevel(),
            pixelLights = QualitySettings.pixelLightCount,
            antiAliasing = QualitySettings.antiAliasing,
            vSync = QualitySettings.vSyncCount,
            shadowDistance = QualitySettings.shadowDistance,
            lodBias = QualitySettings.lodBias,
            shadows = QualitySettings.shadows.ToString(),
            shadowResolution = QualitySettings.shadowResolution.ToString()
        };

        /// <summary>
        /// False for null. Floats are compared exactly, so any changed setting counts as a
        /// difference.
        /// </summary>
        internal bool SameValues(LightingCaptureQuality other) => other != null
            && level == other.level && pixelLights == other.pixelLights
            && antiAliasing == other.antiAliasing && vSync == other.vSync
            && shadowDistance == other.shadowDistance && lodBias == other.lodBias
            && shadows == other.shadows && shadowResolution == other.shadowResolution;
    }

    [Serializable]
    sealed class LightingCaptureFrame
    {
        public string version = "0.2.39"; public string subject, viewRole;
        public string file, state, utc;
        public int unityFrame, screenWidth, screenHeight, cropX, cropY, width, height;
        public Vector3 cameraPosition, shipPosition, sunPosition;
        public Quaternion cameraRotation, shipRotation;
        public float fov, posePositionError, poseAngleError;
        public bool actualLightsOn;
        public float debugTime, sunIntensity;
        public string sunShadows;
        public bool gpuUvStartsAtTop, readbackRowsFlipped;
        public string centerSurface, pixelCoordinates;
        public int roiX, roiY, roiWidth, roiHeight, roiPngX, roiPngY;
        public float roiMeanRgbLuminance;
        public bool roiExcludesEmissiveFixtures;
        public LightingCaptureLamp[] lamps;
        /// <summary>
        /// NonSerialized keeps the raw pixel buffer out of serialized output.
        /// </summary>
        [NonSerialized] internal Color32[] pixels;
    }

    sealed class LightingMountView
    {
        internal Vector3 Eye, Target; internal string Subject, Role; internal bool On;
    }

    [Serializable]
    sealed class LightingCaptureLamp
    {
        public string name, renderMode, shadows;
        public Vector3 position;
        public bool enabled;
        public float intensity, range;
    }

    [Serializable]
    sealed class LightingCaptureReport
    {
        /// <summary>
        /// This literal field is written into every serialized report.
        /// </summary>
        public string serialization = "Explicit recursive public-field JSON, independent of Unity nested-type serialization";
        public string version, prefab, status, error, measurement;
        public bool originalDebugDay, originalLightsOn, restoredLightsOn, restoredDebugDay, qualityUnchanged;
        public float originalDebugTime, restoredDebugTime;
        public float meanBrightnessIncrease;
        public float brighterPixelFraction;
        public LightingCaptureQuality qualityBefore, qualityAfter;
        public LightingCaptureFrame[] frames;
    }

    sealed class QaBaselineShipState
    {
        internal Rigidbody Body; internal RigidbodyConstraints Constraints; internal RigidbodyInterpolation Interpolation;
        internal CollisionDetectionMode CollisionMode; internal bool Kinematic, Gravity, DetectCollisions, Sleeping;
        internal Vector3 Velocity, AngularVelocity, Position; internal Quaternion Rotation;
        internal Behaviour Controller, Sync; internal bool ControllerEnabled, SyncEnabled;
        internal string Name;
    }

    readonly Dictionary<Rigidbody, QaBaselineShipState> qaBaselineShips = new();
    /// <summary>
    /// Both timers start at -1.
    /// </summary>
    float qaBaselineNextLog = -1f, qaBaselineWaitBegan = -1f;
    sealed class QaFoodSnapshot
    {
        internal Player Owner; internal IList Foods; internal object[] Members, Records;
        internal FieldInfo[] Fields; internal MethodInfo MaxHealthSetter, MaxStaminaSetter, MaxEitrSetter;
        internal float MaxHealth, MaxStamina, MaxEitr, UpdateTimer, RegenTimer;
    }
    float recoveryStableSince = -1f;
    readonly List<GameObject> temporary = new();
    float stableSince = -1;
}
