/*
 * Prefix hides the game's ship HUD and skips the original update when the controlled ship has a
 * SkitaletsController; other ships update normally.
 */
namespace ValheimAirships;

using HarmonyLib;
using UnityEngine;

[HarmonyPatch(typeof(Hud), "UpdateShipHud")]
internal static class AirshipNativeHudPatch
{
    private static bool Prefix(Hud __instance, Player player)
    {
        Ship ship = player ? player.GetControlledShip() : null;
        if (!ship || !ship.GetComponent<SkitaletsController>()) return true;
        __instance.m_shipHudRoot.SetActive(false);
        return false;
    }
}
