/*
 * Fuel kinds, the result of a flight-envelope evaluation, and stateful rudder and yaw steering
 * that Step advances once per time step.
 */
using System;
namespace Airships.Core{public enum FuelKind{None,Wood,Coal}
public struct Envelope{public double LoadRatio,ForwardSpeed,AscentSpeed,Ceiling,EnergyRate;public bool Overloaded;}
public sealed class ShipSteering{public double Rudder{get;private set;}public double YawRate{get;private set;}
public void Restore(double rudder,double yawRate,double maximum){Rudder=Rules.Finite(rudder)?Rules.Clamp(rudder,-1,1):0;YawRate=Rules.Finite(yawRate)?Rules.Clamp(yawRate,-maximum,maximum):0;}
private static double Towards(double from,double to,double amount){return from+Math.Sign(to-from)*Math.Min(Math.Abs(to-from),amount);}
public double Step(double command,double signedSpeed,double maximumSpeed,double maximumTurn,double load,double dt,bool blocked){if(!Rules.Finite(command)||!Rules.Finite(signedSpeed)||!Rules.Finite(maximumSpeed)||!Rules.Finite(maximumTurn)||!Rules.Finite(load)||!Rules.Finite(dt)||maximumSpeed<=0||maximumTurn<=0||dt<=0)throw new ArgumentOutOfRangeException("Invalid steering state");if(blocked){Rudder=0;YawRate=0;return 0;}
// The rudder moves faster the further it is already deflected, and load slows it. Unloaded, from
// centre with command 1 for 0.1 s, it moves 0.5×0.1/1.5 ≈ 0.033.
load=Rules.Clamp(load,0,1);double rate=0.5+0.5*Math.Abs(Rudder);Rudder=Rules.Clamp(Rudder+Rules.Clamp(command,-1,1)*rate*dt/(1.5+0.5*load),-1,1);
double ratio=Rules.Clamp(signedSpeed/maximumSpeed,-1,1);double target=Rudder*ratio*maximumTurn/(1+0.35*load);
// Yaw approaches its target at a limited rate without overshooting. Reverse speed flips the turn
// direction.
YawRate=Towards(YawRate,target,maximumTurn*dt/(2+0.8*load));return YawRate;}}
}
