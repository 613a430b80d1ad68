/*
 * Builds per-ship material palettes from materials found on native game prefabs. Find scans the
 * listed prefabs for a renderer/material whose name contains a keyword, and falls back to a given
 * material. Palette collects sail, wood, iron, silver, bronze, rope and core sources into 16
 * slots. It clones each slot, registers the clone with the owner and prepares it for moving
 * objects. It then applies per-ship keyword and colour tweaks. The other helpers query keyword
 * state and, only under a command-line flag, log detailed wood-material snapshots.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Logging;
using Jotunn.Managers;
using UnityEngine;

namespace ValheimAirships;

internal static class NativeAirshipMaterials {
    /// <summary>
    /// Evaluated once when the class initializes. It is true only when the game was launched with
    /// the -airships-smoke-test argument.
    /// </summary>
    private static readonly bool Diagnostics = Array.IndexOf(Environment.GetCommandLineArgs(), "-airships-smoke-test") >= 0;

    /// <summary>
    /// Searches wood_floor, wood_floor_1x1 and then Karve for a renderer or material name
    /// containing "wood" or "hull", and returns the fallback if nothing matches.
    /// </summary>
    internal static Material WoodSource(Material fallback) => Find(fallback, ["wood_floor", "wood_floor_1x1", "Karve"],
        "wood", "hull");
    /// <summary>
    /// Returns false for a null material or shader. If the shader's keyword space knows the
    /// keyword, its enabled state decides. Otherwise the plain shaderKeywords list is consulted,
    /// but only when the native reference uses the same shader, also lacks a valid local keyword,
    /// and lists the name itself.
    /// </summary>
    internal static bool ConfiguredKeyword(Material? material, string name, Material? nativeReference) {
        if (!material || !material!.shader) return false;
        var keyword = material.shader.keywordSpace.FindKeyword(name);
        if (keyword.isValid) return material.IsKeywordEnabled(keyword);
        if (nativeReference && nativeReference!.shader == material.shader &&
            !nativeReference!.shader.keywordSpace.FindKeyword(name).isValid &&
            Array.IndexOf(nativeReference!.shaderKeywords, name) >= 0) {
            return Array.IndexOf(material.shaderKeywords, name) >= 0;
        }
        return false;
    }
    /// <summary>
    /// Both forms are checked: the name must be absent from shaderKeywords, and the local keyword
    /// must be either invalid or disabled.
    /// </summary>
    internal static bool NoiseKeywordDisabled(Material material) {
        var keyword = material.shader.keywordSpace.FindKeyword("_VALUENOISEVERTEX_ON");
        return Array.IndexOf(material.shaderKeywords, "_VALUENOISEVERTEX_ON") < 0 &&
               (!keyword.isValid || !material.IsKeywordEnabled(keyword));
    }
    /// <summary>
    /// Does nothing unless Diagnostics is set. Writes one log line with three float properties (or
    /// "missing"), every texture property as name#instanceId, keyword checks and the enabled local
    /// keywords.
    /// </summary>
    internal static void LogWoodSnapshot(Material? material, string phase) {
        if (!Diagnostics) return;
        if (!material) {
            Plugin.Log.LogInfo($"Wood material {phase}: null");
            return;
        }
        var properties = new List<string>();
        foreach (var property in new[] { "_ValueNoise", "_ValueNoiseVertex", "_MoveableObject" })
            properties.Add(property + "=" + (material.HasProperty(property) ? material.GetFloat(property).ToString(CultureInfo.InvariantCulture) : "missing"));
        foreach (var property in material.GetTexturePropertyNames()) {
            var texture = material.GetTexture(property);
            properties.Add(property + "=" + (texture ? texture!.name + "#" + texture.GetInstanceID() : "null"));
        }
        properties.Add("checks: movableKeyword=" + material.IsKeywordEnabled("_MOVEABLEOBJECT_ON") +
            ", noiseKeyword=" + material.IsKeywordEnabled("_VALUENOISEVERTEX_ON") +
            ", normalKeyword=" + material.IsKeywordEnabled("_NORMALMAP") +
            ", mainGetter=" + (material.mainTexture ? material.mainTexture!.name : "null") +
            ", normalGetter=" + (material.HasProperty("_BumpMap") && material.GetTexture("_BumpMap") ? "present" : "null"));
        properties.Add("movableValid=" + material.shader.keywordSpace.FindKeyword("_MOVEABLEOBJECT_ON").isValid +
            ", noiseValid=" + material.shader.keywordSpace.FindKeyword("_VALUENOISEVERTEX_ON").isValid +
            ", enabledLocal=" + string.Join(";", Array.ConvertAll(material.enabledKeywords, keyword => keyword.name)));
        Plugin.Log.LogInfo($"Wood material {phase}: {material.name}#{material.GetInstanceID()} / {material.shader!.name}#{material.shader.GetInstanceID()}; keywords={string.Join(";", material.shaderKeywords)}; {string.Join(",", properties)}");
    }
    private static void SetIfPresent(Material material, string property, float value) {
        if (material.HasProperty(property)) material.SetFloat(property, value);
    }

    /// <summary>
    /// Each float is written only where the shader has the property. _MOVEABLEOBJECT_ON is enabled
    /// only when _MoveableObject exists. Ripple, sway and push distances are zeroed.
    /// </summary>
    internal static void ConfigureMovingMaterial(Material material) {
        SetIfPresent(material, "_MoveableObject", 1f);
        if (material.HasProperty("_MoveableObject")) material.EnableKeyword("_MOVEABLEOBJECT_ON");
        // Native wood shaders use local position for triplanar/frame noise; keep it tied to the object.
        SetIfPresent(material, "_TriplanarLocalPos", 1f);
        SetIfPresent(material, "_RippleDistance", 0f);
        SetIfPresent(material, "_SwayDistance", 0f);
        SetIfPresent(material, "_PushDistance", 0f);
    }

    /// <summary>
    /// Prefabs are tried in the order given, and each includes inactive children. Only mesh and
    /// skinned-mesh renderers count, and the first material whose lowercased "renderer material"
    /// text contains any keyword wins. For example, renderer "hull" with material "Karve_mat" gives
    /// "hull karve_mat", which matches "hull".
    /// </summary>
    private static Material Find(Material fallback, string[] prefabs, params string[] keywords) {
        foreach (var name in prefabs) {
            var prefab = PrefabManager.Instance.GetPrefab(name);
            if (!prefab) continue;
            foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true)) {
                if (renderer is not (MeshRenderer or SkinnedMeshRenderer)) continue;
                foreach (var material in renderer.sharedMaterials) {
                    if (!material) continue;
                    var text = (renderer.name + " " + material.name).ToLowerInvariant();
                    foreach (var keyword in keywords) if (text.Contains(keyword)) return material;
                }
            }
        }
        return fallback;
    }

    /// <summary>
    /// Looks up the Harpooned status effect by stable hash and returns the LineRenderer next to the
    /// first LineConnect in its start-effect prefabs. It returns null when ObjectDB is not ready or
    /// nothing is found.
    /// </summary>
    internal static LineRenderer? HarpoonRope() {
        if (!ObjectDB.instance) return null;
        var status = ObjectDB.instance.GetStatusEffect("Harpooned".GetStableHashCode());
        if (!status) return null;
        foreach (var effect in status.m_startEffects.m_effectPrefabs) {
            if (!effect.m_prefab) continue;
            var connect = effect.m_prefab.GetComponentInChildren<LineConnect>(true);
            if (connect) return connect.GetComponent<LineRenderer>();
        }
        return null;
    }

    /// <summary>
    /// Returns 16 cloned materials. The name selects per-ship variations, and hull is the fallback
    /// for every search except silver, bronze and core.
    /// </summary>
    internal static Material[] Palette(Material? hull, PrototypeVisualResources owner, string name) {
        var sail = Find(hull, ["Karve", "VikingShip", "piece_banner01"], "sail", "cloth", "banner");
        var wood = WoodSource(hull);
        LogWoodSnapshot(hull, name + " native boat donor");
        LogWoodSnapshot(wood, name + " native donor");
        var iron = Find(hull, ["iron_grate", "forge", "piece_chest"], "iron", "metal");
        // Silver, bronze and core fall back to the iron result, which itself falls back to hull.
        var silver = Find(iron, ["Silver", "WolfArmorChest", "forge"], "silver", "metal", "iron");
        var bronze = Find(iron, ["Bronze", "forge", "BronzeNails"], "bronze", "metal");
        var rope = Find(hull, ["Karve", "VikingShip"], "rope");
        var harpoonRope = HarpoonRope();
        // When the harpoon rope material exists, it replaces whatever rope material Find returned.
        if (harpoonRope && harpoonRope!.sharedMaterial) rope = harpoonRope!.sharedMaterial;
        var core = Find(iron, ["SurtlingCore", "piece_artisanstation"], "core", "surtling", "crystal");
        // Slot layout: 0-3 sail, 4-7 wood, 8-9 iron, 10 and 13 rope, 11-12 core, 14 silver, 15
        // iron. Strannik puts sail in slot 15, and caravan puts bronze in slot 9.
        var materials = new[] { sail, sail, sail, sail, wood, wood, wood, wood, iron, iron, rope, core, core, rope, silver, iron };
        if (name == "strannik") materials[15] = sail;
        if (name == "caravan") { materials[9] = bronze; materials[15] = iron; }
        var clones = new Material[materials.Length];
        for (var i = 0; i < clones.Length; i++) {
            // Every slot gets its own copy even when sources repeat, so the per-slot edits below
            // touch neither the native material nor other slots. Clones are named like
            // MA_caravan_Native_4.
            clones[i] = owner.Own(new Material(materials[i]) { name = $"MA_{name}_Native_{i}" });
            ConfigureMovingMaterial(clones[i]);
            // Wood slots 4-7 get value noise zeroed and the vertex-noise keyword disabled. Caravan
            // also drops parallax and sets bump scale to 0.6. The keyword list is logged before
            // and after.
            if (i >= 4 && i <= 7) {
                var original = string.Join(";", clones[i].shaderKeywords);
                SetIfPresent(clones[i], "_ValueNoise", 0);
                SetIfPresent(clones[i], "_ValueNoiseVertex", 0);
                clones[i].DisableKeyword("_VALUENOISEVERTEX_ON");
                if (name == "caravan") {
                    clones[i].DisableKeyword("_PARALLAXMAP");
                    SetIfPresent(clones[i], "_BumpScale", 0.6f);
                }
                Plugin.Log.LogInfo($"{name} rigid wood keywords slot {i}: {original} -> {string.Join(";", clones[i].shaderKeywords)}; valueNoise={(clones[i].HasProperty("_ValueNoise") ? clones[i].GetFloat("_ValueNoise").ToString() : "n/a")}; bump={(clones[i].HasProperty("_BumpScale") ? clones[i].GetFloat("_BumpScale").ToString() : "n/a")}");
                LogWoodSnapshot(clones[i], name + " clone slot " + i);
            }
            // Strannik tints sail slots 0 and 1 with two browns, the lighter one on slot 0.
            if (name == "strannik" && i is 0 or 1) {
                var color = i == 0 ? new Color(0.78f, 0.59f, 0.36f) : new Color(0.62f, 0.43f, 0.26f);
                if (clones[i].HasProperty("_Color")) clones[i].SetColor("_Color", color);
                if (clones[i].HasProperty("_BaseColor")) clones[i].SetColor("_BaseColor", color);
            }
            // Caravan tints slots 0 and 1 a pale cream and slot 2 a darker gold.
            if (name == "caravan" && i is >= 0 and <= 2) {
                var color = i == 2 ? new Color(0.7f, 0.52f, 0.16f) : new Color(0.88f, 0.84f, 0.72f);
                if (clones[i].HasProperty("_Color")) clones[i].SetColor("_Color", color);
                if (clones[i].HasProperty("_BaseColor")) clones[i].SetColor("_BaseColor", color);
            }
            // Caravan's core slot 11 gets emission enabled, with the orange colour written under
            // whichever emission property name the shader has.
            if (name == "caravan" && i == 11) {
                clones[i].EnableKeyword("_EMISSION");
                if (clones[i].HasProperty("_EmissionColor")) clones[i].SetColor("_EmissionColor", new Color(0.8f, 0.4f, 0.12f));
                if (clones[i].HasProperty("_EmissiveColor")) clones[i].SetColor("_EmissiveColor", new Color(0.8f, 0.4f, 0.12f));
            }
            // Slot 15 is darkened for every ship, so it applies to strannik's sail and caravan's
            // iron alike.
            if (i == 15) {
                if (clones[i].HasProperty("_Color")) clones[i].SetColor("_Color", new Color(0.12f, 0.1f, 0.08f));
                if (clones[i].HasProperty("_BaseColor")) clones[i].SetColor("_BaseColor", new Color(0.12f, 0.1f, 0.08f));
            }
            // Logs the source material, its shader and its main texture, or "no diffuse map" when
            // it has none.
            Plugin.Log.LogInfo($"{name} native material slot {i}: {materials[i]!.name} / {materials[i]!.shader!.name} / {(materials[i]!.mainTexture ? materials[i]!.mainTexture!.name : "no diffuse map")}");
            if (clones[i].HasProperty("_RippleDistance")) {
                // Shows the source ripple distance next to the clone's value, which
                // ConfigureMovingMaterial has already set to 0.
                Plugin.Log.LogInfo($"{name} rigid material slot {i}: ripple {materials[i]!.GetFloat("_RippleDistance")} -> {clones[i].GetFloat("_RippleDistance")}");
            }
        }
        return clones;
    }
}
