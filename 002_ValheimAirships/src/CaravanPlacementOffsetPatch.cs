/*
 * Rewrites Valheim's Player.UpdatePlacementGhost with a Harmony transpiler. It finds the single
 * Collider.ClosestPoint call, then the next Vector3 subtraction, which must have
 * transform.position and a local load before it and a local store after it. That subtraction
 * becomes a call to PlacementOffset, which also receives the placement ghost. For a Caravan ghost
 * carrying a SkitaletsController and a Ship with a float collider, the closest point is replaced
 * by the bottom center of the hull bounds. If the pattern doesn't match exactly, the method is
 * returned unchanged with a warning.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace ValheimAirships {
  /// <summary>Keeps Valheim's native console-ghost center near the cursor.</summary>
  [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
  internal static class CaravanPlacementOffsetPatch {
    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) {
      var method = instructions.ToList();
      var closest = AccessTools.Method(typeof(Collider), nameof(Collider.ClosestPoint));
      int closestIndex = method.FindIndex(instruction => instruction.Calls(closest));
      var subtract = AccessTools.Method(typeof(Vector3), "op_Subtraction");
      int subtraction = closestIndex < 0 ? -1 : method.FindIndex(closestIndex + 1, instruction => instruction.Calls(subtract));
      var position = AccessTools.PropertyGetter(typeof(Transform), nameof(Transform.position));
      // Each check guards the stack shape that the rewrite assumes: position and a loaded local
      // sit below the subtraction, and its result is stored into a local.
      if (closestIndex < 0 || method.Count(instruction => instruction.Calls(closest)) != 1
          || subtraction < closestIndex + 3 || subtraction + 1 >= method.Count
          || !method[subtraction - 2].Calls(position) || !IsLocal(method[subtraction - 1], "ldloc")
          || !IsLocal(method[subtraction + 1], "stloc")) {
        Plugin.Log.LogWarning("Caravan placement: the native collider offset was not found. Keeping the original placement calculation.");
        return method;
      }

      // The subtraction instruction is mutated rather than replaced, so any labels or blocks
      // attached to it stay valid.
      method[subtraction].opcode = OpCodes.Ldarg_0;
      method[subtraction].operand = null;
      // The stack then holds position, closest point and the ghost, which matches
      // PlacementOffset's three parameters. Its Vector3 result feeds the original store.
      method.InsertRange(subtraction + 1, new[] {
        new CodeInstruction(OpCodes.Ldfld, AccessTools.Field(typeof(Player), "m_placementGhost")),
        new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(CaravanPlacementOffsetPatch), nameof(PlacementOffset)))
      });
      return method;
    }

    /// <summary>
    /// Accepts "ldloc" and dotted forms such as "ldloc.s" or "ldloc.0", but not "ldloca", which
    /// loads an address.
    /// </summary>
    private static bool IsLocal(CodeInstruction instruction, string op) {
      return instruction.opcode.Name == op || instruction.opcode.Name.StartsWith(op + ".", System.StringComparison.Ordinal);
    }

    /// <summary>
    /// For a non-Caravan ghost this returns rootPosition − closestPoint, the same value as the
    /// original subtraction.
    /// </summary>
    private static Vector3 PlacementOffset(Vector3 rootPosition, Vector3 closestPoint, GameObject ghost) {
      Ship ship;
      SkitaletsController controller;
      if (ghost && string.Equals(ghost.name, AirshipDefinition.Caravan.Prefab, System.StringComparison.Ordinal)
          && ghost.TryGetComponent(out controller) && ghost.TryGetComponent(out ship) && ship.m_floatCollider) {
        var bounds = PrototypeVisuals.HullBounds(ghost.transform, ship.m_floatCollider);
        // The bounds are read as ghost-local values and converted to world space, using the lowest
        // y at the center of x and z.
        closestPoint = ghost.transform.TransformPoint(new Vector3(bounds.center.x, bounds.min.y, bounds.center.z));
      }
      return rootPosition - closestPoint;
    }
  }
}
