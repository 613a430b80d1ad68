/*
 * Makes the build HUD show every resource cost of a SkitaletsController piece, plus a forge card
 * giving the in-range forge level against the required level. The prefix runs before the native
 * fill. It adds an AirshipRequirementLayout to the Hud, which clones and arranges extra cards when
 * the HUD has too few. For any other piece it restores the original card layout. The postfix then
 * overwrites the crafting-station card's amount with the forge comparison.
 */
using System;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimAirships;

[HarmonyPatch(typeof(Hud), nameof(Hud.SetupPieceInfo), typeof(Piece))]
internal static class AirshipRequirementsPatch
{
    private static void Prefix(Hud __instance, Piece __0)
    {
        var layout = __instance.GetComponent<AirshipRequirementLayout>();
        if (!__0 || !__0.GetComponent<SkitaletsController>())
        {
            if (layout) layout.Restore();
            return;
        }
        if (!layout) layout = __instance.gameObject.AddComponent<AirshipRequirementLayout>();
        // Example: five resources plus a crafting station need six cards.
        int required = __0.m_resources.Length + (__0.m_craftingStation ? 1 : 0);
        layout.EnsureCapacity(__instance, required);
    }

    [HarmonyPriority(Priority.Last)]
    private static void Postfix(Hud __instance, Piece __0)
    {
        if (!__0 || !__0.m_craftingStation || !__0.GetComponent<SkitaletsController>()) return;
        AirshipDefinition def = AirshipDefinition.For(__0.gameObject);
        int forge = AirshipBuildRules.ForgeLevelInRange(Player.m_localPlayer);
        // The station card sits right after the resource cards; Last priority lets this text
        // override other postfixes.
        TMP_Text text = __instance.m_requirementItems[__0.m_resources.Length].transform.Find("res_amount").GetComponent<TMP_Text>();
        text.text = forge + "/" + def.ForgeLevel;
        // Red marks a forge level below the definition's requirement.
        text.color = forge < def.ForgeLevel ? Color.red : Color.white;
    }
}

internal sealed class AirshipRequirementLayout : MonoBehaviour
{
    private GameObject[] original;
    private Vector2[] positions;
    private Vector3[] scales;

    internal void EnsureCapacity(Hud hud, int required)
    {
        GameObject[] live = hud.m_requirementItems;
        if (original == null)
        {
            // The snapshot is taken once; the cloned array keeps references to the original cards
            // after m_requirementItems is replaced.
            original = (GameObject[])live.Clone();
            positions = new Vector2[original.Length]; scales = new Vector3[original.Length];
            for (int i = 0; i < original.Length; i++)
            {
                positions[i] = ((RectTransform)original[i].transform).anchoredPosition;
                scales[i] = original[i].transform.localScale;
            }
        }
        // Restoring first stops earlier scaling or offsets from compounding across calls.
        Restore();
        // With enough original cards, the restored layout is used as is.
        if (original.Length >= required) return;
        if (original.Length == 0) throw new InvalidOperationException("HUD has no requirement card template");
        // Cards cloned by an earlier call are reused, so the array only grows.
        if (live.Length < required)
        {
            Array.Resize(ref live, required);
            for (int i = hud.m_requirementItems.Length; i < required; i++)
            {
                // Extra cards are inactive copies of the first card under the same parent.
                live[i] = UnityEngine.Object.Instantiate(original[0], original[0].transform.parent, false);
                live[i].name = "MA_Requirement_" + i;
                live[i].SetActive(false);
            }
            hud.m_requirementItems = live;
            Plugin.Log.LogInfo("Skitalets recipe HUD expanded to " + required + " cards; all resource costs retained.");
        }
        Arrange(live, required);
    }

    private void Arrange(GameObject[] slots, int required)
    {
        // Cards sharing one row are spread between the original end positions
        // and scaled down to fit; otherwise the extra cards stack below the
        // lowest original card at a measured pitch.
        bool shareOneRow = original.Length > 1;
        // A row counts as shared when every original card's y is within 1 unit of the first card's
        // y.
        for (int i = 1; i < positions.Length; i++) shareOneRow &= Mathf.Abs(positions[i].y - positions[0].y) < 1f;
        if (shareOneRow)
        {
            // Example: four original cards and six required give scale 0.667, with t = i/5 across
            // the row. Reaching here needs more than one original and fewer originals than
            // required, so required - 1 is at least 2.
            float scale = (float)original.Length / required;
            for (int i = 0; i < required; i++)
            {
                var rect = (RectTransform)slots[i].transform;
                rect.anchoredPosition = Vector2.Lerp(positions[0], positions[positions.Length - 1], (float)i / (required - 1));
                rect.localScale = scales[0] * scale;
            }
        }
        else
        {
            float top = positions.Min(p => p.y);
            var layoutItem = (RectTransform)original[0].transform;
            // Example: a 64-unit card at y-scale 1 gives a pitch of 72, with 32 as the lower
            // bound.
            float pitch = Mathf.Max(32f, layoutItem.rect.height * Mathf.Abs(scales[0].y) + 8f);
            for (int i = original.Length; i < required; i++)
                ((RectTransform)slots[i].transform).anchoredPosition = new Vector2(positions[0].x, top - pitch * (i - original.Length + 1));
        }
    }

    /// <summary>
    /// Only original cards are reset; cloned extras keep their last position and stay in the HUD
    /// array.
    /// </summary>
    internal void Restore()
    {
        if (original == null) return;
        for (int i = 0; i < original.Length; i++)
            if (original[i])
            {
                ((RectTransform)original[i].transform).anchoredPosition = positions[i];
                original[i].transform.localScale = scales[i];
            }
    }
}
