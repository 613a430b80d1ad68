/*
 * Holds the Transforms, lights and materials that make up an airship's moving visuals. Animate
 * updates them from one set of inputs: propellers, engine lights and glow follow throttle and
 * per-engine health, control surfaces follow steering and climb, and a smoothed cable length
 * drives the winch and anchor. Its only state across calls is that smoothed length. PartAt
 * classifies a local point as an engine, the envelope or neither.
 */
using System;
using UnityEngine;

namespace ValheimAirships {
  internal sealed class AirshipVisualRig : MonoBehaviour {
    /// <summary>
    /// Only Elevators gets the empty-array initializer, so Propellers and Engines stay null until
    /// assigned.
    /// </summary>
    internal Transform[] Propellers, Engines, Elevators = new Transform[0];
    /// <summary>
    /// EngineLights stays null until assigned. Animate indexes it, EngineGlowMaterials and
    /// engineHealth by propeller index, so each needs at least Propellers.Length entries.
    /// </summary>
    internal Light[] EngineLights, DeckLights = new Light[0], CabinLights = new Light[0];
    internal Light DeckLight;
    internal Material NativeHullMaterial, NativeWoodMaterial;
    internal float ElevatorDisplaySign = 1f;
    internal Material[] EngineGlowMaterials;
    internal Color GlowColor;
    internal Transform Envelope, Rudder, LowerRudder, AnchorMesh, Winch, Wheel;
    internal Bounds EnvelopeBounds, CameraEnvelopeBounds;
    internal Bounds[] EngineBounds;
    internal Vector3 WinchAxis = Vector3.right;
    internal LineRenderer Anchor;
    internal LineConnect AnchorConnection;
    /// <summary>
    /// A negative value marks "not yet shown", so the first Animate call starts the displayed cable
    /// at the current payout with no winch spin.
    /// </summary>
    private float visibleCable = -1f;
    internal void Animate(bool active, float throttle, float steering, float[] engineHealth, float payout,
        bool moored, bool deployed, float cableLength, Vector3 lineStart, Vector3 anchorEye, float climb = 0f) {
      for (int i = 0; i < Propellers.Length; i++) {
        float health = active ? Mathf.Clamp01(engineHealth[i]) : 0f;
        // Example: at full health and throttle 0.5, the spin rate is 240 + 600 = 840 degrees per
        // second. An inactive ship or a dead engine does not spin.
        Propellers[i].Rotate(Vector3.forward, health * (240f + 1200f * Mathf.Abs(throttle)) * Time.deltaTime, Space.Self);
        EngineLights[i].intensity = health * (0.2f + Mathf.Abs(throttle) * 0.45f);
        var glowMaterial = EngineGlowMaterials[i];
        var color = Color.white * (0.15f + 0.85f * health);
        // Each colour property is written only if the shader has it, so both the
        // "_Color"/"_EmissionColor" and "_BaseColor"/"_EmissiveColor" naming conventions are
        // covered.
        if (glowMaterial.HasProperty("_Color")) glowMaterial.SetColor("_Color", color);
        if (glowMaterial.HasProperty("_BaseColor")) glowMaterial.SetColor("_BaseColor", color);
        if (glowMaterial.HasProperty("_EmissionColor")) glowMaterial.SetColor("_EmissionColor", GlowColor * health * 1.5f);
        if (glowMaterial.HasProperty("_EmissiveColor")) glowMaterial.SetColor("_EmissiveColor", GlowColor * health * 1.5f);
      }
      Rudder.localRotation = Quaternion.Euler(0f, -steering * 25f, 0f);
      if (Wheel) Wheel.localRotation = Quaternion.Euler(0f, 0f, -steering * 110f);
      if (LowerRudder) LowerRudder.localRotation = Rudder.localRotation;
      foreach (var elevator in Elevators)
        if (elevator) elevator.localRotation = Quaternion.Euler(
          ElevatorDisplaySign * Mathf.Clamp(climb, -1f, 1f) * 20f, 0f, 0f);
      float previous = visibleCable < 0f ? payout : visibleCable;
      // The displayed cable moves at most 2 units per second, so a jump from 0 to 5 takes 2.5 s.
      // The winch turns 360 degrees per unit of change.
      visibleCable = Mathf.MoveTowards(previous, payout, 2f * Time.deltaTime);
      Winch.Rotate(WinchAxis, (visibleCable - previous) * 360f, Space.Self);
      var direction = (anchorEye - lineStart).normalized;
      // Short, slack-deployed or degenerate cables hang straight down; normalizing a zero vector
      // gives length 0, which fails the 0.1 test.
      if (direction.sqrMagnitude < .1f || visibleCable < .4f || (deployed && !moored)) direction = Vector3.down;
      // When moored with the cable paid out to within 0.03 of its full length, the anchor is drawn
      // at the real anchor eye instead of at the cable tip.
      bool contacted = moored && visibleCable >= cableLength - .03f;
      var shown = contacted ? anchorEye : lineStart + direction * Mathf.Max(.4f, visibleCable);
      AnchorMesh.position = shown - Vector3.up * .22f;
      AnchorMesh.rotation = Quaternion.Euler(0f, transform.eulerAngles.y, 0f);
      Anchor.transform.position = lineStart;
      AnchorConnection.m_noConnectionWorldOffset = shown - lineStart;
      float pathDistance = Vector3.Distance(lineStart, shown);
      // Slack applies only on contact. Example: cableLength 10 and distance 8 give 2/8 = 0.25. The
      // Max(1) guard keeps short spans from dividing by a tiny distance.
      AnchorConnection.SetSlack(contacted
        ? Mathf.Clamp((cableLength - pathDistance) / Mathf.Max(1f, pathDistance), 0f, .25f) : 0f);
    }
    /// <summary>
    /// Engines are tested first, so a point inside both an engine and the envelope returns that
    /// engine's index plus 1. The envelope returns 0 and anything else returns −1.
    /// </summary>
    internal int PartAt(Vector3 localPoint) {
      for (int i = 0; i < EngineBounds.Length; i++)
        if (EngineBounds[i].Contains(localPoint)) return i + 1;
      return EnvelopeBounds.Contains(localPoint) ? 0 : -1;
    }
  }
}
