/*
 * Cable limits for anchor winches: 40 for large hulls and 20 otherwise. Saved lengths and radial
 * speeds are checked against that cap.
 */
using System;
namespace Airships.Core{public static class AnchorRules{public const double SkitaletsMaxCable=20,CaravanMaxCable=40,WinchSpeed=2;
public static double MaximumCable(bool large){return large?CaravanMaxCable:SkitaletsMaxCable;}
/// <summary>
/// A non-finite saved length restores as 0. Any other value is clamped into 0..maximum.
/// </summary>
public static double RestoreLength(double saved,double maximumLength){ValidateMaximum(maximumLength);return Rules.Finite(saved)?Math.Max(0,Math.Min(saved,maximumLength)):0;}
/// <summary>
/// Pulls a taut cable back within one step, but no faster than -1. With length 10, distance 12 and
/// step 0.5, max(-1,-4) = -1 caps the requested speed.
/// </summary>
public static double RadialSpeed(double requested,double distance,double length,double step,double maximumLength){ValidateMaximum(maximumLength);if(!Rules.Finite(requested)||!Rules.Finite(distance)||!Rules.Finite(length)||!Rules.Finite(step)||distance<0||length<0||length>maximumLength||step<=0)throw new ArgumentException("Invalid cable state");return Math.Min(requested,Math.Max(-1,(length-distance)/step));}
private static void ValidateMaximum(double maximumLength){if(!Rules.Finite(maximumLength)||maximumLength<=0)throw new ArgumentException("Invalid winch capacity");}}}
