using HarmonyLib;
using UnityEngine;

namespace ValheimAirships;

// Monster hits on airship parts are ignored; other hits are offered to the
// controller first. Parts without a controller keep native damage.
[HarmonyPatch(typeof(WearNTear), "RPC_Damage", [typeof(long), typeof(HitData)])]
internal static class AirshipMonsterDamagePatch {
    private static bool Prefix(WearNTear __instance, HitData __1) {
        var controller = __instance.GetComponentInParent<SkitaletsController>();
        if (!controller) return true;
        var attacker = __1.GetAttacker();
        // Hits from any non-player attacker are dropped. Hits with no attacker still reach the
        // controller.
        if (attacker && attacker is not Player) return false;
        // When HandleDamage returns true, native damage is skipped.
        return !controller!.HandleDamage(__1);
    }
}
