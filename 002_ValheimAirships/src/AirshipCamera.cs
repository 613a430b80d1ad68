/*
 * Keeps the vanilla GameCamera in charge while the local player is aboard an airship. A prefix on
 * UpdateCamera calls Begin, which finds the boarded ship through ForPlayer, records the camera
 * fields in a Frame and loosens the distance and tilt settings. A finalizer then passes that Frame
 * to End, which puts the fields back. A transpiler sends RayTestPoint's obstruction casts to the
 * Filter methods, which ignore hits on the boarded ship's own colliders. The static aboard field
 * is the state all these paths share.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ValheimAirships;

// Adds the boarded airship deck to the vanilla camera solution instead of
// running a competing camera that GameCamera rewrites every frame. Settings,
// free-fly handling, shake, and snapping remain vanilla.
internal sealed class AirshipCamera : MonoBehaviour
{
    /// <summary>
    /// Upper bound for the growing NonAlloc buffers. If a buffer of this size still comes back
    /// full, the allocating All query is used instead.
    /// </summary>
    private const int MaximumQueryHits = 4096;

    /// <summary>
    /// The airship whose adjustments are live for the local player, or null. Begin sets it,
    /// OnDestroy of that ship clears it, and Own reads it to decide which colliders to ignore.
    /// </summary>
    private static AirshipCamera? aboard;
    /// <summary>
    /// Reusable hit buffers, one per query kind. The Complete helpers replace them with larger ones
    /// when a query fills them, so they only grow.
    /// </summary>
    private static RaycastHit[] sphereHits = new RaycastHit[64];
    private static RaycastHit[] rayHits = new RaycastHit[64];

    /// <summary>
    /// Renderers under the rig's envelope, collected on first use. previousHidden stores each
    /// renderer's own forceRenderingOff, so restoring never unhides a renderer that was already
    /// hidden.
    /// </summary>
    private Renderer[]? shell;
    private bool[]? previousHidden;
    private bool cutaway;
    private AirshipVisualRig? rig;
    internal bool Cutaway => cutaway;

    /// <summary>
    /// Returns null for a missing or dead player. A player seated on a ship gets the component
    /// found in the attach point's parents. Otherwise the player must stand on a ship whose
    /// SkitaletsController reports the position as on deck.
    /// </summary>
    internal static AirshipCamera? ForPlayer(Player? player)
    {
        if (!player || player!.IsDead()) return null;

        var attach = player.GetAttachPoint();
        if (player.IsAttachedToShip() && attach != null)
            return attach.GetComponentInParent<AirshipCamera>();

        var ship = player.GetStandingOnShip();
        var controller = ship ? ship!.GetComponent<SkitaletsController>() : null;
        if (!controller || !controller!.IsOnDeck(player.transform.position)) return null;
        return ship!.GetComponent<AirshipCamera>();
    }

    internal struct Frame
    {
        internal float Min, Max, MaxBoat;
        internal int Mask;
        internal bool Tilt;
        internal bool Active;
    }

    /// <summary>
    /// Runs before each vanilla camera update. Free-fly mode counts as not aboard. Moving to
    /// another ship, or leaving one, first restores the previous ship's shell. When no ship
    /// applies, it returns a default Frame with Active false, which makes End do nothing.
    /// </summary>
    internal static Frame Begin(GameCamera camera)
    {
        var shipCamera = ForPlayer(Player.m_localPlayer);
        if (GameAccess.Read<bool>(camera, "m_freeFly")) shipCamera = null;

        if (shipCamera != aboard)
        {
            if (aboard) aboard!.ShowShell();
            aboard = shipCamera;
        }
        if (!aboard) return default;

        var frame = new Frame
        {
            Min = camera.m_minDistance, Max = camera.m_maxDistance, MaxBoat = camera.m_maxDistanceBoat,
            Mask = camera.m_blockCameraMask, Tilt = camera.m_smoothYTilt, Active = true
        };
        // Both distance caps become at least 30 while aboard. A boat maximum of 20 makes both 30,
        // and 40 makes both 40.
        camera.m_maxDistance = camera.m_maxDistanceBoat = Mathf.Max(30f, frame.MaxBoat);
        camera.m_smoothYTilt = false;
        return frame;
    }

    /// <summary>
    /// Restores every field captured by Begin, including the minimum distance and the obstruction
    /// mask, which Begin itself leaves unchanged. It then shows the shell so the envelope is not
    /// left hidden between updates.
    /// </summary>
    internal static void End(GameCamera camera, Frame frame)
    {
        if (!frame.Active) return;
        camera.m_minDistance = frame.Min;
        camera.m_blockCameraMask = frame.Mask;
        camera.m_maxDistance = frame.Max;
        camera.m_maxDistanceBoat = frame.MaxBoat;
        camera.m_smoothYTilt = frame.Tilt;
        if (aboard) aboard!.ShowShell();
    }

    internal void UpdateCutaway(Vector3 camera, Vector3 eye)
    {
        // If no rig or envelope exists yet, nothing is cached and the next call tries again.
        if (shell == null)
        {
            rig = GetComponentInChildren<AirshipVisualRig>();
            if (!rig || !rig!.Envelope) return;
            shell = rig!.Envelope!.GetComponentsInChildren<Renderer>(true);
            previousHidden = new bool[shell.Length];
            for (var i = 0; i < shell.Length; i++) previousHidden[i] = shell[i].forceRenderingOff;
        }
        var hide = false;
        cutaway = hide;
        for (var i = 0; i < shell!.Length; i++)
            if (shell[i]) shell[i].forceRenderingOff = previousHidden![i] || hide;
    }

    /// <summary>
    /// Renderers destroyed since they were collected are skipped.
    /// </summary>
    internal void ShowShell()
    {
        cutaway = false;
        if (shell != null)
            for (var i = 0; i < shell.Length; i++)
                if (shell[i]) shell[i].forceRenderingOff = previousHidden![i];
    }

    private void OnDestroy()
    {
        ShowShell();
        // Clears the static reference only when it points at this ship, so later casts never
        // filter against a destroyed ship.
        if (aboard == this) aboard = null;
    }

    /// <summary>
    /// A collider counts as the ship's own when its transform is anywhere under the boarded ship's
    /// transform. It is always false when nobody is aboard.
    /// </summary>
    private static bool Own(Collider? collider) =>
        aboard && collider && collider!.transform.IsChildOf(aboard!.transform);

    internal static bool FilterSphereCast(Vector3 origin, float radius, Vector3 direction,
        out RaycastHit hit, float distance, int mask)
    {
        return FilterSphereCast(origin, radius, direction, out hit, distance, mask, QueryTriggerInteraction.UseGlobal);
    }

    /// <summary>
    /// Off an airship this is plain Physics.SphereCast. Aboard, it gathers all hits, skips the
    /// ship's own colliders and keeps the nearest remaining one. For example, hits at 2 on the own
    /// deck and at 5 on a rock return the rock at 5. It returns false when every hit belongs to the
    /// ship.
    /// </summary>
    internal static bool FilterSphereCast(Vector3 origin, float radius, Vector3 direction,
        out RaycastHit hit, float distance, int mask, QueryTriggerInteraction triggers)
    {
        if (!aboard) return Physics.SphereCast(origin, radius, direction, out hit, distance, mask, triggers);
        hit = default;
        var best = float.MaxValue;
        var any = false;
        var hits = SphereCastComplete(origin, radius, direction, distance, mask, triggers, out var count);
        for (var i = 0; i < count; i++)
        {
            var candidate = hits[i];
            if (Own(candidate.collider) || candidate.distance >= best) continue;
            best = candidate.distance;
            hit = candidate;
            any = true;
        }
        return any;
    }

    internal static bool FilterRaycast(Vector3 origin, Vector3 direction,
        out RaycastHit hit, float distance, int mask, QueryTriggerInteraction triggers)
    {
        if (!aboard) return Physics.Raycast(origin, direction, out hit, distance, mask, triggers);
        hit = default;
        var best = float.MaxValue;
        var any = false;
        var hits = RaycastComplete(origin, direction, distance, mask, triggers, out var count);
        for (var i = 0; i < count; i++)
        {
            var candidate = hits[i];
            if (Own(candidate.collider) || candidate.distance >= best) continue;
            best = candidate.distance;
            hit = candidate;
            any = true;
        }
        return any;
    }

    internal static bool FilterRaycast(Vector3 origin, Vector3 direction,
        out RaycastHit hit, float distance, int mask)
    {
        return FilterRaycast(origin, direction, out hit, distance, mask, QueryTriggerInteraction.UseGlobal);
    }

    /// <summary>
    /// A count equal to the buffer length may be truncated. In that case the buffer doubles through
    /// 64, 128 and up to 4096 and the query repeats. If a full 4096 buffer still fills, it falls
    /// back to SphereCastAll. The result may be the shared buffer, so only the first count entries
    /// are valid, and the next call overwrites them.
    /// </summary>
    private static RaycastHit[] SphereCastComplete(Vector3 origin, float radius, Vector3 direction,
        float distance, int mask, QueryTriggerInteraction triggers, out int count)
    {
        while (true)
        {
            count = Physics.SphereCastNonAlloc(origin, radius, direction, sphereHits, distance, mask, triggers);
            if (count < sphereHits.Length) return sphereHits;
            if (sphereHits.Length >= MaximumQueryHits)
            {
                var all = Physics.SphereCastAll(origin, radius, direction, distance, mask, triggers);
                count = all.Length;
                return all;
            }
            sphereHits = new RaycastHit[Mathf.Min(sphereHits.Length * 2, MaximumQueryHits)];
        }
    }

    /// <summary>
    /// Ray version of SphereCastComplete, with the same doubling and fallback rules.
    /// </summary>
    private static RaycastHit[] RaycastComplete(Vector3 origin, Vector3 direction, float distance,
        int mask, QueryTriggerInteraction triggers, out int count)
    {
        while (true)
        {
            count = Physics.RaycastNonAlloc(origin, direction, rayHits, distance, mask, triggers);
            if (count < rayHits.Length) return rayHits;
            if (rayHits.Length >= MaximumQueryHits)
            {
                var all = Physics.RaycastAll(origin, direction, distance, mask, triggers);
                count = all.Length;
                return all;
            }
            rayHits = new RaycastHit[Mathf.Min(rayHits.Length * 2, MaximumQueryHits)];
        }
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.GetAttachCameraPoint))]
internal static class AirshipThirdPersonPatch
{
    // Aboard an airship the camera follows the player instead of the attach point.
    [HarmonyPriority(Priority.Last)]
    private static void Postfix(Player __instance, ref Transform? __result)
    {
        // Clears the point only for the local player, and only when ForPlayer finds an airship
        // camera for them.
        if (__instance != Player.m_localPlayer || !AirshipCamera.ForPlayer(__instance)) return;
        __result = null;
    }
}

// Every write-back field is restored even when the vanilla update throws.
[HarmonyPatch(typeof(GameCamera), nameof(GameCamera.UpdateCamera))]
internal static class AirshipCameraPatch
{
    private static void Prefix(GameCamera __instance, out AirshipCamera.Frame __state)
        => __state = AirshipCamera.Begin(__instance);

    /// <summary>
    /// Returning the received exception makes Harmony rethrow it after the fields are restored.
    /// When nothing was thrown, the value is null.
    /// </summary>
    private static Exception? Finalizer(GameCamera __instance, AirshipCamera.Frame __state, Exception __exception)
    {
        AirshipCamera.End(__instance, __state);
        return __exception;
    }
}

[HarmonyPatch]
internal static class AirshipCameraQueriesPatch
{
    /// <summary>
    /// Count of replaced call sites. It is set only after the transpiler finds exactly four.
    /// </summary>
    internal static int Sites;

    private static MethodBase TargetMethod() => AccessTools.Method(
        typeof(GameCamera), nameof(GameCamera.RayTestPoint),
        new Type[] { typeof(Vector3), typeof(Vector3), typeof(Vector3), typeof(float), typeof(float).MakeByRefType() });

    /// <summary>
    /// Each matching call is pointed at the AirshipCamera overload with the same parameter types,
    /// so the stack layout does not change. A missing overload, a different return type, or a total
    /// other than four throws, so patching fails rather than filtering only some of the queries.
    /// </summary>
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var count = 0;
        foreach (var instruction in instructions)
        {
            if (instruction.opcode == OpCodes.Call && instruction.operand is MethodInfo called &&
                called.DeclaringType == typeof(Physics) && (called.Name == nameof(Physics.SphereCast) ||
                called.Name == nameof(Physics.Raycast)))
            {
                // Replace only static Physics calls with filters taking identical arguments.
                var types = Array.ConvertAll(called.GetParameters(), parameter => parameter.ParameterType);
                var replacement = AccessTools.Method(typeof(AirshipCamera),
                    called.Name == nameof(Physics.SphereCast) ? nameof(AirshipCamera.FilterSphereCast) : nameof(AirshipCamera.FilterRaycast),
                    types);
                if (replacement == null || replacement.ReturnType != called.ReturnType)
                    throw new MissingMethodException("Unsupported camera query: " + called);
                instruction.operand = replacement;
                count++;
            }
            yield return instruction;
        }
        if (count != 4)
            throw new MissingMethodException("Camera obstruction query layout changed: expected 4, got " + count);
        Sites = count;
        Plugin.Log.LogInfo("Camera adapter: 4 native obstruction queries filter only the boarded airship");
    }
}
