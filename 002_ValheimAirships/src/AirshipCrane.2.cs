using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Airships.Core;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.UI;
using static ValheimAirships.Plugin;

namespace ValheimAirships;

internal sealed class AirshipCraneHandle:MonoBehaviour,Hoverable,Interactable {
  [SerializeField] internal AirshipCrane Owner;

  /// <summary>
  /// Colliders under the cargo box are the lift controls; any other handle is the crane itself.
  /// </summary>
  public string GetHoverName() { return Owner&&transform.IsChildOf(Owner.CargoBox)?"Управление подъёмником":"Грузовой кран"; }
  public float GetHoverOffset() { return 0; }
  public string GetHoverText() { return !Owner?"":Owner.LeverHover(); }
  /// <summary>
  /// Held interaction is ignored, so one press sends one request. Alt is passed through to Request.
  /// </summary>
  public bool Interact(Humanoid user,bool hold,bool alt) { return !hold&&Owner&&Owner.Request(user as Player,alt); }
  public bool UseItem(Humanoid user,ItemDrop.ItemData item) { return false; }
}

internal sealed class AirshipCraneCargoAccess:MonoBehaviour,Hoverable,Interactable {
  [SerializeField] internal AirshipCrane Owner;

  public string GetHoverName() { return "Подвесной грузовой ящик"; }
  public float GetHoverOffset() { return 0; }
  public string GetHoverText() {
    return !Owner?"":Localization.instance.Localize("Подвесной ящик — общий грузовой склад\n"
      +"[<color=yellow><b>$KEY_Use</b></color>] Открыть   [<color=yellow>Shift + $KEY_Use</color>] Поднимать\n"+Owner.Status);
  }
  public bool Interact(Humanoid user,bool hold,bool alt) {
    // Shift-use on the crate goes to the same Request path as the handle with alt set; plain use
    // opens the cargo.
    if(!hold&&Owner)return alt?Owner.Request(user as Player,true):Owner.OpenCargo(user as Player);
    return false;
  }
  public bool UseItem(Humanoid user,ItemDrop.ItemData item) { return false; }
}

[HarmonyPatch(typeof(InventoryGui),"UpdateContainer",typeof(Player))]
internal static class AirshipCraneInventoryDistancePatch {
  private static void Prefix(InventoryGui __instance,Player __0,out float __state) {
    AirshipCrane.InventoryDistance(__instance,__0,out __state);
  }
  private static void Postfix(InventoryGui __instance,float __state) {
    AirshipCrane.RestoreInventoryDistance(__instance,__state);
  }
  /// <summary>
  /// Postfix does not run when UpdateContainer throws, so this also restores the distance. It then
  /// returns the exception unchanged so it is still rethrown.
  /// </summary>
  private static Exception Finalizer(InventoryGui __instance,float __state,Exception __exception) {
    AirshipCrane.RestoreInventoryDistance(__instance,__state);return __exception;
  }
}

internal static class AirshipCraneGeometry {
  private static readonly Vector3 OldBoxMinimum=new Vector3(-7.47f,.24f,7.1f);
  private static readonly Vector3 OldBoxMaximum=new Vector3(-6f,1.88f,8.65f);

