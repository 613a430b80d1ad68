using HarmonyLib;
using UnityEngine;

namespace ValheimAirships;

// Opening a container may move ZNetView ownership; save controller state before
// the request and refresh ownership after it.
[HarmonyPatch(typeof(Container), "RPC_RequestOpen")]
internal static class AirshipCargoOwnerPatch {
    /// <summary>
    /// Any container under a controller brings the airship's state along before an open request can
    /// move ownership.
    /// </summary>
    private static void Prefix(Container __instance) {
        var controller = __instance.GetComponentInParent<SkitaletsController>();
        if (controller) controller.SaveBeforeOwnerTransfer();
    }

    private static void Postfix(Container __instance) {
        var controller = __instance.GetComponentInParent<SkitaletsController>();
        if (controller) controller.RefreshOwnership();
    }
}

// Stack requests are handled the same way as open requests.
[HarmonyPatch(typeof(Container), "RPC_RequestStack")]
internal static class AirshipCargoStackOwnerPatch {
    /// <summary>
    /// The stack request uses the same save and refresh pair as the open request.
    /// </summary>
    private static void Prefix(Container __instance) {
        var controller = __instance.GetComponentInParent<SkitaletsController>();
        if (controller) controller.SaveBeforeOwnerTransfer();
    }

    private static void Postfix(Container __instance) {
        var controller = __instance.GetComponentInParent<SkitaletsController>();
        if (controller) controller.RefreshOwnership();
    }
}

// Only the ZNetView owner may take all items. Otherwise request opening the
// container through the normal interaction and report failure for now.
[HarmonyPatch(typeof(Container), "TakeAll")]
internal static class AirshipCargoTakeAllPatch {
    /// <summary>
    /// An invalid ZNetView fails at once. The owner saves state and then runs the native TakeAll.
    /// </summary>
    private static bool Prefix(Container __instance, Humanoid __0, ref bool __result) {
        var controller = __instance.GetComponentInParent<SkitaletsController>();
        if (!controller) return true;
        var view = controller!.GetComponent<ZNetView>();
        if (!view || !view!.IsValid()) {
            __result = false;
            return false;
        }
        if (view!.IsOwner()) {
            controller.SaveBeforeOwnerTransfer();
            return true;
        }
        // A non-owner goes through the normal Interact open path instead. The take is reported as
        // failed, so the player has to try again once ownership arrives.
        __instance.Interact(__0, false, false);
        __result = false;
        return false;
    }
}
