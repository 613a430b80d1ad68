/*
 * Immutable flight limits for one ship type. The constructor checks them once: every value must be
 * finite and positive, except wind drift, which may be zero, and the engine count, which must be 1
 * or 2.
 */
using System;
namespace Airships.Core{public sealed class FlightSpec{public readonly double PayloadLimit,Speed,Ascent,Ceiling,EnergyPerMinute,AccelerationSeconds,BrakingSeconds,TurnRate,DescentSpeed,WindDrift,HullHealth,EnvelopeHealth,EngineHealth;public readonly int FuelCapacity,Engines;
/// <summary>
/// A failed check throws before any field is assigned, so no partly built spec can exist.
/// </summary>
public FlightSpec(double payloadLimit,double speed,double ascent,double ceiling,double energyPerMinute,int fuelCapacity,double accelerationSeconds=8,double brakingSeconds=6,double turnRate=12,double descentSpeed=2,double windDrift=1,double hullHealth=1800,double envelopeHealth=900,double engineHealth=500,int engines=1){if(!Rules.Finite(payloadLimit)||!Rules.Finite(speed)||!Rules.Finite(ascent)||!Rules.Finite(ceiling)||!Rules.Finite(energyPerMinute)||payloadLimit<=0||speed<=0||ascent<=0||ceiling<=0||energyPerMinute<=0||fuelCapacity<=0||!Rules.Finite(accelerationSeconds)||accelerationSeconds<=0||!Rules.Finite(brakingSeconds)||brakingSeconds<=0||!Rules.Finite(turnRate)||turnRate<=0||!Rules.Finite(descentSpeed)||descentSpeed<=0||!Rules.Finite(windDrift)||windDrift<0||!Rules.Finite(hullHealth)||hullHealth<=0||!Rules.Finite(envelopeHealth)||envelopeHealth<=0||!Rules.Finite(engineHealth)||engineHealth<=0||engines<1||engines>2)throw new ArgumentOutOfRangeException("Invalid flight specification");
PayloadLimit=payloadLimit;Speed=speed;Ascent=ascent;Ceiling=ceiling;EnergyPerMinute=energyPerMinute;FuelCapacity=fuelCapacity;AccelerationSeconds=accelerationSeconds;BrakingSeconds=brakingSeconds;TurnRate=turnRate;DescentSpeed=descentSpeed;WindDrift=windDrift;HullHealth=hullHealth;EnvelopeHealth=envelopeHealth;EngineHealth=engineHealth;Engines=engines;}

/// <summary>
/// Small preset with one engine and 80 fuel capacity. Every optional argument equals the
/// constructor default. Each access builds a new instance.
/// </summary>
public static FlightSpec Skitalets=>new FlightSpec(2400,7,1.2,150,8,80,8,6,12,2,1,1800,900,500,1);
/// <summary>
/// Larger preset with two engines, more payload, speed, ceiling and hull health, and less wind
/// drift (0.6).
/// </summary>
public static FlightSpec Caravan=>new FlightSpec(4000,9,1.8,300,12,120,6,5,16,2.5,0.6,2800,1400,750,2);
}}
