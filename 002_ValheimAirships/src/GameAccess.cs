/*
 * Wraps the reflection and multiplayer checks that the airship code runs against the game's own
 * types. Member lookups are cached per type in one shared dictionary. Read and Write use that
 * cache to get or set fields and properties, while Call picks the smallest compatible overload and
 * pads optional parameters. The pilot checks combine the helm's user, network ownership of the
 * player object and the attach position to decide whether the local player or an RPC sender is
 * steering. ValidateAdapter probes a fixed list of game members up front and throws one exception
 * naming every one that is absent.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimAirships;

internal static class GameAccess
{
    /// <summary>
    /// Keyed by type, then by member name with ordinal comparison. Only successful lookups are
    /// stored, so a missing name is searched again on every call and throws each time.
    /// </summary>
    private static readonly Dictionary<Type, Dictionary<string, MemberInfo>> Members = new();

    private static MemberInfo Member(Type type, string field)
    {
        if (!Members.TryGetValue(type, out Dictionary<string, MemberInfo> byName))
        {
            byName = new Dictionary<string, MemberInfo>(StringComparer.Ordinal);
            Members.Add(type, byName);
        }
        if (byName.TryGetValue(field, out MemberInfo cached)) return cached;
        FieldInfo f = null;
        // With DeclaredOnly, GetField sees just one type's own fields, so the loop walks up
        // BaseType until a match appears. This also reaches private fields declared on base
        // classes.
        for (Type current = type; current != null && f == null; current = current.BaseType)
            f = current.GetField(field, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance
                | BindingFlags.Static | BindingFlags.DeclaredOnly);
        // A property of that name is tried only when no field exists anywhere in the chain, so a
        // field wins if both exist.
        MemberInfo member = (MemberInfo)f ?? AccessTools.Property(type, field);
        if (member == null) throw new MissingFieldException(type.FullName, field);
        byName.Add(field, member);
        return member;
    }

    public static object Read(object obj, string field)
    {
        if (obj == null) throw new ArgumentNullException(nameof(obj), field);
        // Passing a Type reads a static member: lookup happens on that type and the target becomes
        // null, as in Read(typeof(Player), "m_localPlayer").
        Type type = obj as Type ?? obj.GetType();
        MemberInfo member = Member(type, field);
        object target = obj is Type ? null : obj;
        return member is FieldInfo f ? f.GetValue(target) : ((PropertyInfo)member).GetValue(target);
    }

    /// <summary>
    /// The cast unboxes directly, so a value-type T must match the stored type exactly; an int
    /// field cannot be read as long.
    /// </summary>
    public static T Read<T>(object obj, string field) => (T)Read(obj, field);

    public static void Write(object obj, string field, object value)
    {
        // Only fields can be written, and a name that resolves to a property throws. Unlike Read,
        // a Type argument is not treated as static access.
        if (Member(obj.GetType(), field) is FieldInfo f) f.SetValue(obj, value);
        else throw new MissingFieldException(obj.GetType().FullName, field);
    }

    // Overload-tolerant invocation: trailing parameter changes are accepted only
    // when every supplied argument matches its position and old defaults are appended.
    public static object Call(object obj, string method, params object[] args)
    {
        Type type = obj as Type ?? obj.GetType();
        MethodInfo target = null;
        object[] callArgs = args;
        foreach (MethodInfo candidate in type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic
                     | BindingFlags.Instance | BindingFlags.Static))
        {
            if (candidate.Name != method) continue;
            ParameterInfo[] p = candidate.GetParameters();
            if (p.Length < args.Length) continue;
            bool ok = true;
            for (int i = 0; i < args.Length; i++)
                if (args[i] != null && !p[i].ParameterType.IsInstanceOfType(args[i])) { ok = false; break; }
            // Every parameter beyond the supplied arguments must be optional for the candidate to
            // qualify.
            for (int i = args.Length; i < p.Length; i++) if (!p[i].IsOptional) ok = false;
            // Among matches the one with the fewest parameters is kept, and on a tie the first
            // enumerated wins. For example, Call(x, "M", "a") with M(string) and M(string, int n =
            // 5) picks M(string).
            if (!ok || target != null && p.Length >= target.GetParameters().Length) continue;
            target = candidate;
            callArgs = new object[p.Length];
            // If only M(string, int n = 5) existed, callArgs becomes {"a", 5}: the supplied values
            // are copied, then each trailing slot takes its declared default.
            Array.Copy(args, callArgs, args.Length);
            for (int i = args.Length; i < p.Length; i++) callArgs[i] = p[i].DefaultValue;
        }
        if (target == null) throw new MissingMethodException(type.FullName, method);
        // The same Type-means-static rule as Read applies to the invocation target.
        return target.Invoke(obj is Type ? null : obj, callArgs);
    }

    /// <summary>
    /// Goes through Call, so an overload of GetAllPlayers whose parameters are all optional is
    /// accepted.
    /// </summary>
    public static IEnumerable AllPlayers() =>
        (IEnumerable)Call(typeof(Player), "GetAllPlayers");

    public static Player LocalPlayer => Read<Player>(typeof(Player), "m_localPlayer");


    /// <summary>
    /// Returns the first player whose network object is owned by the sender connection. A playerId
    /// of 0 skips the player-ID filter, and null means no player matched.
    /// </summary>
    internal static Player PlayerForSender(long sender, long playerId = 0)
    {
        foreach (Player p in Player.GetAllPlayers())
        {
            ZNetView net = p.GetComponent<ZNetView>();
            if (net && net.IsValid() && net.GetZDO().GetOwner() == sender
                && (playerId == 0 || p.GetPlayerID() == playerId)) return p;
        }
        return null;
    }

    /// <summary>
    /// True only when three conditions hold: the helm's recorded user is the local player's ID, the
    /// player is attached at the helm's point and animation, and the player's active doodad
    /// controller is this same helm.
    /// </summary>
    public static bool LocalPiloting(SkitaletsController controller)
    {
        Player p = LocalPlayer;
        if (!p || !controller) return false;
        ShipControlls controls = controller.GetComponentInChildren<ShipControlls>(true);
        return controls && controls.GetUser() == p.GetPlayerID()
            && AttachedAt(p, controls.m_attachPoint, controls.m_attachAnimation)
            && p.GetDoodadController() == controls;
    }

    /// <summary>
    /// Tells whether a living player sits at the given attach point, using live state for the owner
    /// of the player object and synced ZDO data for everyone else.
    /// </summary>
    internal static bool AttachedAt(Player player, Transform point, string animation)
    {
        if (!player || !point || player.IsDead()) return false;
        ZNetView pnet = player.GetComponent<ZNetView>();
        ZNetView cnet = point.GetComponentInParent<ZNetView>();
        if (!pnet || !cnet || !pnet.IsValid() || !cnet.IsValid()) return false;
        // The owner has authoritative state, so it checks the attach point's identity and a
        // world-space distance under 0.9 units.
        if (pnet.IsOwner()) return player.IsAttachedToShip() && player.GetAttachPoint() == point
            && Vector3.Distance(player.transform.position, point.position) < 0.9f;
        // Remote copies need three things. The player's transform must be synced to the object
        // holding the point, and its stored relative position must be within 0.6 units of the
        // point in that object's local space. The ZDO int under the animation-derived key must
        // also be nonzero.
        ZDO z = pnet.GetZDO();
        return z.GetConnectionZDOID(ZDOExtraData.ConnectionType.SyncTransform) == cnet.GetZDO().m_uid
            && Vector3.Distance(z.GetVec3(ZDOVars.s_relPosHash, Vector3.zero),
                cnet.transform.InverseTransformPoint(point.position)) < 0.6f
            && z.GetInt(438569 + ZSyncAnimation.GetHash(animation)) != 0;
    }


    public static bool ValidPilotSender(SkitaletsController controller, long sender)
    {
        ShipControlls controls = controller.GetComponentInChildren<ShipControlls>(true);
        if (!controls) return false;
        // A user ID of 0 means nobody holds the helm, so no sender can pass.
        long userId = Convert.ToInt64(Call(controls, "GetUser"));
        if (userId == 0) return false;
        // The sender must own a player whose ID is also the helm's user. If none is found,
        // AttachedAt receives null and returns false.
        Player player = PlayerForSender(sender, userId);
        return AttachedAt(player, controls.m_attachPoint, controls.m_attachAnimation)
            && (player != LocalPlayer || player.GetDoodadController() == controls);
    }

    public static void ValidateAdapter()
    {
        // Problems are accumulated rather than thrown one at a time, so a single exception lists
        // every mismatch.
        List<string> missing = new();
        foreach (string field in new[] { "m_body", "m_floatCollider" })
            if (AccessTools.Field(typeof(Ship), field) == null) missing.Add("Ship." + field);
        foreach (string field in new[] { "m_inventory", "m_width", "m_height" })
            if (AccessTools.Field(typeof(Container), field) == null) missing.Add("Container." + field);
        if (AccessTools.Field(typeof(Player), "m_localPlayer") == null) missing.Add("Player.m_localPlayer");
        if (AccessTools.Field(typeof(Player), "m_hovering") == null) missing.Add("Player.m_hovering");
        FieldInfo se = AccessTools.Field(typeof(SEMan), "m_statusEffectsHashSet");
        // Both the field's presence and its exact HashSet<int> type are required.
        if (se == null || se.FieldType != typeof(HashSet<int>))
            missing.Add("SEMan.m_statusEffectsHashSet: HashSet<int>");
        RequireMethod(missing, typeof(SE_Rested), "CalculateComfortLevel", typeof(int), typeof(Player));
        RequireMethod(missing, typeof(SE_Rested), "CalculateComfortLevel", typeof(int), typeof(bool), typeof(Vector3));
        RequireMethod(missing, typeof(Piece), "GetAllComfortPiecesInRadius", typeof(void), typeof(Vector3), typeof(float), typeof(List<Piece>));
        RequireMethod(missing, typeof(Piece), "GetComfort", typeof(int));
        RequireMethod(missing, typeof(SEMan), "GetStatusEffects", typeof(List<StatusEffect>));
        RequireMethod(missing, typeof(Player), "InShelter", typeof(bool));
        RequireMethod(missing, typeof(Player), "GetComfortLevel", typeof(int));
        RequireMethod(missing, typeof(Character), "Awake", typeof(void));
        RequireMethod(missing, typeof(Character), "UpdateMotion", typeof(void), typeof(float));
        // By-ref types are needed to match the ref or out parameters of GetRelativePosition.
        RequireMethod(missing, typeof(Character), "GetRelativePosition", typeof(bool), typeof(ZDOID).MakeByRefType(),
            typeof(string).MakeByRefType(), typeof(Vector3).MakeByRefType(), typeof(Quaternion).MakeByRefType(),
            typeof(Vector3).MakeByRefType());
        RequireMethod(missing, typeof(Player), "GetPlayerID", typeof(long));
        if (AccessTools.Method(typeof(Player), "GetAllPlayers", Type.EmptyTypes) == null)
            missing.Add("Player.GetAllPlayers()");
        // Either physics entry point is acceptable, and both may exist.
        if (ShipPhysicsMethod() == null) missing.Add("Ship.CustomFixedUpdate(float) / FixedUpdate()");
        RequireMethod(missing, typeof(ShipControlls), "GetUser", typeof(long));
        RequireMethod(missing, typeof(Hud), "SetupPieceInfo", typeof(void), typeof(Piece));
        FieldInfo requirements = AccessTools.Field(typeof(Hud), "m_requirementItems");
        if (requirements == null || requirements.FieldType != typeof(GameObject[])) missing.Add("Hud.m_requirementItems: GameObject[]");
        MethodInfo repair = AccessTools.Method(typeof(WearNTear), "Repair");
        if (repair == null || repair.ReturnType != typeof(bool)) missing.Add("WearNTear.Repair(): bool");
        if (AccessTools.Method(typeof(WearNTear), "RPC_Damage", new[] { typeof(long), typeof(HitData) }) == null)
            missing.Add("WearNTear.RPC_Damage(long, HitData)");
        if (AccessTools.Method(typeof(EnvMan), "GetWindDir") == null
            || AccessTools.Method(typeof(EnvMan), "GetWindIntensity") == null)
            missing.Add("EnvMan.GetWindDir() / GetWindIntensity()");
        if (missing.Count > 0)
        {
            // Before throwing, dumps filtered method signatures of these types so the log shows
            // what the installed game offers.
            foreach (Type type in new[] { typeof(Player), typeof(ShipControlls), typeof(Ship), typeof(WearNTear), typeof(EnvMan), typeof(Hud) })
                LogAdapterSignatures(type);
            throw new MissingMemberException("Required game API missing or changed: " + string.Join("; ", missing));
        }
        Plugin.Log.LogInfo("Adapter ready: helm GetUser() -> Player.GetPlayerID(); physics "
            + ShipPhysicsMethod()?.ToString());
    }

    private static void RequireMethod(List<string> missing, Type type, string name, Type result, params Type[] arguments)
    {
        MethodInfo method = AccessTools.Method(type, name, arguments);
        // The return type must equal result exactly, so a method with the right arguments but a
        // different return type is still reported.
        if (method == null || method.ReturnType != result) missing.Add($"{type.Name}.{name}(): {result.Name}");
    }

    private static void LogAdapterSignatures(Type type)
    {
        List<string> names = new();
        foreach (MethodInfo method in type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic
                     | BindingFlags.Instance | BindingFlags.Static))
        {
            string lower = method.Name.ToLowerInvariant();
            // Keeps only methods whose names relate to the checked members, to keep the dump
            // short.
            if (lower.Contains("user") || lower.Contains("control") || lower.Contains("fixedupdate")
                || lower.Contains("repair") || lower.Contains("rpc_damage") || lower.Contains("wind")
                || lower == "getplayerid" || lower == "getallplayers") names.Add(method.ToString());
        }
        // Ordinal sorting gives the same order on every run, which makes logs comparable.
        names.Sort(StringComparer.Ordinal);
        Plugin.Log.LogInfo($"Adapter signatures {type.FullName}: {string.Join("; ", names)}");
    }

    /// <summary>
    /// Prefers CustomFixedUpdate(float) and falls back to a parameterless FixedUpdate. Returns null
    /// if neither exists.
    /// </summary>
    public static MethodInfo ShipPhysicsMethod() =>
        AccessTools.Method(typeof(Ship), "CustomFixedUpdate", new[] { typeof(float) })
        ?? AccessTools.Method(typeof(Ship), "FixedUpdate", Type.EmptyTypes);
}
