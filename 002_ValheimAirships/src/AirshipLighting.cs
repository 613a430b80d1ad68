/*
 * Keeps one on/off flag in the ship's ZDO and applies it to a set of lights and to the emission
 * colors of their fixtures' materials. Create records each light's intensity and each emission
 * color, then adds a cube switch. Update registers the toggle RPC once the view is valid and
 * reapplies whenever the stored flag differs from the last applied state. Interacting with the
 * switch sends the RPC; the owner checks the player, flips the flag, and other peers follow
 * through Update.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimAirships
{
    /// <summary>One ZDO-backed switch controls every caravan lamp and its lantern glow.</summary>
    internal sealed class AirshipLighting : MonoBehaviour
    {
        /// <summary>
        /// A missing value reads as on, so new ships start lit.
        /// </summary>
        internal const string StateKey = "ma_lights_on";
        private const string Rpc = "MA_WorkLights";
        private ZNetView view;
        private Ship ship;
        private Light[] lamps;
        private float[] strengths;
        private readonly List<EmissionSnapshot> emissions = new List<EmissionSnapshot>();
        private Material[] controlledMaterials = new Material[0];
        private Transform usePoint;
        private bool registered;
        private bool applied;
        private bool lastState;
        internal Vector3 SwitchStandingInModel { get; private set; }

        private sealed class EmissionSnapshot
        {
            internal Material Material;
            internal string Property;
            internal Color Color;
        }
        /// <summary>
        /// With no valid network view the lights count as on.
        /// </summary>
        internal bool IsOn => !view || !view.IsValid() || view.GetZDO().GetBool(StateKey, true);
        internal Light[] Lamps => lamps;
        /// <summary>
        /// A clone, so callers cannot change which materials are controlled.
        /// </summary>
        internal Material[] ControlledMaterials => (Material[])controlledMaterials.Clone();
        internal int EmissionPropertyCount => emissions.Count;

        /// <summary>
        /// True only if every recorded property still exists and matches its lit color, or black
        /// when off, within 0.0001 per RGBA channel; an empty snapshot list gives false.
        /// </summary>
        internal bool EmissionsMatch(bool on)
        {
            foreach (EmissionSnapshot emission in emissions)
            {
                if (!emission.Material || !emission.Material.HasProperty(emission.Property))
                {
                    return false;
                }
                Color actual = emission.Material.GetColor(emission.Property);
                Color expected = on ? emission.Color : Color.black;
                for (int channel = 0; channel < 4; channel++)
                {
                    if (Mathf.Abs(actual[channel] - expected[channel]) > 0.0001f)
                    {
                        return false;
                    }
                }
            }
            return emissions.Count > 0;
        }

        /// <summary>
        /// Without a standing position the standing point is 0.92 below the switch. Intensities and
        /// emission colors are read at this moment, so lights and materials must be in their lit
        /// state when this runs. Materials come only from mounts whose Lamp is one of lights, each
        /// material is recorded once, and both emission properties are recorded when a shader has
        /// both.
        /// </summary>
        internal static AirshipLighting Create(
            Transform root, AirshipVisualRig rig, Light[] lights,
            Vector3 switchPosition, Material metal,
            Vector3? standingPosition = null)
        {
            var lighting = rig.gameObject.AddComponent<AirshipLighting>();
            lighting.ship = root.GetComponent<Ship>();
            lighting.view = root.GetComponent<ZNetView>();
            lighting.SwitchStandingInModel = standingPosition
                ?? switchPosition - Vector3.up * 0.92f;
            lighting.lamps = lights;
            lighting.strengths = new float[lights.Length];
            for (int i = 0; i < lights.Length; i++)
            {
                lighting.strengths[i] = lights[i].intensity;
            }
            var materials = new HashSet<Material>();
            foreach (var mount in rig.GetComponentsInChildren<AirshipLampMount>(true))
            {
                if (!mount.Lamp || Array.IndexOf(lights, mount.Lamp) < 0
                    || mount.EmissiveMaterials == null)
                {
                    continue;
                }
                foreach (var material in mount.EmissiveMaterials)
                {
                    if (!material || !materials.Add(material))
                    {
                        continue;
                    }
                    foreach (string property in new[] { "_EmissionColor", "_EmissiveColor" })
                    {
                        if (material.HasProperty(property))
                        {
                            lighting.emissions.Add(new EmissionSnapshot {
                                Material = material, Property = property,
                                Color = material.GetColor(property)
                            });
                        }
                    }
                }
            }
            lighting.controlledMaterials = new List<Material>(materials).ToArray();
            var button = GameObject.CreatePrimitive(PrimitiveType.Cube);
            button.name = "MA_LightSwitch";
            button.transform.SetParent(rig.transform, false);
            button.transform.localPosition = switchPosition;
            button.transform.localScale = new Vector3(0.18f, 0.24f, 0.12f);
            // The piece layer lets the player's interaction raycast find the switch and reach
            // AirshipLightSwitch.
            button.layer = LayerMask.NameToLayer("piece");
            button.GetComponent<Renderer>().sharedMaterial = metal;
            button.AddComponent<AirshipLightSwitch>().Lighting = lighting;
            lighting.usePoint = button.transform;
            // Applied at once so the stored state shows before the first Update.
            lighting.Apply(lighting.IsOn);
            return lighting;
        }

        /// <summary>
        /// The view may not be valid yet during Create, so RPC registration waits for the first
        /// frame where it is.
        /// </summary>
        private void Update()
        {
            if (view && view.IsValid() && !registered)
            {
                view.Register(Rpc, new Action<long>(OnToggle));
                registered = true;
            }
            bool wanted = IsOn;
            if (!applied || wanted != lastState)
            {
                Apply(wanted);
            }
        }

        /// <summary>
        /// Off disables each light, sets its intensity to zero and turns recorded emissions black;
        /// on restores the recorded values. Destroyed lights and materials are skipped.
        /// </summary>
        private void Apply(bool on)
        {
            if (lamps == null)
            {
                return;
            }
            for (int i = 0; i < lamps.Length; i++)
            {
                if (!lamps[i])
                {
                    continue;
                }
                lamps[i].enabled = on;
                lamps[i].intensity = on ? strengths[i] : 0f;
            }
            foreach (var emission in emissions)
            {
                if (emission.Material)
                {
                    emission.Material.SetColor(emission.Property, on ? emission.Color : Color.black);
                }
            }
            applied = true;
            lastState = on;
        }

        /// <summary>
        /// Distance is measured from one unit above the player's position to the switch, with a 3 m
        /// limit, and the player must also stand on the ship's deck.
        /// </summary>
        private bool CanUse(Player player)
        {
            return player && !player.IsDead() && usePoint && ship
                && Vector3.Distance(player.transform.position + Vector3.up, usePoint.position) <= 3f
                && AirshipHelmArea.OnPhysicalDeck(ship, player);
        }

        /// <summary>
        /// Fails before the RPC is registered; otherwise the toggle request goes to the view's
        /// owner.
        /// </summary>
        internal bool Request(Player player)
        {
            if (!registered || !CanUse(player))
            {
                return false;
            }
            view.InvokeRPC(Rpc);
            return true;
        }

        /// <summary>
        /// Only the owner writes the flag, and it checks the sender again because a request may
        /// come from any peer. The owner applies at once; other peers pick up the change in Update.
        /// </summary>
        private void OnToggle(long sender)
        {
            if (!view || !view.IsValid() || !view.IsOwner()
                || !CanUse(GameAccess.PlayerForSender(sender)))
            {
                return;
            }
            view.GetZDO().Set(StateKey, !IsOn);
            Apply(IsOn);
        }
    }

    /// <summary>
    /// Hover text reports the current IsOn state. Interact ignores held presses and returns false
    /// for non-player users or when no lighting is attached.
    /// </summary>
    internal sealed class AirshipLightSwitch : MonoBehaviour, Hoverable, Interactable
    {
        internal AirshipLighting Lighting;
        public string GetHoverName() => "Освещение";
        public float GetHoverOffset() => 0f;
        public string GetHoverText() => Localization.instance.Localize(
            "Освещение: " + (Lighting && Lighting.IsOn ? "включено" : "выключено")
            + "\n[<color=yellow><b>$KEY_Use</b></color>] Переключить");
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            return !hold && Lighting && Lighting.Request(user as Player);
        }
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    }
}
