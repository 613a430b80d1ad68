/*
 * Builds the cabin glass material by copying the first "crystal_window" material found among the
 * mesh renderers of the "crystal_wall_1x1" prefab, via Jotunn's prefab lookup. The copy goes to
 * owner.Own and then gets a moving-material setup, a pale tint at the fixed opacity, back-face
 * culling, a reduced bump scale and no value noise. If no suitable material exists, the caller's
 * fallback material is returned.
 */
using UnityEngine;

namespace ValheimAirships {
  /// <summary>Copies Valheim's native transparent material without changing the original model.</summary>
  internal static class CaravanGlazing {
    internal const float Opacity = 0.26f;
    internal const string Part = "CabinGlass";
    internal const int Slot = 15;
    /// <summary>
    /// This static flag makes the missing-material warning appear once per process, however many
    /// times CreateMaterial falls back.
    /// </summary>
    private static bool fallbackLogged;

    internal static Material CreateMaterial(PrototypeVisualResources owner, Material fallback) {
      var prefab = Jotunn.Managers.PrefabManager.Instance.GetPrefab("crystal_wall_1x1");
      if (prefab) {
        foreach (var renderer in prefab.GetComponentsInChildren<MeshRenderer>(true)) {
          foreach (var material in renderer.sharedMaterials) {
            // Unity's transparent queues start at 3000, so a same-named copy rendered as opaque is
            // skipped.
            if (!material || material.name != "crystal_window" || material.renderQueue < 3000) continue;
            var copy = new Material(material) {name = "MA_CaravanCabinGlass"};
            var glass = owner.Own(copy);
            NativeAirshipMaterials.ConfigureMovingMaterial(glass);
            // The alpha of this tint is Opacity, which is what makes the glass 26% opaque.
            glass.SetColor("_Color", new Color(.79f, .91f, .96f, Opacity));
            glass.SetFloat("_Cull", (float)UnityEngine.Rendering.CullMode.Back);
            glass.SetFloat("_BumpScale", .28f);
            glass.SetFloat("_ValueNoise", 0f);
            return glass;
          }
        }
      }
      if (!fallbackLogged) {
        Plugin.Log.LogWarning("Native transparent crystal wall material is unavailable. Caravan glazing uses the cabin's existing material.");
        fallbackLogged = true;
      }
      return fallback;
    }
  }
}
