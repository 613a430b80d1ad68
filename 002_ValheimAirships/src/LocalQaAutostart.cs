/*
 * Runs an opt-in local QA session: when the game starts with the autostart, smoke-test and
 * backup-manifest flags, it checks a SHA-256 backup of one local world and character, loads them
 * offline as a closed solo host from the main menu, and later logs out with a save and quits.
 * Control enters through the FejdStartup.Start postfix into MenuReady, which starts Load. An
 * outside caller invokes ChecksComplete to start Finish, which waits for native zone loading to
 * drain and then requests a saving logout. The next menu start sends MenuReady into
 * QuitAfterReturn, which confirms fresh save files before quitting. Failed checks go through
 * Refuse, which disarms the component and logs instead of forcing progress.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace ValheimAirships
{
    // Explicit private QA only: load the already-backed-up local world/character offline, then
    // save through a native logout and quit from the menu.
    internal sealed class LocalQaAutostart : MonoBehaviour
    {
        /// <summary>
        /// Name of the world folder under worlds_local and the exact World.m_worldName that
        /// RequireWorld demands.
        /// </summary>
        internal const string WorldSaveName = "Тест систем — Airships QA";
        /// <summary>
        /// Character file name without extension; it is used both to load the profile and to build
        /// the .fch path.
        /// </summary>
        internal const string CharacterSaveName = "airships-qa-пейс-дюк";
        private const string AutostartFlag = "-airships-qa-autostart";
        private const string SmokeFlag = "-airships-smoke-test";
        private const string ManifestFlag = "-airships-qa-backup-manifest";
        /// <summary>
        /// Case-insensitive ordinal comparer used for every path set and path equality here,
        /// matching the drive-letter paths LocalPath accepts.
        /// </summary>
        private static readonly StringComparer Paths = StringComparer.OrdinalIgnoreCase;
        /// <summary>
        /// The single live component; the static entry points MenuReady and ChecksComplete do
        /// nothing while it is null or destroyed.
        /// </summary>
        private static LocalQaAutostart instance;
        private string manifestPath;
        /// <summary>
        /// armed means the backup is validated and the component waits for the menu; attempted
        /// means a load was started once; loaded means the scene switch was requested; finishing
        /// means Finish began; logoutStarted means the next menu start should quit;
        /// backgroundCaptured lets RestoreBackground write originalBackground back only once.
        /// </summary>
        private bool armed, attempted, loaded, finishing, logoutStarted, backgroundCaptured, originalBackground;
        /// <summary>
        /// UTC time taken just before logout; QuitAfterReturn accepts save files written no earlier
        /// than one second before it.
        /// </summary>
        private DateTime saveStarted;
        /// <summary>
        /// Commit markers that existed before logout, so that only markers created by this save
        /// count as fresh.
        /// </summary>
        private HashSet<string> originalSaveMarkers;

        internal static string ExpectedWorldDirectory {
            // LocalPath both normalizes and rejects, so reading this property can throw on a
            // reparse point or a network drive.
            get { return LocalPath(Path.Combine(SaveRoot(), "worlds_local", WorldSaveName)); }
        }

        internal static string ExpectedCharacterPath {
            get { return LocalPath(Path.Combine(SaveRoot(), "characters_local", CharacterSaveName + ".fch")); }
        }

        private static string SaveRoot()
        {
            // Builds the per-user LocalLow save root from the profile folder; Awake refuses
            // -savedir, so no other root is expected.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "AppData", "LocalLow", "IronGate", "Valheim");
        }

        /// <summary>
        /// Arms only when every precondition holds; a throw anywhere leaves armed false, so
        /// MenuReady later starts nothing.
        /// </summary>
        private void Awake()
        {
            instance = this;
            try {
                string[] arguments = Environment.GetCommandLineArgs();
                // Each flag must appear exactly once; a repeated flag is refused just like a
                // missing one.
                if (Count(arguments, AutostartFlag) != 1 || Count(arguments, SmokeFlag) != 1)
                    throw new InvalidOperationException("autostart requires exactly one explicit smoke-test flag");
                if (Count(arguments, ManifestFlag) != 1) throw new InvalidOperationException("one explicit backup manifest is required");
                // The manifest path is the argument right after the flag; for example, args [game,
                // -airships-qa-backup-manifest, D:\b\m.tsv] give index 1 and the value at 2.
                int valueIndex = Array.IndexOf(arguments, ManifestFlag);
                if (valueIndex + 1 >= arguments.Length) throw new InvalidOperationException("backup manifest path is missing");
                // Join, server, world-selection and save-dir arguments are refused so the session
                // stays on this one local world.
                foreach (string argument in arguments) {
                    if (argument == "+connect" || argument == "+connect_lobby" || argument == "-joincode" ||
                        argument == "-joinserverwithcharacter" || argument == "-world" || argument == "-server" || argument == "-savedir")
                        throw new InvalidOperationException("network joining or a different save root was requested");
                }

                manifestPath = LocalPath(arguments[valueIndex + 1]);
                ValidateBackup();
                // The user's setting is recorded before it is forced on, so the loading and save
                // waits keep running while the window is unfocused; RestoreBackground puts it
                // back.
                originalBackground = Application.runInBackground;
                backgroundCaptured = true;
                Application.runInBackground = true;
                armed = true;
                Plugin.Log.LogInfo("LOCAL QA AUTOSTART armed: complete local QA backup verified; waiting for game startup.");
            }
            catch (Exception error) { Refuse(error); }
        }

        /// <summary>
        /// Counts exact, case-sensitive matches.
        /// </summary>
        private static int Count(string[] arguments, string value)
        {
            int count = 0;
            foreach (string argument in arguments) if (argument == value) count++;
            return count;
        }

        /// <summary>
        /// Called on every FejdStartup.Start. After a QA logout (finishing and logoutStarted), this
        /// start means the game has returned to the menu, so it schedules the quit. Otherwise it
        /// starts at most one load attempt.
        /// </summary>
        internal static void MenuReady(FejdStartup startup)
        {
            if (!instance) return;
            if (instance.finishing && instance.logoutStarted) {
                instance.logoutStarted = false;
                instance.StartCoroutine(instance.QuitAfterReturn(startup));
                return;
            }
            if (!instance.enabled || !instance.armed || instance.attempted) return;
            // Set before the coroutine starts, so a later menu start never retries, even after a
            // refusal.
            instance.attempted = true;
            instance.StartCoroutine(instance.Load(startup));
        }

        private IEnumerator Load(FejdStartup startup)
        {
            // Two frames pass before any state is inspected.
            yield return null; yield return null; // allow the native intro/menu state to settle first
            try {
                // Refuses if anything has already left the idle menu: a running game, a network
                // object, a local player or a server host.
                if (!startup || startup != FejdStartup.instance || Game.instance || ZNet.instance || Player.m_localPlayer || ZNet.HasServerHost())
                    throw new InvalidOperationException("startup is no longer an idle game menu");
                if (startup.m_ndaPanel && startup.m_ndaPanel.activeInHierarchy)
                    throw new InvalidOperationException("startup agreement needs the user's interaction");
                if (CinematicsManager.IsPlaying()) CinematicsManager.Stop(); // close only startup video chrome
                // Revalidated just before loading, because the save files could change between
                // Awake and the menu.
                ValidateBackup();

                // Only a non-deleted save whose primary file is local is accepted; a same-named
                // copy from another source fails here.
                if (!SaveSystem.TryGetSaveByName(WorldSaveName, SaveDataType.World, out SaveWithBackups native) ||
                    native.IsDeleted || native.PrimaryFile.m_source != FileHelpers.FileSource.Local)
                    throw new InvalidOperationException("the existing local QA world was not found");
                World world = World.LoadWorld(native);
                RequireWorld(world);
                PlayerProfile profile = new PlayerProfile(CharacterSaveName, FileHelpers.FileSource.Local);
                if (!profile.Load()) throw new InvalidOperationException("the existing local QA character failed to load");
                RequireProfile(profile);
                // Loading is refused if the native save-availability check reports false for this
                // world and profile.
                if (!SaveSystem.CanSaveToCloudStorage(world, profile))
                    throw new InvalidOperationException("native save availability check failed");

                // Configures this game to host the loaded world itself; RuntimeScopeValid later
                // requires that this host is the server and is not open.
                Game.SetProfile(CharacterSaveName, FileHelpers.FileSource.Local);
                ZNet.m_onlineBackend = OnlineBackendType.Steamworks;
                ZNet.SetServer(true, false, false, world.m_name, "", world);
                ZNet.ResetServerHost();
                Plugin.Log.LogInfo("LOCAL QA AUTOSTART loading existing local QA world and character with server closed.");
                // loaded is set before the scene switch so that ChecksComplete in the new scene
                // can start Finish; armed and enabled are then cleared so the component does not
                // arm again.
                loaded = true;
                SystemResourceManager.FastLoadScene(startup.m_mainScene, SoftReferenceableAssets.SceneManagement.LoadSceneMode.Single);
                armed = false;
                enabled = false;
            } catch (Exception error) { Refuse(error); }
        }

        /// <summary>
        /// Clearing armed and enabled stops MenuReady from starting a load; RestoreBackground does
        /// nothing if the setting was already restored.
        /// </summary>
        private void Refuse(Exception error)
        {
            armed = false; enabled = false;
            RestoreBackground();
            Plugin.Log.LogError("LOCAL QA AUTOSTART REFUSED: " + error.Message);
        }

        /// <summary>
        /// Entry point for finished in-game checks; it runs Finish once, and only after Load
        /// reached the scene switch.
        /// </summary>
        internal static void ChecksComplete()
        {
            if (!instance || !instance.loaded || instance.finishing) return;
            instance.finishing = true;
            instance.StartCoroutine(instance.Finish());
        }

        private IEnumerator Finish()
        {
            // A half-second real-time pause comes before the native singletons are captured;
            // capturing them once lets any later replacement be detected.
            yield return new WaitForSecondsRealtime(0.5f);
            Game expectedGame = Game.instance;
            ZNet expectedNetwork = ZNet.instance;
            ZoneSystem expectedZones = ZoneSystem.instance;
            Player expectedPlayer = Player.m_localPlayer;
            // Zone loading is native, incremental, and visibly takes more than one second for this
            // persistent place. Wait for its queues to stay empty if ordinary play has begun, but
            // fail closed after sixty seconds instead of forcing a save/logout from an unready world.
            float loadingWaitBegan = Time.realtimeSinceStartup;
            // emptySince is -1 while the queues hold work, otherwise the time they first read
            // empty; the previous counts start at -1 so the first pass always logs.
            float emptySince = -1f;
            float lastWaitLog = -5f;
            int previousZones = -1;
            int previousObjects = -1;
            while (true) {
                if (!ReadNativeLoadingState(expectedGame, expectedNetwork, expectedZones, expectedPlayer,
                        out int zones, out int objects, out Exception loadStateError)) {
                    Refuse(loadStateError);
                    yield break;
                }
                float now = Time.realtimeSinceStartup;
                float elapsed = now - loadingWaitBegan;
                if (zones == 0 && objects == 0) {
                    if (emptySince < 0f) emptySince = now;
                } else {
                    emptySince = -1f;
                }
                // Logs on any count change, or after five seconds without a log.
                if (zones != previousZones || objects != previousObjects || elapsed - lastWaitLog >= 5f) {
                    Plugin.Log.LogInfo("LOCAL QA AUTOSTART native loading wait: pendingZones=" + zones +
                        "; pendingZDO=" + objects + "; elapsed=" + elapsed.ToString("F2", CultureInfo.InvariantCulture) +
                        "; emptySeconds=" + (emptySince < 0f ? "0" : (now - emptySince).ToString("F2", CultureInfo.InvariantCulture)));
                    previousZones = zones; previousObjects = objects; lastWaitLog = elapsed;
                }
                // A timeout refuses without logging out, leaving the game running.
                if (elapsed >= 60f) {
                    Refuse(new TimeoutException("native loading did not remain empty for one second within sixty seconds; pendingZones=" + zones +
                        "; pendingZDO=" + objects + "; elapsed=" + elapsed.ToString("F2", CultureInfo.InvariantCulture) + "; game kept open"));
                    yield break;
                }
                // For example, the queues read empty at 10.0s and still read empty at 11.0s on the
                // 0.2s poll, so the three-frame recheck runs; zero counts then end the loop, and
                // any new work restarts the window.
                if (emptySince >= 0f && now - emptySince >= 1f) {
                    // Less than one second can be a transient gap after native streaming hands off a
                    // zone. Prove the drain is still true after a short settle; ordinary play may
                    // refill it.
                    yield return null; yield return null; yield return null;
                    if (!ReadNativeLoadingState(expectedGame, expectedNetwork, expectedZones, expectedPlayer,
                            out zones, out objects, out loadStateError)) {
                        Refuse(loadStateError);
                        yield break;
                    }
                    elapsed = Time.realtimeSinceStartup - loadingWaitBegan;
                    if (elapsed >= 60f) {
                        Refuse(new TimeoutException("native loading wait exceeded sixty seconds before logout; pendingZones=" + zones +
                            "; pendingZDO=" + objects + "; elapsed=" + elapsed.ToString("F2", CultureInfo.InvariantCulture) + "; game kept open"));
                        yield break;
                    }
                    if (zones == 0 && objects == 0) {
                        Plugin.Log.LogInfo("LOCAL QA AUTOSTART native loading ready: pendingZones=0; pendingZDO=0; emptySeconds>=1; drainedFrames=3; elapsed=" +
                            (Time.realtimeSinceStartup - loadingWaitBegan).ToString("F2", CultureInfo.InvariantCulture));
                        break;
                    }
                    emptySince = -1f;
                    Plugin.Log.LogInfo("LOCAL QA AUTOSTART native loading resumed before logout: pendingZones=" + zones +
                        "; pendingZDO=" + objects + "; elapsed=" + elapsed.ToString("F2", CultureInfo.InvariantCulture) + "; stable window reset");
                }
                // Polls about five times per real-time second.
                yield return new WaitForSecondsRealtime(0.2f);
            }

            // Scope is checked again after the wait, then markers are snapshotted before logout so
            // QuitAfterReturn can tell new commits from old ones.
            try {
                if (!RuntimeScopeValid(out string scopeError))
                    throw new InvalidOperationException("refusing logout: " + scopeError);
                originalSaveMarkers = new HashSet<string>(Directory.GetFiles(ExpectedWorldDirectory, "_main.*.ok"), Paths);
                saveStarted = DateTime.UtcNow;
                // Set before Logout so that the menu start which follows triggers QuitAfterReturn;
                // it is cleared again on failure.
                logoutStarted = true;
                Game currentGame = Game.instance;
                Plugin.Log.LogInfo("LOCAL QA AUTOSTART cleanup complete; requesting native logout and synchronous local save.");
                // If the game has not begun shutting down after this call, logout did not start,
                // so the session is refused and logoutStarted is reset.
                currentGame.Logout(true, true);
                if (!currentGame.IsShuttingDown())
                    throw new InvalidOperationException("native logout needs user interaction or could not begin saving");
            } catch (Exception error) {
                logoutStarted = false; Refuse(error);
            }
        }

        /// <summary>
        /// Returns false with a wrapped error instead of throwing, because Finish calls it from an
        /// iterator, and C# allows no yield inside a try that has a catch.
        /// </summary>
        private static bool ReadNativeLoadingState(Game expectedGame, ZNet expectedNetwork, ZoneSystem expectedZones,
            Player expectedPlayer, out int pendingZones, out int pendingObjects, out Exception error)
        {
            pendingZones = 0; pendingObjects = 0; error = null;
            try {
                if (!RuntimeScopeValid(out string scopeError))
                    throw new InvalidOperationException("native loading wait lost the verified QA scope: " + scopeError);
                // Any captured object destroyed or replaced, the game shutting down, or the player
                // dead ends the wait.
                if (!expectedGame || !expectedNetwork || !expectedZones || !expectedPlayer ||
                    expectedGame != Game.instance || expectedNetwork != ZNet.instance ||
                    expectedZones != ZoneSystem.instance || expectedPlayer != Player.m_localPlayer ||
                    expectedGame.IsShuttingDown() || expectedPlayer.IsDead())
                    throw new InvalidOperationException("native QA scene, world, or local player changed before logout");

                // Reads a non-public ZoneSystem field by name through GameAccess; the exact
                // dictionary type is required, so a different field shape fails instead of being
                // misread.
                object value = GameAccess.Read(expectedZones, "m_loadingObjectsInZones");
                if (value == null || value.GetType() != typeof(Dictionary<Vector2s, List<ZDO>>))
                    throw new InvalidOperationException("native ZoneSystem loading collection has an unexpected type");
                Dictionary<Vector2s, List<ZDO>> loading = (Dictionary<Vector2s, List<ZDO>>)value;
                // Pending zones are the dictionary entries and pending objects are the summed list
                // lengths, with checked throwing on overflow; two zones holding 3 and 5 ZDOs give
                // 2 and 8.
                pendingZones = loading.Count;
                foreach (KeyValuePair<Vector2s, List<ZDO>> pending in loading) {
                    if (pending.Value == null)
                        throw new InvalidOperationException("native ZoneSystem loading collection contains a null list");
                    checked { pendingObjects += pending.Value.Count; }
                }
                return true;
            } catch (Exception exception) {
                error = new InvalidOperationException("refusing native QA logout: " + exception.Message + "; game kept open", exception);
                return false;
            }
        }

        /// <summary>
        /// Waits two frames after the menu's Start before checking that the game objects are gone.
        /// </summary>
        private IEnumerator QuitAfterReturn(FejdStartup startup)
        {
            yield return null;
            yield return null;
            try {
                if (!startup || startup != FejdStartup.instance || Game.instance || ZNet.instance || Player.m_localPlayer)
                    throw new InvalidOperationException("native logout has not returned to an idle menu");
                bool markerConfirmed = false;
                // A marker counts only if it did not exist before logout, is exactly four bytes
                // long and was written no earlier than one second before saveStarted; the
                // character file must meet the same time bound.
                foreach (string marker in Directory.GetFiles(ExpectedWorldDirectory, "_main.*.ok")) {
                    if (originalSaveMarkers.Contains(marker)) continue;
                    FileInfo info = new FileInfo(marker);
                    if (info.Length == 4L && File.GetLastWriteTimeUtc(marker) >= saveStarted.AddSeconds(-1d)) markerConfirmed = true;
                }
                if (!markerConfirmed || File.GetLastWriteTimeUtc(ExpectedCharacterPath) < saveStarted.AddSeconds(-1d))
                    throw new InvalidOperationException("fresh world commit and character save were not both confirmed; game kept open");
                // The user's background setting is put back before the normal quit.
                RestoreBackground();
                Plugin.Log.LogInfo("LOCAL QA AUTOSTART SAVED: fresh world commit and character save confirmed; quitting normally from menu.");
                Application.Quit();
            }
            catch (Exception error) { Refuse(error); }
        }

        /// <summary>
        /// Can be called repeatedly; only the first call after a capture writes the value.
        /// </summary>
        private void RestoreBackground()
        {
            if (!backgroundCaptured) return;
            Application.runInBackground = originalBackground;
            backgroundCaptured = false;
        }

        /// <summary>
        /// Restores the setting on destroy too, and clears the static only if this object is the
        /// registered component.
        /// </summary>
        private void OnDestroy()
        {
            RestoreBackground();
            if (instance == this) instance = null;
        }

        // Exact source enumeration: from a complete world+character copy it classifies each
        // unchanged source, its own complete backup copy, and its SHA-256 manifest row.
        private void ValidateBackup()
        {
            // Builds the full expected source set (every file under the world folder plus the
            // character) and requires the manifest to cover it exactly.
            if (!File.Exists(manifestPath)) throw new FileNotFoundException("backup manifest does not exist");
            string backupDirectory = LocalPath(Path.GetDirectoryName(manifestPath));
            string expectedWorldDirectory = ExpectedWorldDirectory;
            string expectedCharacter = ExpectedCharacterPath;
            if (!Directory.Exists(expectedWorldDirectory) || !File.Exists(expectedCharacter))
                throw new InvalidOperationException("local QA save copies are missing");
            // The manifest folder must not lie inside the world folder, and the manifest must not
            // be the character file, so backups never sit among the sources.
            if (Within(backupDirectory, expectedWorldDirectory) || Paths.Equals(manifestPath, expectedCharacter))
                throw new InvalidOperationException("backup manifest must be outside the QA source saves");
            HashSet<string> expectedSources = new HashSet<string>(Paths);
            CollectFiles(expectedWorldDirectory, expectedSources);
            expectedSources.Add(expectedCharacter);
            HashSet<string> sourceCoverage = new HashSet<string>(Paths), backupCoverage = new HashSet<string>(Paths);
            // Each non-empty line is hash, source and target separated by tabs; a leading
            // byte-order mark is stripped so the first row parses.
            foreach (string line in File.ReadAllLines(manifestPath, Encoding.UTF8)) {
                string row = line.TrimStart('\uFEFF');
                if (row.Length == 0) continue;
                string[] fields = row.Split('\t');
                if (fields.Length != 3 || !IsHash(fields[0])) throw new InvalidDataException("invalid backup manifest row");
                string source = LocalPath(fields[1]), target = LocalPath(fields[2]);
                bool sourceIsWorld = Within(source, expectedWorldDirectory), sourceIsCharacter = Paths.Equals(source, expectedCharacter);
                // Each source must be one of the expected files and may appear only once.
                if (!(sourceIsWorld || sourceIsCharacter) || !expectedSources.Contains(source) || !sourceCoverage.Add(source))
                    throw new InvalidDataException("backup manifest has an unexpected or duplicate source");
                // Each target must lie under the manifest folder, must not be the manifest itself,
                // must be unique and must not be a source.
                if (!Within(target, backupDirectory) || Paths.Equals(target, manifestPath) || !backupCoverage.Add(target) ||
                    Within(target, expectedWorldDirectory) || Paths.Equals(target, expectedCharacter))
                    throw new InvalidDataException("backup endpoint is outside its backup directory or duplicated");
                // Both the source and its backup are hashed again; hex case is ignored when they
                // are compared with the row.
                if (!File.Exists(source) || !File.Exists(target) ||
                    !Paths.Equals(Hash(source), fields[0]) || !Paths.Equals(Hash(target), fields[0]))
                    throw new InvalidDataException("a QA save or its backup does not match its recorded SHA-256");
            }
            // An empty manifest, or one that misses any source file, fails here.
            if (!sourceCoverage.SetEquals(expectedSources))
                throw new InvalidDataException("backup manifest is not a complete copy of the QA world and character");
        }

        /// <summary>
        /// Recursive walk; every path goes through LocalPath, so a reparse point anywhere in the
        /// tree aborts validation.
        /// </summary>
        private static void CollectFiles(string directory, HashSet<string> files)
        {
            directory = LocalPath(directory);
            foreach (string file in Directory.GetFiles(directory)) files.Add(LocalPath(file));
            foreach (string child in Directory.GetDirectories(directory)) CollectFiles(child, files);
        }

        private static bool IsHash(string value)
        {
            // Accepts only 64 hex characters, in either case, which is the length of a SHA-256
            // digest.
            if (value.Length != 64) return false;
            foreach (char c in value) {
                bool digit = c >= '0' && c <= '9', lower = c >= 'a' && c <= 'f', upper = c >= 'A' && c <= 'F';
                if (!(digit || lower || upper)) return false;
            }
            return true;
        }

        private static string Hash(string path)
        {
            // Produces uppercase hex without dashes from BitConverter; callers compare it
            // case-insensitively.
            using (FileStream stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
        }

        private static bool Within(string path, string directory)
        {
            // Appending a separator keeps "C:\a\bc" from counting as inside "C:\a\b"; a directory
            // is not within itself.
            string prefix = directory.TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            return path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }

        private static string LocalPath(string path)
        {
            // Accepts only paths shaped like "C:\x" or "C:/x", with no colon after the drive,
            // which excludes relative and UNC paths.
            if (string.IsNullOrEmpty(path) || path.Length < 3 || !char.IsLetter(path[0]) || path[1] != ':' ||
                (path[2] != '\\' && path[2] != '/') || path.IndexOf(':', 2) >= 0)
                throw new InvalidDataException("a fully qualified local disk path is required");
            string full = Path.GetFullPath(path).TrimEnd('\\', '/');
            string root = Path.GetPathRoot(full);
            DriveInfo drive = new DriveInfo(root);
            if (drive.DriveType == DriveType.Network) throw new InvalidDataException("network drives are not allowed for QA saves or backups");
            // Walks from the full path up to the drive root and rejects any existing segment that
            // is a reparse point; segments that do not exist are skipped.
            for (string segment = full; !string.IsNullOrEmpty(segment); segment = Path.GetDirectoryName(segment)) {
                if ((File.Exists(segment) || Directory.Exists(segment)) && (File.GetAttributes(segment) & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidDataException("reparse points are not allowed in QA paths");
                if (Paths.Equals(segment.TrimEnd('\\', '/'), root.TrimEnd('\\', '/'))) break;
            }
            return full;
        }

        private static void RequireWorld(World world)
        {
            // Requires a local source, the exact world name and no data error.
            if (world == null || world.m_fileSource != FileHelpers.FileSource.Local || world.m_worldName != WorldSaveName ||
                world.m_dataError != World.SaveDataError.None)
                throw new InvalidOperationException("world is not the healthy, existing local QA copy");
            string localWorlds = ExpectedWorldDirectory;
            List<string> paths = world.GetSavePaths();
            if (paths == null || paths.Count == 0) throw new InvalidOperationException("QA world has no native save paths");
            foreach (string nativePath in paths) {
                string full = LocalPath(nativePath);
                // Each native save path must be the QA folder itself or lie inside it.
                if (!Paths.Equals(full, localWorlds) && !Within(full, localWorlds))
                    throw new InvalidOperationException("native world save path is outside the local QA directory");
            }
        }

        private static void RequireProfile(PlayerProfile profile)
        {
            // The profile must be local, have the exact file name and resolve to the expected .fch
            // path.
            if (profile == null || profile.m_fileSource != FileHelpers.FileSource.Local || profile.GetFilename() != CharacterSaveName ||
                !Paths.Equals(LocalPath(profile.GetPath()), ExpectedCharacterPath))
                throw new InvalidOperationException("character is not the existing local QA copy");
        }

        /// <summary>
        /// Used by Finish and ReadNativeLoadingState before logout; it reports a reason string
        /// instead of throwing.
        /// </summary>
        internal static bool RuntimeScopeValid(out string reason)
        {
            try {
                // Requires exactly one player both in the scene and on the network, with this game
                // as the server and the server not open.
                if (!ZNet.instance || !Game.instance || !Player.m_localPlayer || !ZNet.instance.IsServer() ||
                    ZNet.IsOpenServer() || Player.GetAllPlayers().Count != 1 || ZNet.instance.GetNrOfPlayers() != 1)
                    throw new InvalidOperationException("requires one local player and a closed solo server");
                World world = ZNet.GetWorldIfIsHost();
                RequireWorld(world);
                RequireProfile(Game.instance.GetPlayerProfile());
                reason = null;
                return true;
            } catch (Exception error) { reason = error.Message; return false; }
        }

        [HarmonyPatch(typeof(FejdStartup), "Start")]
        private static class StartupReadyPatch
        {
            /// <summary>
            /// Harmony postfix on FejdStartup.Start, so MenuReady runs each time the menu scene
            /// starts.
            /// </summary>
            private static void Postfix(FejdStartup __instance)
            {
                MenuReady(__instance);
            }
        }
    }
}
