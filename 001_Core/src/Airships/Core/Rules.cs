/*
 * Shared clamping and finiteness helpers and the fuel, engine, lift and envelope formulas built on
 * them. EnergyTank holds what is left of one fuel item, where full wood holds 1 energy and full
 * coal holds 3.
 */
using System;
namespace Airships.Core{public static class Rules{public static bool Finite(double x){return !double.IsNaN(x)&&!double.IsInfinity(x);}
public static double Clamp(double x,double lo,double hi){return Math.Max(lo,Math.Min(hi,x));}
public static double FuelEnergy(FuelKind kind){return kind==FuelKind.Coal?3:kind==FuelKind.Wood?1:0;}
public static double FuelQuality(FuelKind kind){return kind==FuelKind.Coal?1:kind==FuelKind.Wood?0.8:0;}
/// <summary>
/// Any engine count other than 1 is treated as two engines. One of two engines at full power gives
/// 0.55, and both give 1.1, clamped to 1.
/// </summary>
public static double EnginePower(int engines,double first,double second){first=Clamp(first,0,1);second=Clamp(second,0,1);return engines==1?first:Clamp(0.55*(first+second),0,1);}
/// <summary>
/// An envelope at or below 10% gives no lift, and 55% gives 0.5.
/// </summary>
public static double LiftFactor(double envelopeFraction){return Clamp((envelopeFraction-0.1)/0.9,0,1);}
public static double EmergencyDescent(double envelopeFraction){return envelopeFraction<=0.1?1.2:0.6;}
/// <summary>
/// Free slots after wood, coal and any burning item, never below zero.
/// </summary>
public static int BunkerSpace(int capacity,int wood,int coal,bool burningItem){return Math.Max(0,capacity-wood-coal-(burningItem?1:0));}
/// <summary>
/// A non-positive rate returns 0 minutes instead of dividing.
/// </summary>
public static double FuelMinutes(double storedEnergy,double energyPerMinute){return energyPerMinute>0?Math.Max(0,storedEnergy)/energyPerMinute:0;}
public static Envelope Evaluate(FlightSpec spec,double payload,FuelKind kind,double throttle,double climb){if(spec==null)throw new ArgumentNullException("spec");if(!Finite(payload)||!Finite(throttle)||!Finite(climb)||payload<0)throw new ArgumentOutOfRangeException("Invalid flight input");if(!Enum.IsDefined(typeof(FuelKind),kind))throw new ArgumentOutOfRangeException("kind");
// Fuel kind None has quality 0, so speed and ascent are zero while energy use stays positive.
double ratio=payload/spec.PayloadLimit,load=Clamp(ratio,0,1),power=Clamp(Math.Abs(throttle),0,1),lift=Clamp(climb,0,1),quality=FuelQuality(kind);
// LoadRatio stays unclamped, but the other values use the clamped load. On the Skitalets with 1200
// payload of coal, speed is 7×0.875 = 6.125 and ceiling is 135. At full throttle, energy is
// 8×1×1.25 = 10, so reverse throttle costs the same.
return new Envelope{LoadRatio=ratio,Overloaded=ratio>1,ForwardSpeed=spec.Speed*quality*(1-0.25*load),AscentSpeed=ratio>1?0:spec.Ascent*quality*(1-0.5*load),Ceiling=spec.Ceiling*(1-0.2*load),EnergyRate=spec.EnergyPerMinute*(0.4+0.6*power*power)*(1+0.5*load)*(1+0.25*lift)};}}
public sealed class EnergyTank{public FuelKind Kind{get;private set;}public double Energy{get;private set;}public double OriginalWeight{get;private set;}
/// <summary>
/// Weight shrinks with the energy left. Coal of weight 2 with 1.5 energy left weighs 2×1.5/3 = 1.
/// </summary>
public double ResidualWeight=>Energy>0?OriginalWeight*Energy/Rules.FuelEnergy(Kind):0;
public EnergyTank(){Restore(FuelKind.None,0,0);}
/// <summary>
/// Energy above the kind's full amount is rejected. Zero energy stores kind None and weight 0.
/// </summary>
public void Restore(FuelKind kind,double energy,double weight){if(!Rules.Finite(energy)||!Rules.Finite(weight)||energy<0||weight<0||energy>Rules.FuelEnergy(kind)+1e-6)throw new ArgumentOutOfRangeException("Invalid saved fuel state");if(!Enum.IsDefined(typeof(FuelKind),kind))throw new ArgumentOutOfRangeException("kind");if(kind==FuelKind.None&&energy>0)throw new ArgumentOutOfRangeException("energy");Kind=energy>0?kind:FuelKind.None;Energy=energy;OriginalWeight=energy>0?weight:0;}
/// <summary>
/// Only an empty tank can load, and it takes the item's full energy.
/// </summary>
public void LoadItem(FuelKind kind,double weight){if(Energy>0)throw new InvalidOperationException("Previous fuel remains");if(Rules.FuelEnergy(kind)==0)throw new ArgumentOutOfRangeException("kind");Restore(kind,Rules.FuelEnergy(kind),weight);}
/// <summary>
/// Returns the amount actually taken, which is less than requested when the tank runs dry. An empty
/// tank clears its kind and weight.
/// </summary>
public double Consume(double requested){if(!Rules.Finite(requested)||requested<0)throw new ArgumentOutOfRangeException("requested");double consumed=Math.Min(requested,Energy);Energy=Math.Max(0,Energy-consumed);if(Energy<=0){Kind=FuelKind.None;OriginalWeight=0;}return consumed;}}}
