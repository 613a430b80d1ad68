/*
 * Collects the fixed Caravan measurements in model space: hull size, collision count, proxy names,
 * interaction points and moving collider boxes. The points are Vector3 offsets with x across the
 * ship, y up and z along it, with the bow at positive z as stated for the hull span. The three
 * MovingBox arrays are parallel: entry i of the centers and sizes belongs to the parent named at
 * entry i.
 */
using UnityEngine;

namespace ValheimAirships {
  /// <summary>The grounded Skitaletsen measurements used for every Caravan prefab built by this mod.</summary>
  internal static class CaravanLayout {
    internal const float HullWidth = 8.75f;
    /// <summary>Longitudinal span of the native wooden hull: -14.35 m at the stern to 14.35 m at the bow.</summary>
    internal const float HullProxyLength = 28.7f;
    internal const float LandingDepth = 4.83f;
    internal const int StaticCollisionCount = 221;
    internal const string CargoProxyName = "COL_CargoCrate0";
    internal const string FuelProxyName = "COL_CargoCrate1";
    internal static readonly Vector3 Wheel = new Vector3(0f, .89f, -1.48f);
    internal static readonly Vector3 HelmStanding = new Vector3(0f, 0f, -2.25f);
    internal static readonly Vector3 CargoHatch = new Vector3(-1.05f, 1.4383749f, 8.40f);
    internal static readonly Vector3 FuelHatch = new Vector3(2.3999999f, 1.2633747f, -.6000001f);
    internal static readonly Vector3 CargoHatchSize = new Vector3(1.7237501f, .04f, 1.652f);
    internal static readonly Vector3 FuelHatchSize = new Vector3(1.5487503f, .04f, 1.5645003f);
    internal static readonly Vector3 PassengerSeat = new Vector3(1.4f, .92f, -6.82f);
    internal static readonly Vector3 PassengerSeat2 = new Vector3(1.43f, .987f, -9.36f);
    internal static readonly Vector3 BowStanding = new Vector3(0f, .1290669f, 12.25f);
    internal static readonly Vector3 BowGrip = new Vector3(0f, .5890669f, 12.9f);
    /// <summary>
    /// The ladder top sits 0.02 − (−4.697637) ≈ 4.72 above the bottom, and its bottom is also
    /// shifted outboard in x.
    /// </summary>
    internal static readonly Vector3 LadderBottom = new Vector3(-6.2451777f, -4.697637f, .25f);
    internal static readonly Vector3 LadderTop = new Vector3(-3.65f, .02f, .25f);
    internal static readonly Vector3 LadderHandle = new Vector3(-4.40f, 1.25f, .25f);
    internal static readonly Vector3 WinchCenter = new Vector3(-4.64f, .45f, 4.375f);
    /// <summary>
    /// The socket matches WinchCenter in y and z but sits 0.35 further outboard in x.
    /// </summary>
    internal static readonly Vector3 AnchorSocket = new Vector3(-4.99f, .45f, 4.375f);
    internal static readonly Vector3 ClearanceCenter = new Vector3(0f, 4.04f, 0f);
    internal static readonly Vector3 ClearanceExtents = new Vector3(7.5f, 8.96f, 21.2f);
    /// <summary>
    /// All three arrays have seven entries in the same order. The two door entries are identical.
    /// </summary>
    internal static readonly string[] MovingBoxParents = {
      "CabinDoorBow", "CabinDoorAft", "Ladder0", "Ladder1", "Ladder2", "Ladder3", "Ladder4"};
    /// <summary>
    /// Each box's y center is half its height. The door boxes, at +0.945 for a height of 1.89, rise
    /// from the pivot. The ladder boxes, such as −0.756 for a height of 1.512, hang below it.
    /// </summary>
    internal static readonly Vector3[] MovingBoxCenters = {
      new Vector3(-.9450001f, .945f, -.0f), new Vector3(-.9450001f, .945f, -.0f),
      new Vector3(-.0f, -.756f, -.0f), new Vector3(-.0f, -.648f, -.0f),
      new Vector3(-.0f, -.54f, -.0f), new Vector3(.0f, -.54f, .0f), new Vector3(.0f, -.27f, .0f)
    };
    /// <summary>
    /// Ladder heights step down from 1.512 to 1.296, then 1.08 twice, then 0.54, while width and
    /// depth stay at 0.15 × 1.02.
    /// </summary>
    internal static readonly Vector3[] MovingBoxSizes = {
      new Vector3(1.8025001f, 1.89f, .2625f), new Vector3(1.8025001f, 1.89f, .2625f),
      new Vector3(.15f, 1.5119998f, 1.02f), new Vector3(.15f, 1.296f, 1.02f),
      new Vector3(.15f, 1.08f, 1.02f), new Vector3(.15f, 1.08f, 1.02f), new Vector3(.15f, .54f, 1.02f)
    };
  }
}
