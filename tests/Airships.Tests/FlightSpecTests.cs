/*
 * Tests the engine-free flight rules in Airships.Core: the FlightSpec presets and their argument
 * checks, Rules.Evaluate for load, fuel, throttle and climb, and the small helpers for engine
 * power, lift and emergency descent. Expected values are written as the products they are built
 * from, and doubles are compared to nine places.
 */
using System;
using Airships.Core;
using Xunit;

namespace Airships.Tests
{
    public class FlightSpecTests
    {
        [Fact]
        public void PresetsHoldTheShipsNumbersAndBadValuesAreRefused()
        {
            Assert.Equal(2400, FlightSpec.Skitalets.PayloadLimit);
            Assert.Equal(2, FlightSpec.Caravan.Engines);
            // Each read of a preset gives a new instance, so changing one cannot alter the preset.
            Assert.NotSame(FlightSpec.Caravan, FlightSpec.Caravan);
            // A negative payload limit, three engines and a NaN speed are all refused, while a
            // wind drift of 0 is allowed.
            Assert.Throws<ArgumentOutOfRangeException>(() => new FlightSpec(-1, 7, 1.2, 150, 8, 80));
            Assert.Throws<ArgumentOutOfRangeException>(() => new FlightSpec(2400, 7, 1.2, 150, 8, 80, engines: 3));
            Assert.Throws<ArgumentOutOfRangeException>(() => new FlightSpec(2400, double.NaN, 1.2, 150, 8, 80));
            Assert.Equal(0, new FlightSpec(2400, 7, 1.2, 150, 8, 80, windDrift: 0).WindDrift);
        }

        [Fact]
        public void EvaluatesHalfLoadedSkitaletsOnCoal()
        {
            // 1200 kg is half the 2400 kg payload limit, giving a load ratio of 0.5.
            var e = Rules.Evaluate(FlightSpec.Skitalets, 1200, FuelKind.Coal, 1, 0);
            Assert.False(e.Overloaded);
            Assert.Equal(0.5, e.LoadRatio);
            // 6.125 is 7 × 0.875, the preset speed reduced at half load.
            Assert.Equal(6.125, e.ForwardSpeed, 9);
            Assert.Equal(0.9, e.AscentSpeed, 9);
            // At half load the ceiling is 135. At the clamped full load in the next test it is
            // 120, against the 150 the flight tests give for an empty Skitalets.
            Assert.Equal(135, e.Ceiling, 9);
            Assert.Equal(10, e.EnergyRate, 9);
        }

        [Fact]
        public void OverloadStopsAscentAndOtherValuesUseTheClampedLoad()
        {
            // Wood flies at 0.8; reverse throttle costs as forward; climbing adds 25% energy.
            var e = Rules.Evaluate(FlightSpec.Skitalets, 3600, FuelKind.Wood, -0.5, 1);
            // 3600 kg against 2400 kg is a ratio of 1.5, which is reported unclamped and marks the
            // ship overloaded.
            Assert.True(e.Overloaded);
            Assert.Equal(1.5, e.LoadRatio);
            Assert.Equal(0, e.AscentSpeed);
            Assert.Equal(7 * 0.8 * 0.75, e.ForwardSpeed, 9);
            Assert.Equal(120, e.Ceiling, 9);
            Assert.Equal(8 * 0.55 * 1.5 * 1.25, e.EnergyRate, 9);
            // With no fuel there is no forward speed, whatever the throttle and load.
            Assert.Equal(0, Rules.Evaluate(FlightSpec.Caravan, 0, FuelKind.None, 0, 0).ForwardSpeed);
        }

        [Fact]
        public void EvaluateRefusesBadInput()
        {
            // A null spec, negative payload, NaN throttle and an enum value outside FuelKind are
            // each refused.
            Assert.Throws<ArgumentNullException>(() => Rules.Evaluate(null, 0, FuelKind.Coal, 0, 0));
            Assert.Throws<ArgumentOutOfRangeException>(() => Rules.Evaluate(FlightSpec.Caravan, -1, FuelKind.Coal, 0, 0));
            Assert.Throws<ArgumentOutOfRangeException>(() => Rules.Evaluate(FlightSpec.Caravan, 0, FuelKind.Coal, double.NaN, 0));
            Assert.Throws<ArgumentOutOfRangeException>(() => Rules.Evaluate(FlightSpec.Caravan, 0, (FuelKind)7, 0, 0));
        }

        [Fact]
        public void EnginePowerLiftAndEmergencyDescent()
        {
            Assert.Equal(0.4, Rules.EnginePower(1, 0.4, 1));
            // A throttle of 3 gives a power of 1, so the result never passes full power.
            Assert.Equal(1, Rules.EnginePower(1, 3, 0));
            Assert.Equal(0.275, Rules.EnginePower(2, 0.5, -1), 9);
            Assert.Equal(1, Rules.EnginePower(2, 1, 1));
            // Lift is 0 at 0.05 and 1 at 2, so it is clamped between 0 and 1.
            Assert.Equal(0.5, Rules.LiftFactor(0.55), 9);
            Assert.Equal(0, Rules.LiftFactor(0.05));
            Assert.Equal(1, Rules.LiftFactor(2));
            // 0.1 still gets the faster 1.2, and 0.11 the slower 0.6, so the limit is inclusive at
            // 0.1.
            Assert.Equal(1.2, Rules.EmergencyDescent(0.1));
            Assert.Equal(0.6, Rules.EmergencyDescent(0.11));
        }
    }
}
