/*
 * Shifts the iron fittings of the two Caravan cabin door leaves along local z in the caller's
 * positions array, while part.Vertices keeps the source values. Slot 8 vertices are treated as
 * straps and slot 9 vertices as rings, and any other slot is left alone. Every shifted vertex is
 * range-checked, and both groups must be large enough, or InvalidDataException is thrown.
 */
using System;
using System.IO;
using Airships.Core;
using UnityEngine;

namespace ValheimAirships {
  /// <summary>Corrects the authored fit of each moving Caravan cabin door without changing any source data.</summary>
  internal static class CaravanDoorGeometry {
    internal const float StrapInset = 0.13f;
    internal const float RingInset = 0.20f;

    internal static void ApplyPositions(string modelName, ModelPart part, Vector3[] positions) {
      if (modelName != "caravan" && modelName != "caravan_lod1") return;
      if (part.Name != "CabinDoorBow" && part.Name != "CabinDoorAft") return;
      // The 656-triangle check applies to both models, and positions must be parallel to
      // part.Vertices.
      if (part.Indices.Length / 3 != 656 || positions.Length != part.Vertices.Length)
        throw new InvalidDataException("Caravan door fitting correction requires its audited leaf geometry");
      int straps = 0, rings = 0;
      for (int i = 0; i < part.Vertices.Length; i++) {
        var vertex = part.Vertices[i];
        if (vertex.Slot != 8 && vertex.Slot != 9) continue;
        // The source z must be intact, so running the correction twice on one array throws instead
        // of moving the fittings twice.
        if (Math.Abs(positions[i].z - vertex.Z) > 1e-5f) throw new InvalidDataException("Caravan door ironwork was already displaced");
        var value = positions[i];
        if (vertex.Slot == 8) {
          // Example: a strap vertex at z 0.30 ends up at 0.17. The audited band 0.2624–0.3676 maps
          // to 0.1324–0.2376.
          if (vertex.Z < .2624f || vertex.Z > .3676f) throw new InvalidDataException("Caravan door strap is outside its audited offset");
          value.z -= StrapInset;
          straps++;
        } else {
          if (vertex.Z < .3256f || vertex.Z > .3744f) throw new InvalidDataException("Caravan door ring is outside its audited offset");
          value.z -= RingInset;
          rings++;
        }
        positions[i] = value;
      }
      // Both counts are checked after the loop, so a leaf with too few fittings throws even though
      // its vertices have already been shifted.
      if (straps < 24 || rings < 24) throw new InvalidDataException("Caravan moving door has no original iron straps and ring");
      Plugin.Log.LogInfo("DOOR FITTINGS " + modelName + "; part=" + part.Name + "; strapVertices=" + straps
        + "; ringVertices=" + rings + "; strapShift=-0.13; ringShift=-0.20"
        + "; original source data unchanged");
    }
  }
}
