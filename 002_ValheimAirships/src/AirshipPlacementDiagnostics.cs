/*
 * When the placement-diagnostics config is on, explains why a local player failed to place a piece
 * that has a SkitaletsController. The TryPlacePiece prefix creates an Attempt and publishes it in
 * the static current. The nested patches on PieceRayTest, TestGhostClipping and
 * UpdatePlacementGhost, plus RecordSurface, fill that Attempt in while the call runs. The postfix
 * turns it into one log line when placement returns false, and the finalizer clears current. A
 * transpiler marks each native Invalid branch so the log can name the check that failed. Identical
 * denials repeated within two seconds are suppressed.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace ValheimAirships;

/// <summary>Config-gated diagnostics: a denied airship placement logs the failing native surface check.</summary>
[HarmonyPatch(typeof(Player), nameof(Player.TryPlacePiece))]
internal static class AirshipPlacementDiagnostics
{
    internal static bool Enabled => Plugin.PlacementDiagnostics?.Value == true;
    /// <summary>
    /// Harmony skips this patch when Prepare returns false, so the setting must be on when patching
    /// happens.
    /// </summary>
    private static bool Prepare() => Enabled;

    /// <summary>
    /// Facts gathered during one TryPlacePiece call for the final message.
    /// </summary>
    internal sealed class Attempt
    {
        internal Player Player;
        internal AirshipDefinition Definition;
        internal string InvalidCheck;
        internal string Target;
        internal Vector3 RayPoint;
        internal Player.PlacementStatus? GameStatus;
        internal AirshipBuildRules.PlacementFailure Failure;
        internal Collider Obstruction;
        internal string Clipping;
        internal bool Water;
        internal bool Hit;
    }

    /// <summary>
    /// Only one attempt is tracked at a time; each hook also compares Player before writing.
    /// </summary>
    private static Attempt current;
    private static string lastDenial;
    private static float lastDenialTime;
    private static bool patchOwnersLogged;

    private static void Prefix(Player __instance, Piece __0, out Attempt __state)
    {
        __state = null;
        // A null state makes Postfix and Finalizer do nothing for other players and pieces.
        if (!Enabled || __instance != Player.m_localPlayer || !__0 || !__0.GetComponent<SkitaletsController>()) return;
        __state = new() { Player = __instance, Definition = AirshipDefinition.For(__0.gameObject) };
        current = __state;
    }

    private static void Postfix(Player __instance, bool __result, Attempt __state)
    {
        // Successful placements are never logged.
        if (__state == null || __result) return;
        Player.PlacementStatus final = __instance.GetPlacementStatus();
        // An Airships failure recorded by RecordSurface takes precedence. Otherwise the preview
        // status is compared with the final one: for example, Invalid both times with InvalidCheck
        // "m_supports" yields stage "m_supports", and a status that differs yields the "changed
        // outside" text.
        string stage = __state.Failure == AirshipBuildRules.PlacementFailure.None
            ? !__state.GameStatus.HasValue
                ? "placement preview did not report a status"
                : __state.GameStatus.Value == final
                    ? final == Player.PlacementStatus.Invalid
                        ? __state.InvalidCheck ?? "unidentified native Invalid branch"
                        : final == Player.PlacementStatus.Valid
                            ? "TryPlacePiece returned false after a valid preview"
                            : final.ToString()
                    : "status changed outside Airships placement checks"
            : __state.Failure.ToString();
        Collider blocker = __state.Obstruction;
        string detail = "; gameStatus=" + (__state.GameStatus?.ToString() ?? "not observed") +
            "; finalStatus=" + final + "; ray=" + (__state.Hit ? __state.Target + " at " + __state.RayPoint + "; water=" + __state.Water : "no eligible hit") +
            (blocker ? "; obstruction=" + Describe(blocker) : "");
        // The clipping pair is only relevant when the native branch reached was the
        // TestGhostClipping one.
        if (stage == "TestGhostClipping" && __state.Clipping != null) detail += "; clipping=" + __state.Clipping;
        if (__state.Failure == AirshipBuildRules.PlacementFailure.Forge)
            detail += "; forge=" + AirshipBuildRules.ForgeLevelInRange(__instance) + "/" + __state.Definition.ForgeLevel;
        // The dedup kind includes failure, final status, blocker and clipping, so different causes
        // for one prefab are still logged.
        LogDenial(__instance, __state.Definition.Prefab, stage, detail, __state.Failure + "|" + final + "|" + (blocker ? blocker.name : "") + "|" + __state.Clipping);
    }

    /// <summary>
    /// The finalizer runs even if placement throws, so a stale attempt never leaks into later
    /// calls.
    /// </summary>
    private static void Finalizer(Attempt __state) { if (__state != null && current == __state) current = null; }

    internal static void RecordRequirements(Player player, AirshipDefinition definition, int forge)
    {
        // Logs only outside a tracked TryPlacePiece call, naming Forge when the forge level in
        // range is below the definition's requirement.
        if (Enabled && current == null)
            LogDenial(player, definition.Prefab, forge < definition.ForgeLevel ? "Forge" : "native or modded requirements",
                "; stage=HaveRequirements; forge=" + forge + "/" + definition.ForgeLevel, "requirements");
    }

    internal static void RecordSurface(Player player, Player.PlacementStatus gameStatus, AirshipPlacementPreview preview)
    {
        // Ignores preview results for any player other than the one being tracked.
        if (current == null || player != current.Player) return;
        current.GameStatus = gameStatus;
        current.Failure = preview ? preview.Failure : AirshipBuildRules.PlacementFailure.None;
        current.Obstruction = preview ? preview.Obstruction : null;
    }

    private static void LogDenial(Player player, string prefab, string check, string detail, string kind)
    {
        string key = prefab + "|" + check + "|" + kind;
        float now = Time.unscaledTime;
        // Example: key "prefab|Forge|requirements" logged again 1.5 s of unscaled time later is
        // dropped, but at 2.5 s it is logged.
        if (key == lastDenial && now - lastDenialTime < 2f) return;
        lastDenial = key; lastDenialTime = now;
        // The patch-owner summary is written once per session, before the first denial line.
        if (!patchOwnersLogged)
        {
            patchOwnersLogged = true;
            string[] names = ["HaveRequirements", "PieceRayTest", "UpdatePlacementGhost", "TryPlacePiece", "PlacePiece"];
            Plugin.Log.LogInfo("AIRSHIP PLACEMENT PATCH OWNERS: " + string.Join("; ",
                System.Linq.Enumerable.Select(names,
                    name => name + "=" + string.Join(",",
                        Harmony.GetPatchInfo(name == "HaveRequirements"
                            ? AccessTools.Method(typeof(Player), name, [typeof(Piece), typeof(Player.RequirementMode)])
                            : AccessTools.Method(typeof(Player), name))?.Owners ?? System.Linq.Enumerable.Empty<string>()))));
        }
        Plugin.Log.LogInfo("AIRSHIP PLACEMENT DENIED: prefab=" + prefab + "; check=" + check +
            "; debugFly=" + player.IsDebugFlying() + "; noPlacementCost=" + player.PlacementCostDisabled +
            "; localAdminOrHost=" + (ZNet.instance && ZNet.instance.LocalPlayerIsAdminOrHost()) + detail);
    }

    private static string Describe(Collider collider)
        => collider.name + "/" + LayerMask.LayerToName(collider.gameObject.layer);

    /// <summary>Records which collider pair made native TestGhostClipping report clipping.</summary>
    [HarmonyPatch(typeof(Player), "TestGhostClipping")]
    private static class NativeClipping
    {
        private static bool Prepare() => Enabled;

        /// <summary>
        /// ___m_placeRayMask is Player's private field injected by Harmony; __1 is the penetration
        /// tolerance.
        /// </summary>
        private static void Postfix(Player __instance, GameObject __0, float __1, int ___m_placeRayMask, bool __result)
        {
            if (!__result || current?.Player != __instance) return;
            // Only colliders within 10 m of the ghost's origin on the place-ray layers are tested.
            Collider[] nearby = Physics.OverlapSphere(__0.transform.position, 10f, ___m_placeRayMask);
            foreach (Collider preview in __0.GetComponentsInChildren<Collider>())
            {
                Transform previewTransform = preview.transform;
                foreach (Collider other in nearby)
                {
                    Transform otherTransform = other.transform;
                    // A pair counts only when it penetrates deeper than the tolerance; the first
                    // such pair is recorded and the search stops.
                    if (!Physics.ComputePenetration(preview, previewTransform.position, previewTransform.rotation, other, otherTransform.position, otherTransform.rotation,
                        out Vector3 direction, out float distance) || distance <= __1) continue;
                    current.Clipping = Describe(preview) + " (enabled=" + preview.enabled + ") vs " + Describe(other) +
                        " (samePreview=" + otherTransform.IsChildOf(__0.transform) + "), depth=" +
                        distance.ToString("F3", CultureInfo.InvariantCulture);
                    return;
                }
            }
        }
    }

    [HarmonyPatch(typeof(Player), "PieceRayTest")]
    private static class Ray
    {
        private static bool Prepare() => Enabled;
        private static void Postfix(Player __instance, bool __result, ref Vector3 __0, ref Piece __2, ref Heightmap __3, ref Collider __4)
        {
            if (current == null || current.Player != __instance) return;
            // A non-null fifth argument is what marks the hit as water, and that collider is
            // preferred as the target name, then the piece, then the heightmap.
            current.Hit = __result; current.RayPoint = __0; current.Water = __4 != null;
            current.Target = __4 ? Describe(__4) : __2 ? __2.name : __3 ? "terrain" : "other collider";
        }
    }

    /// <summary>Identifies which native branch reaches Invalid while leaving Valheim's status and colouring code untouched.</summary>
    [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
    private static class NativeInvalid
    {
        // Each native Invalid status store follows one of these checks, in this order.
        private static readonly string[] Checks = ["m_mustConnectTo", "m_supports", "m_waterPiece", "m_noInWater", "m_groundPiece",
            "m_groundOnly", "m_notOnWood", "m_notOnTiltingSurface", "m_inCeilingOnly", "m_notOnFloor", "TestGhostClipping"];

        private static bool Prepare() => Enabled;

        [HarmonyPriority(Priority.First)]
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> original)
        {
            // Finds each store of m_placementStatus preceded by constant 1 and requires that,
            // since the previous status store, the code references the next expected Checks name.
            // For example, the third such store must follow a reference to m_waterPiece. Any
            // mismatch, or more matching stores than names, abandons the rewrite.
            var code = original.ToList();
            FieldInfo status = AccessTools.Field(typeof(Player), "m_placementStatus");
            MethodInfo record = AccessTools.Method(typeof(NativeInvalid), nameof(Record));
            var found = new List<int>();
            int scanFrom = 0;
            // The loop starts at 1 because each store inspects the instruction before it.
            for (int i = 1; i < code.Count; i++)
            {
                if (code[i].opcode != OpCodes.Stfld || !Equals(code[i].operand, status)) continue;
                if (code[i - 1].LoadsConstant(1L))
                {
                    if (found.Count == Checks.Length || !HasCheck(code, scanFrom, i, Checks[found.Count])) { found.Clear(); break; }
                    found.Add(i);
                }
                // The scan window restarts after every status store, not just constant-1 ones, so
                // each check must lie between two stores.
                scanFrom = i + 1;
            }
            // Unless all eleven are matched in order, the method is returned unchanged and only
            // the status is logged.
            if (found.Count != Checks.Length) { Plugin.Log.LogWarning("Airship placement diagnostic: the native Invalid branches changed; only status will be logged."); return code; }
            // Inserting from the last match backwards keeps the earlier recorded indices valid.
            for (int n = found.Count - 1; n >= 0; n--)
                code.InsertRange(found[n] + 1, [
                    new CodeInstruction(OpCodes.Ldarg_0),
                    new CodeInstruction(OpCodes.Ldstr, Checks[n]),
                    new CodeInstruction(OpCodes.Call, record)]);
            return code;
        }
        private static bool HasCheck(List<CodeInstruction> code, int start, int end, string check)
        {
            for (int i = start; i < end; i++)
                if (code[i].operand is MemberInfo member && member.Name == check) return true;
            return false;
        }

        private static void Record(Player player, string check)
        {
            // A later Record call in the same pass overwrites an earlier one, so the last Invalid
            // branch reached wins.
            if (current?.Player == player) current.InvalidCheck = check;
        }
    }
}
