/*
 * Static helpers for a hull's motion: a pitch and roll target, a spring-damper that drives the
 * hull toward it, a contact filter for acceleration, and a ramp after a collision. Target and
 * Spring both clamp load to 0..1 and respond less for large hulls and heavier loads.
 */
using System;
namespace Airships.Core{public struct TiltTarget{public double Pitch,Roll;public TiltTarget(double pitch,double roll){Pitch=pitch;Roll=roll;}}
public struct MotionVector{public double X,Y,Z; public MotionVector(double x,double y,double z){X=x;Y=y;Z=z;}}
public static class AirshipMotion{
/// <summary>
/// Non-finite input or a non-positive speed or turn limit throws. A resting ship returns zero tilt
/// before wind or turning is applied.
/// </summary>
public static TiltTarget Target(double yawRate,double signedSpeed,double maximumSpeed,double maximumTurn,double forwardAcceleration,double windRight,double windForward,double windStrength,double phase,double load,bool large,bool resting,bool moored){if(!Rules.Finite(yawRate)||!Rules.Finite(signedSpeed)||!Rules.Finite(maximumSpeed)||!Rules.Finite(maximumTurn)||!Rules.Finite(forwardAcceleration)||!Rules.Finite(windRight)||!Rules.Finite(windForward)||!Rules.Finite(windStrength)||!Rules.Finite(phase)||!Rules.Finite(load)||maximumSpeed<=0||maximumTurn<=0)throw new ArgumentOutOfRangeException("Invalid airship attitude input");if(resting)return new TiltTarget(0,0);
// Large hulls and heavy loads tilt less: large at full load gives response = 0.75/1.25 = 0.6. Mooring
// cuts wind to 30%.
load=Rules.Clamp(load,0,1);windStrength=Rules.Clamp(windStrength,0,1);double response=(large?0.75:1)/(1+0.25*load),wind=windStrength*(moored?0.3:1);
// Turn roll has the opposite sign to yaw rate times speed and reaches at most 8. A full turn at
// full forward speed gives -8, and the same turn in reverse gives +8.
double turn=-Rules.Clamp(yawRate/maximumTurn,-1,1)*Rules.Clamp(signedSpeed/maximumSpeed,-1,1)*8;
// Wind adds a side lean plus a slow sine sway, up to 1.4+1.2 = 2.6, so the ±8 clamp can cut the
// sum.
turn+=wind*(Rules.Clamp(windRight,-1,1)*1.4+Math.Sin(phase*0.73)*1.2);
// Pitch leans against forward acceleration, which is clamped to ±2 and so gives at most 3.2, and
// then wind is added. The result is scaled by response and limited to ±5.
return new TiltTarget(Rules.Clamp((-Rules.Clamp(forwardAcceleration,-2,2)*1.6+wind*(Rules.Clamp(windForward,-1,1)*0.65+Math.Sin(phase*0.49+0.7)*0.65))*response,-5,5),Rules.Clamp(turn*response,-8,8));}
/// <summary>
/// For a small ship at full load, response = 1.05/√1.5 ≈ 0.857, so the error gain is about 0.73.
/// </summary>
public static double Spring(double errorDegrees,double rateDegrees,double load,bool large){if(!Rules.Finite(errorDegrees)||!Rules.Finite(rateDegrees)||!Rules.Finite(load))throw new ArgumentOutOfRangeException("Invalid angular spring input");double response=(large?0.85:1.05)/Math.Sqrt(1+0.5*Rules.Clamp(load,0,1));return Rules.Clamp(errorDegrees*response*response-rateDegrees*response*1.55,-65,65);}
/// <summary>
/// Removes only the part of the acceleration that points into the normal, which need not be unit
/// length. For (0,-9.8,0) against (0,2,0), outward = -19.6/4 = -4.9, so the result is zero. An
/// outward push or a near-zero normal is returned unchanged.
/// </summary>
public static MotionVector AgainstContact(MotionVector acceleration,MotionVector normal){double lengthSquared=normal.X*normal.X+normal.Y*normal.Y+normal.Z*normal.Z;if(lengthSquared<1e-12)return acceleration;double outward=(acceleration.X*normal.X+acceleration.Y*normal.Y+acceleration.Z*normal.Z)/lengthSquared;return outward>=0?acceleration:new MotionVector(acceleration.X-normal.X*outward,acceleration.Y-normal.Y*outward,acceleration.Z-normal.Z*outward);}
/// <summary>
/// Ramps from 0.25 at 0 s to 1 at 0.9 s and holds there. For example, 0.45 s gives 0.625.
/// </summary>
public static double CollisionRecovery(double seconds){return 0.25+0.75*Rules.Clamp(seconds/0.9,0,1);}
}}
