using HarmonyLib;
using UnityEngine;

namespace ValheimAirships;

// Ship.UpdateOwner may hand ZNetView ownership to another peer; save controller
// state before that and refresh ownership after.
[HarmonyPatch(typeof(Ship), "UpdateOwner")]
internal static class AirshipOwnerPatch {
    /// <summary>
    /// The prefix saves state before any ownership change, and the postfix reads ownership again
    /// afterwards.
    /// </summary>
    private static void Prefix(Ship __instance) {
        var controller = __instance.GetComponent<SkitaletsController>();
        if (controller) controller.SaveBeforeOwnerTransfer();
    }

    private static void Postfix(Ship __instance) {
        var controller = __instance.GetComponent<SkitaletsController>();
        if (controller) controller.RefreshOwnership();
    }
}
