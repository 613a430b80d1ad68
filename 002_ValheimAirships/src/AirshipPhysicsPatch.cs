/*
 * Skips the ship method that GameAccess.ShipPhysicsMethod resolves when the ship's
 * SkitaletsController reports OverridesShipPhysics; any other ship keeps native physics.
 */
using HarmonyLib;
using System.Reflection;
using UnityEngine;

namespace ValheimAirships;

[HarmonyPatch]
internal static class AirshipPhysicsPatch {
    private static MethodBase TargetMethod() => GameAccess.ShipPhysicsMethod();
    private static bool Prefix(Ship __instance) {
        var controller = __instance.GetComponent<SkitaletsController>();
        return !controller || !controller.OverridesShipPhysics;
    }
}
