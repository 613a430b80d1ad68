/*
 * Hooks the game's build flow so that airship pieces follow AirshipBuildRules. The
 * UpdatePlacementGhost postfix runs the forge and surface checks only when the game already judges
 * the ghost valid. It stores the outcome on an AirshipPlacementPreview on the ghost, downgrades
 * the placement status and tints the ghost red. The Message prefix later reads that stored failure
 * to replace the game's generic messages with airship ones. Other patches add the forge level to
 * requirement and removal checks, and limit remote remove and repair RPCs by permission and
 * distance.
 */
using HarmonyLib;
using UnityEngine;

namespace ValheimAirships
{
    /// <summary>
    /// Per-ghost state shared by the surface and message patches, plus the cached resource result
    /// and tint bookkeeping.
    /// </summary>
    internal sealed class AirshipPlacementPreview : MonoBehaviour
    {
        private static readonly int BaseColor = Shader.PropertyToID("_BaseColor");
        private Transform tintedVisualRoot;
        private bool baseColorApplied;
        private float nextRequirementsCheck;
        private bool requirementsMet;
        private Piece checkedPiece;
        internal AirshipBuildRules.PlacementFailure Failure;
        internal Collider Obstruction;

        /// <summary>
        /// Recomputed when the piece changes or after 0.25 unscaled seconds. Because
        /// HaveRequirements is patched below, the cached result also includes the forge check.
        /// </summary>
        internal bool HaveResources(Player player, Piece piece)
        {
            // Keep the result briefly current rather than repeating inventory lookups every frame.
            float now = Time.unscaledTime;
            if (piece != checkedPiece || now >= nextRequirementsCheck)
            {
                checkedPiece = piece;
                nextRequirementsCheck = now + 0.25f;
                requirementsMet = player.HaveRequirements(piece, Player.RequirementMode.CanBuild);
            }
            return requirementsMet;
        }

        /// <summary>
        /// Tints the ghost red while it is invalid. The override is cleared only once when the
        /// ghost becomes valid again, so ResetValue is not called every frame.
        /// </summary>
        internal void ApplyTint(bool invalid, bool nativeValid)
        {
            MaterialMan materials = MaterialMan.instance;
            if (!materials) return;
            if (!invalid)
            {
                if (baseColorApplied) materials.ResetValue(gameObject, BaseColor);
                baseColorApplied = false;
                return;
            }

            // Red is set again on the first invalid frame, or when the visual root found differs
            // from the one last tinted.
            Transform visualRoot = transform.Find("MA_PrototypeVisuals");
            bool visualRootChanged = visualRoot && visualRoot != tintedVisualRoot;
            if (visualRootChanged || !baseColorApplied)
                materials.SetValue(gameObject, BaseColor, Color.red, visualRootChanged);
            if (visualRootChanged) tintedVisualRoot = visualRoot;
            baseColorApplied = true;
            // Forced only when the game's own status was Valid, meaning the failure came from the
            // airship rules or from resources.
            if (nativeValid) GetComponent<Piece>().SetInvalidPlacementHeightlight(true);
        }
    }

    [HarmonyPatch(typeof(Player), "HaveRequirements", new[] { typeof(Piece), typeof(Player.RequirementMode) })]
    internal static class AirshipForgeRequirementPatch
    {
        // Runs after other postfixes and only turns a true result false, for airship pieces
        // checked in CanBuild mode without the required forge.
        [HarmonyPriority(Priority.Last)]
        [HarmonyAfter("Example.ContainerCrafting")]
        private static void Postfix(Player __instance, Piece __0, Player.RequirementMode __1, ref bool __result)
        {
            if (__result && __0 && __0.GetComponent<SkitaletsController>()
                && __1 == Player.RequirementMode.CanBuild)
                __result = AirshipBuildRules.HasForge(__instance, AirshipDefinition.For(__0.gameObject).ForgeLevel);
        }
    }

    // Ship ghosts may be placed on water.
    [HarmonyPatch(typeof(Player), "PieceRayTest")]
    internal static class AirshipBuildRayPatch
    {
        /// <summary>
        /// Lets the ray test accept water while an airship ghost is held.
        /// </summary>
        private static void Prefix(ref bool water, GameObject ___m_placementGhost)
        {
            if (___m_placementGhost && ___m_placementGhost.GetComponent<SkitaletsController>())
                water = true;
        }
    }

