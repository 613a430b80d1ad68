/*
 * Hides the lantern enclosures and refits the lantern posts in the "Rigging" part of the "caravan"
 * and "caravan_lod1" models, and leaves every other model and part unchanged. Both entry points
 * first call Selected, which also checks that the triangle and vertex counts match the expected
 * mesh. ApplyPositions edits a caller-owned positions array: it lowers the upper ends of eight
 * posts and raises eight plates. RenderIndices returns a new index list with the listed enclosure
 * triangles removed. The two tables used are the low set for "caravan_lod1" and the high set
 * otherwise, and any mismatch throws InvalidDataException instead of producing partial geometry.
 */
using System;
using System.Collections.Generic;
using Airships.Core;
using UnityEngine;

namespace ValheimAirships {
  /// <summary>Removes the flat enclosures from the authored deck lanterns and moves only their metal carriers.</summary>
  internal static class AirshipTableLampGeometry {
    /// <summary>
    /// Height added to every plate vertex, and also built into each post's shift so the shortened
    /// post still meets the raised plate.
    /// </summary>
    internal const float Raise = 0.25f;
    /// <summary>
    /// Half-open triangle ranges [start, end) into part.Indices, removed from rendering on the
    /// full-detail mesh. Their lengths add up to the checked total: 736 + 8 × 426 = 4144.
    /// </summary>
    private static readonly int[,] HighRemoved = new int[,] {
      {27668,28404},{28540,28966},{29102,29528},{29664,30090},{30226,30652},{30788,31214},{31350,31776},{31912,32338},{32474,32900}};
    /// <summary>
    /// Half-open vertex ranges, one row per orientation 0–7. Each range ends exactly where the
    /// matching HighPlates range starts, as in 81426–81546 followed by 81546–81800.
    /// </summary>
    private static readonly int[,] HighPosts = new int[,] {
      {81426,81546},{79898,80018},{84532,84648},{82988,83108},{87617,87729},{86082,86194},{90728,90848},{89173,89293}};
    /// <summary>
    /// Y of each orientation's plate underside. It is used both to compute the post shift and as
    /// the lower bound of the plate range check.
    /// </summary>
    private static readonly float[] HighPlateBottom = new float[] {
      0.5337495f,0.5337495f,0.5337495f,0.5337495f,1.18125f,1.18125f,0.5337495f,0.5337495f};
    private static readonly float[] HighPostTop = new float[] {
      1.295f,1.295f,1.295f,1.295f,1.9424995f,1.9424995f,1.295f,1.295f};
    private static readonly int[,] HighPlates = new int[,] {
      {81546,81800},{80018,80264},{84648,84898},{83108,83356},{87729,87975},{86194,86430},{90848,91102},{89293,89544}};
    /// <summary>
    /// Same layout for "caravan_lod1". The removed ranges add up to 1090 triangles, which is the
    /// count RenderIndices requires.
    /// </summary>
    private static readonly int[,] LowRemoved = new int[,] {
      {9620,9818},{9858,9984},{10024,10118},{10158,10284},{10324,10450},{10490,10604},{10644,10762},{10802,10896},{10936,11030}};
    private static readonly int[,] LowPosts = new int[,] {
      {29229,29265},{28731,28767},{30129,30165},{29631,29667},{31089,31125},{30627,30663},{31965,32001},{31563,31599}};
    private static readonly float[] LowPlateBottom = new float[] {
      0.5370721f,0.53707165f,0.5370721f,0.53707165f,1.1845726f,1.1845726f,0.53707165f,0.53707165f};
    private static readonly float[] LowPostTop = new float[] {
      1.2913545f,1.2913541f,1.2913541f,1.2913541f,1.9388541f,1.9388541f,1.2913545f,1.2913545f};
    private static readonly int[,] LowPlates = new int[,] {
      {29265,29349},{28767,28851},{30165,30249},{29667,29751},{31125,31209},{30663,30747},{32001,32085},{31599,31683}};

    /// <summary>
    /// The operator precedence reads as (not caravan and not lod1) or not Rigging, so only those
    /// two models' Rigging parts pass. Any other model or part returns false instead of throwing.
    /// </summary>
    private static bool Selected(string modelName, ModelPart part, out bool low) {
      low = modelName == "caravan_lod1";
      if (modelName != "caravan" && !low || part.Name != "Rigging") return false;
      int expectedVertices = low ? 55687 : 139712;
      if (part.Indices.Length / 3 != (low ? 29516 : 65136) || part.Vertices.Length != expectedVertices)
        throw new System.IO.InvalidDataException("Table lantern replacement requires the audited Caravan deck geometry");
      return true;
    }

