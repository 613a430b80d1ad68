/*
 * Groups one set of airship readings as plain fields: text labels, flight and control values, load
 * and fuel figures, counts and two flags.
 */
using HarmonyLib;
using UnityEngine;

namespace ValheimAirships;

/// <summary>
/// As a struct, each assignment copies all fields, so editing a copy leaves the original unchanged.
/// </summary>
internal struct AirshipReadings {
  internal string Name;
  internal string Anchor;
  internal string Warning;
  internal float Altitude;
  internal float Ceiling;
  internal float Speed;
  internal float Heading;
  internal float Rudder;
  internal float RudderInput;
  internal float Throttle;
  internal float Mass;
  internal float Limit;
  internal float Minutes;
  internal float Hull;
  internal float Shell;
  internal float Payout;
  internal int Coal;
  internal int Wood;
  internal int Mode;
  internal int Preferred;
  internal bool Burner;
  internal bool Pilot;
}