    [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
    internal static class AirshipBuildSurfacePatch
    {
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(Player __instance, bool __0, GameObject ___m_placementGhost,
            ref Player.PlacementStatus ___m_placementStatus)
        {
            GameObject ghost = ___m_placementGhost;
            if (!ghost || !ghost.GetComponent<SkitaletsController>()) return;
            // The game's status before any change, kept for diagnostics.
            Player.PlacementStatus nativeStatus = ___m_placementStatus;
            var preview = ghost.GetComponent<AirshipPlacementPreview>();
            // An inactive ghost has nothing to check, so stale failure data is cleared.
            if (!ghost.activeInHierarchy)
            {
                if (preview)
                {
                    preview.Failure = AirshipBuildRules.PlacementFailure.None;
                    preview.Obstruction = null;
                }
                AirshipPlacementDiagnostics.RecordSurface(__instance, nativeStatus, null);
                return;
            }
            if (!preview) preview = ghost.AddComponent<AirshipPlacementPreview>();
            preview.Failure = AirshipBuildRules.PlacementFailure.None;
            preview.Obstruction = null;

            bool nativeValid = ___m_placementStatus == Player.PlacementStatus.Valid;
            // Airship checks only add to a native Valid status. A native failure keeps its own
            // status and leaves Failure at None.
            if (nativeValid)
            {
                preview.Failure = AirshipBuildRules.HasForge(__instance, AirshipDefinition.For(ghost).ForgeLevel)
                    ? AirshipBuildRules.CheckSurface(ghost, out preview.Obstruction)
                    : AirshipBuildRules.PlacementFailure.Forge;
                // A blocked clearance maps to the game's need-more-space status; every other
                // failure maps to Invalid.
                if (preview.Failure == AirshipBuildRules.PlacementFailure.Clearance)
                    ___m_placementStatus = Player.PlacementStatus.MoreSpace;
                else if (preview.Failure != AirshipBuildRules.PlacementFailure.None)
                    ___m_placementStatus = Player.PlacementStatus.Invalid;
            }

            AirshipPlacementDiagnostics.RecordSurface(__instance, nativeStatus, preview);
            bool invalid = ___m_placementStatus != Player.PlacementStatus.Valid;
            // Resources are checked only while the ghost is still valid, the first bool argument
            // is false and placement cost is enabled. A shortfall changes only the tint, not the
            // status.
            if (!invalid && !__0 && !__instance.PlacementCostDisabled)
            {
                Piece selected = __instance.GetSelectedPiece();
                if (selected && !preview.HaveResources(__instance, selected)) invalid = true;
            }
            preview.ApplyTint(invalid, nativeValid);
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.Message))]
    internal static class AirshipBuildMessagePatch
    {
        private static void Prefix(Player __instance, MessageHud.MessageType __0, ref string __1)
        {
            // Only centre messages for the local player are touched, only for the listed placement
            // keys and only while an airship ghost is held.
            if (__instance != Player.m_localPlayer || __0 != MessageHud.MessageType.Center) return;
            bool native = __1 == "$msg_missingrequirement";
            if (!native && __1 != "$msg_invalidplacement" && __1 != "$msg_needspace"
                && __1 != "$msg_blocked" && __1 != "$msg_nobuildzone" && __1 != "$msg_privatezone")
                return;
            GameObject ghost = AirshipBuildRules.Ghost(__instance);
            if (!ghost || !ghost.GetComponent<SkitaletsController>()) return;
            AirshipDefinition definition = AirshipDefinition.For(ghost);
            var preview = ghost.GetComponent<AirshipPlacementPreview>();
            var failure = preview ? preview.Failure : AirshipBuildRules.PlacementFailure.None;
            int found = -1;
            // For the game's missing-requirement message or a forge failure, the text becomes the
            // forge message only if the forge level in range is too low; otherwise it stays. found
            // stays -1 when no lookup is made.
            if (native || failure == AirshipBuildRules.PlacementFailure.Forge)
            {
                found = AirshipBuildRules.ForgeLevelInRange(__instance);
                if (found < definition.ForgeLevel)
                    __1 = Localization.instance.Localize("$ma_placement_forge", definition.ForgeLevel.ToString());
            }
            else if (__1 == "$msg_invalidplacement" && failure == AirshipBuildRules.PlacementFailure.Support)
            {
                // Support failures replace only the generic invalid-placement text.
                __1 = "$ma_placement_support";
            }
            if (native) AirshipPlacementDiagnostics.RecordRequirements(__instance, definition, found);
        }
    }

    [HarmonyPatch(typeof(Piece), nameof(Piece.CanBeRemoved))]
    internal static class AirshipRemoveRequirementPatch
    {
        private static void Postfix(Piece __instance, ref bool __result)
        {
            SkitaletsController airship = __instance.GetComponent<SkitaletsController>();
            if (!airship) return;
            // Removal also needs the airship's own CanRemove and a forge of the airship's level in
            // range of the local player.
            __result &= airship.CanRemove
                && AirshipBuildRules.HasForge(Player.m_localPlayer, airship.ForgeLevel);
        }
    }

    // Validate the original instance at the shared WearNTear RPC boundary.
    [HarmonyPatch(typeof(WearNTear), "RPC_Remove")]
    internal static class AirshipRemoteRemovePatch
    {
        private static bool Prefix(WearNTear __instance, long __0)
        {
            SkitaletsController airship = __instance.GetComponent<SkitaletsController>();
            // Returning false skips the original RPC; non-airship pieces always pass through.
            return !airship || (airship.CanRemove
                && AirshipBuildRules.RemoteAllowed(airship, __0));
        }
    }

    [HarmonyPatch(typeof(WearNTear), "RPC_Repair")]
    internal static class AirshipRemoteRepairPatch
    {
        private static bool Prefix(WearNTear __instance, long __0)
        {
            SkitaletsController airship = __instance.GetComponent<SkitaletsController>();
            // Repair requests for airships need the same permission and 20-unit range as removal,
            // but not CanRemove.
            return !airship || AirshipBuildRules.RemoteAllowed(airship, __0);
        }
    }
}