    /// <summary>
    /// Edits positions in place, where index i must mean the same vertex as part.Vertices[i]. Every
    /// touched vertex must still hold its source Y, so a second call on the same array throws.
    /// </summary>
    internal static void ApplyPositions(string modelName, ModelPart part, Vector3[] positions) {
      bool low;
      if (!Selected(modelName, part, out low)) return;
      var posts = low ? LowPosts : HighPosts;
      var plateBottom = low ? LowPlateBottom : HighPlateBottom;
      var postTop = low ? LowPostTop : HighPostTop;
      int changed = 0;
      for (int orientation = 0; orientation < 8; orientation++) {
        int orientationChanged = 0;
        // Example, high orientation 0: 1.295 − (0.5337495 + 0.02 + 0.25) = 0.4912505. The post top
        // drops to 0.8037495, which is 0.02 above the plate bottom after Raise lifts it to
        // 0.7837495.
        float shift = postTop[orientation] - (plateBottom[orientation] + 0.02f + Raise);
        for (int i = posts[orientation, 0]; i < posts[orientation, 1]; i++) {
          var original = part.Vertices[i];
          if (original.Slot != 8 || Math.Abs(positions[i].y - original.Y) > 1e-5f)
            throw new System.IO.InvalidDataException("Lantern post selection contains changed or non-metal source vertices");
          // A vertex counts as the upper end when it lies within 0.025 below the top. A vertex
          // between 0.31 and that band throws, so only lower vertices at or below 0.31 stay in
          // place.
          if (original.Y > postTop[orientation] - 0.025f) {
            if (original.Y > postTop[orientation] + 0.00002f)
              throw new System.IO.InvalidDataException("Lantern post exceeds audited top plane");
            positions[i] = new Vector3(positions[i].x, positions[i].y - shift, positions[i].z);
            orientationChanged++;
          } else if (original.Y > 0.31f) throw new System.IO.InvalidDataException("Lantern post has an unexpected middle vertex");
        }
        // Each orientation needs at least 12 moved vertices. This means a post whose upper end has
        // fewer vertices is rejected rather than partly shortened.
        if (orientationChanged < 12) throw new System.IO.InvalidDataException("Lantern post has no closed upper end to shorten");
        changed += orientationChanged;
      }

      var plates = low ? LowPlates : HighPlates;
      int raised = 0;
      for (int orientation = 0; orientation < 8; orientation++) {
        // Every plate vertex must be slot 8, unchanged, and lie within 0.125 above its plate
        // bottom before the whole plate moves up by Raise.
        for (int i = plates[orientation, 0]; i < plates[orientation, 1]; i++) {
          var original = part.Vertices[i];
          if (original.Slot != 8 || Math.Abs(positions[i].y - original.Y) > 1e-5f ||
              original.Y < plateBottom[orientation] - 0.0001f || original.Y > plateBottom[orientation] + 0.125f)
            throw new System.IO.InvalidDataException("Table lantern support cup no longer matches its audited source geometry");
          positions[i] = new Vector3(positions[i].x, positions[i].y + Raise, positions[i].z);
          raised++;
        }
      }
      Plugin.Log.LogInfo("TABLE LANTERN POSTS " + modelName + "; shortened=8; changedUpperVertices=" + changed +
        "; native bottom plates=8; original lower roots preserved; raisedCupVertices=" + raised + "; raise=" + Raise);
    }

    /// <summary>
    /// The set is keyed from part.Indices, which is the source order, but it filters the caller's
    /// input. A triangle therefore drops only if it keeps the same three indices in the same order.
    /// </summary>
    internal static int[] RenderIndices(string modelName, ModelPart part, int[] input) {
      bool low;
      if (!Selected(modelName, part, out low)) return input;
      // The input must already be reduced to exactly 28762 triangles (low) or 63502 triangles
      // (high) before this filter runs.
      if (input.Length / 3 != (low ? 28762 : 63502))
        throw new System.IO.InvalidDataException("Table lamp filtering must follow the audited crane filtering");
      var removed = low ? LowRemoved : HighRemoved;
      var set = new HashSet<ulong>();
      for (int zone = 0; zone < removed.GetLength(0); zone++)
        for (int triangle = removed[zone, 0]; triangle < removed[zone, 1]; triangle++) {
          int o = triangle * 3;
          int a = part.Indices[o], b = part.Indices[o + 1], c = part.Indices[o + 2];
          // Only slots 8 and 11 may occur in a removed triangle, so a range that has drifted onto
          // other geometry throws.
          foreach (int vertex in new int[] { a, b, c })
            if (part.Vertices[vertex].Slot != 8 && part.Vertices[vertex].Slot != 11)
              throw new System.IO.InvalidDataException("Table lamp selection contains an unrelated material");
          if (!set.Add(Key(a, b, c))) throw new System.IO.InvalidDataException("Duplicate authored deck lantern triangle");
        }
      int skipped = 0;
      var output = new List<int>(input.Length);
      for (int o = 0; o < input.Length; o += 3) {
        int a = input[o], b = input[o + 1], c = input[o + 2];
        if (set.Contains(Key(a, b, c))) skipped++; else { output.Add(a); output.Add(b); output.Add(c); }
      }
      // Each counted triangle must be skipped exactly once. Worked numbers: 28762 − 1090 = 27672
      // and 63502 − 4144 = 59358.
      if (skipped != (low ? 1090 : 4144) || skipped != set.Count || output.Count / 3 != (low ? 27672 : 59358))
        throw new System.IO.InvalidDataException("Table lantern removal does not match the eight audited source fixtures");
      Plugin.Log.LogInfo("TABLE LANTERN FILTER " + modelName + "; removedEnclosureTriangles=" + skipped +
        "; retainedOriginalPlates=8; renderedTriangles=" + (output.Count / 3) + "; source data unchanged");
      return output.ToArray();
    }

    /// <summary>
    /// Packs the three indices into 18-bit fields at bits 36, 18 and 0. The fields don't overlap
    /// while every index is below 262144, and the largest audited mesh has 139712 vertices.
    /// </summary>
    private static ulong Key(int a, int b, int c) {
      return ((ulong)(uint)a << 36) | ((ulong)(uint)b << 18) | (uint)c;
    }
  }
}