  /// <summary>
  /// Only the Rigging part of caravan and caravan_lod1 is filtered; every other model or part gets
  /// its indices back unchanged. The mesh must match exact triangle and vertex counts and sit at
  /// zero offset, otherwise this throws rather than cut the wrong triangles.
  /// </summary>
  internal static int[] RenderIndices(string modelName,ModelPart part) {
    bool large=modelName=="caravan",lod=modelName=="caravan_lod1";
    if((!large&&!lod)||part.Name!="Rigging")return part.Indices;
    int triangles=part.Indices.Length/3,perimeter=lod?4:6,removedBoxes=lod?578:1370;
    if(triangles!=(lod?29516:65136)||part.Vertices.Length!=(lod?55687:139712)
      ||part.X!=0||part.Y!=0||part.Z!=0)
      throw new InvalidDataException("Caravan crane render selection requires its audited source geometry");
    int[] ropeRuns=lod?new[]{16260,16600}:new[]{45168,45680};
    var hangingRope=new HashSet<int>();
    var sheaveCap=new List<int>();
    foreach(int run in ropeRuns) {
      // Runs and ranges count triangles. Full model: perimeter 6 gives a run of 504, with rope
      // from run+372 to run+504 (132) plus 4 tail triangles, so 136 per run and 272 for both. Lod:
      // 88+2 per run, 180 in all.
      int runIndex=run,runBytes=42*perimeter*2,tail=perimeter-2;
      for(int index=runIndex+31*perimeter*2;index<runIndex+runBytes;index++)hangingRope.Add(index);
      for(int index=runIndex+runBytes+tail;index<runIndex+runBytes+2*tail;index++)hangingRope.Add(index);
      int[] cap=new int[perimeter];
      for(int index=0;index<perimeter;index++) {
        // Cap vertices are the first vertex of every second triangle in ring 31, each checked to
        // sit at the sheave.
        int source=part.Indices[(runIndex+31*perimeter*2+index*2)*3];
        ModelVertex vertex=part.Vertices[source];
        if(vertex.Slot!=10||vertex.X<-7.1f||vertex.X>-6.95f||vertex.Y<4.1f||vertex.Y>4.27f||vertex.Z<7.8f||vertex.Z>7.95f)
          throw new InvalidDataException("Caravan crane rope cut is no longer at the fixed sheave");
        cap[index]=source;
      }
      // A triangle fan closes the cut rope end: perimeter-2 triangles per run, so 8 in the full
      // model and 4 in lod.
      for(int index=1;index<perimeter-1;index++){sheaveCap.Add(cap[0]);sheaveCap.Add(cap[index]);sheaveCap.Add(cap[index+1]);}
    }
    var selected=new List<int>(part.Indices.Length);int removedBoxVertices=0;
    for(int triangle=0;triangle<triangles;triangle++) {
      int index=triangle*3;int a=part.Indices[index],b=part.Indices[index+1],c=part.Indices[index+2];
      if(hangingRope.Contains(triangle)) {
        if(part.Vertices[a].Slot!=10||part.Vertices[b].Slot!=10||part.Vertices[c].Slot!=10)
          throw new InvalidDataException("Caravan crane rope selection contains non-rope geometry");
        continue;
      }
      // A triangle is dropped only when all three vertices are strictly inside the box.
      // removedBoxVertices counts triangles.
      if(InOldBox(part.Vertices[a])&&InOldBox(part.Vertices[b])&&InOldBox(part.Vertices[c])) {
        string key=part.Vertices[a].Slot.ToString();
        if(key!="4"&&key!="8"&&key!="10")
          throw new InvalidDataException("Caravan decorative crate selection contains an unexpected material");
        removedBoxVertices++;continue;
      }
      selected.Add(a);selected.Add(b);selected.Add(c);
    }
    selected.AddRange(sheaveCap);
    // Totals must add up: 65136-1370-272+8=63502, and for lod 29516-578-180+4=28762.
    if(removedBoxVertices!=removedBoxes||hangingRope.Count!=(lod?180:272)||sheaveCap.Count/3!=(lod?4:8)||selected.Count/3!=(lod?28762:63502))
      throw new InvalidDataException("Caravan decorative crate removal did not match its audited bounds and rope islands");
    Plugin.Log.LogInfo("CRANE RENDER FILTER "+modelName+"; part=Rigging; sourceTriangles="+triangles
      +"; removedBoxTriangles="+removedBoxVertices+"; removedHangingRopeTriangles="+hangingRope.Count
      +"; addedSheaveCapTriangles="+sheaveCap.Count/3+"; renderedTriangles="+(selected.Count/3)
      +"; remaining authored crate triangles=0; fixed winch leg and sheave wrap preserved");
    return selected.ToArray();
  }

  private static bool InOldBox(ModelVertex vertex) {
    return vertex.X>OldBoxMinimum.x&&vertex.X<OldBoxMaximum.x
      &&vertex.Y>OldBoxMinimum.y&&vertex.Y<OldBoxMaximum.y
      &&vertex.Z>OldBoxMinimum.z&&vertex.Z<OldBoxMaximum.z;
  }
}
