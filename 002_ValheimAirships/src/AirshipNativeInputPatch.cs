using HarmonyLib;
using UnityEngine;

namespace ValheimAirships;

// Valheim applies WASD sailing directly in ApplyControlls. Skip it for ships
// that carry a SkitaletsController.
[HarmonyPatch(typeof(ShipControlls), "ApplyControlls")]
internal static class AirshipNativeInputPatch {
    /// <summary>
    /// Returning false skips native WASD sailing. Controls without a ship still run it.
    /// </summary>
    private static bool Prefix(ShipControlls __instance) =>
        !__instance.m_ship || !__instance.m_ship!.GetComponent<SkitaletsController>();
}
