/*
 * Intercepts WearNTear.Repair for parts under a SkitaletsController: it refuses with a centered
 * message when the controller disallows repair, and otherwise sends damaged ships through
 * RequestPartsRepair.
 */
using HarmonyLib;
using UnityEngine;

namespace ValheimAirships;

// Repairs of airship parts are gated by the controller; damaged parts are
// repaired through the controller's request instead of the native path.
[HarmonyPatch(typeof(WearNTear), nameof(WearNTear.Repair), [])]
internal static class AirshipRepairPatch {
    private static bool Prefix(WearNTear __instance, ref bool __result) {
        var controller = __instance.GetComponentInParent<SkitaletsController>();
        if (!controller) return true;
        if (!controller.RepairAllowed(Player.m_localPlayer)) {
            if (Player.m_localPlayer) Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                "Для ремонта: посадка, остановка, горелка выключена, кузница " + controller.ForgeLevel + ". На воде нужен якорь.");
            __result = false;
            return false;
        }
        if (controller.HasPartDamage) {
            // Keeps a one-second cooldown based on m_lastRepair. For example, a repair 0.4 s after
            // the last one returns false and requests nothing.
            if (Time.time - GameAccess.Read<float>(__instance, "m_lastRepair") < 1f) {
                __result = false;
                return false;
            }
            controller.RequestPartsRepair();
            // The repair counts as done and native Repair is skipped only when local m_health is
            // at or below the ZDO health, which defaults to m_health when the ZDO has none.
            if (GameAccess.Read<float>(__instance, "m_health") <= GameAccess.Read<ZNetView>(__instance, "m_nview")
                .GetZDO().GetFloat(ZDOVars.s_health, __instance.m_health)) {
                GameAccess.Write(__instance, "m_lastRepair", Time.time);
                __result = true;
                return false;
            }
        }
        // Ships without part damage, and parts whose local health is above the ZDO value, fall
        // through to the native repair.
        return true;
    }
}
