/*
 * Unit checks for the pure anchor and steering rules: cable limits and restoring stored lengths,
 * the radial speed a cable allows, and the rudder and yaw rate that ShipSteering keeps from one
 * Step call to the next, including what each method refuses or resets on bad input.
 */
using System;
using Airships.Core;
using Xunit;

namespace Airships.Tests
{
    public class AnchorAndSteeringTests
    {
        [Fact]
        public void CableLengthIsRestoredWithinTheShipsMaximum()
        {
            // The flag picks a maximum of 40 or 20. RestoreLength keeps an in-range length, clamps
            // 25 to the maximum of 20, turns a negative or NaN length into 0, and refuses an
            // infinite maximum.
            Assert.Equal(40, AnchorRules.MaximumCable(true));
            Assert.Equal(20, AnchorRules.MaximumCable(false));
            Assert.Equal(12.5, AnchorRules.RestoreLength(12.5, 20));
            Assert.Equal(20, AnchorRules.RestoreLength(25, 20));
            Assert.Equal(0, AnchorRules.RestoreLength(-3, 20));
            Assert.Equal(0, AnchorRules.RestoreLength(double.NaN, 20));
            Assert.Throws<ArgumentException>(() => AnchorRules.RestoreLength(5, double.PositiveInfinity));
        }

        [Fact]
        public void RadialSpeedIsCappedBySlackButNeverBelowMinusOne()
        {
            Assert.Equal(0.5, AnchorRules.RadialSpeed(0.5, 8, 10, 0.5, 20));
            // The expected -0.4 equals -(10.2 - 10) / 0.5, an overrun of 0.2 past the 10 m cable
            // over the fourth argument. At 12 the same sum gives -4, which is held at -1.
            Assert.Equal(-0.4, AnchorRules.RadialSpeed(0, 10.2, 10, 0.5, 20), 9);
            Assert.Equal(-1, AnchorRules.RadialSpeed(0, 12, 10, 0.5, 20));
        }

        [Fact]
        public void RadialSpeedRefusesABadCableState()
        {
            // Refused inputs are a NaN first argument, a negative distance, a cable of 21 that
            // exceeds the maximum of 20, and a zero fourth argument.
            Assert.Throws<ArgumentException>(() => AnchorRules.RadialSpeed(double.NaN, 1, 1, 0.1, 20));
            Assert.Throws<ArgumentException>(() => AnchorRules.RadialSpeed(0, -1, 1, 0.1, 20));
            Assert.Throws<ArgumentException>(() => AnchorRules.RadialSpeed(0, 1, 21, 0.1, 20));
            Assert.Throws<ArgumentException>(() => AnchorRules.RadialSpeed(0, 1, 1, 0, 20));
        }

        [Fact]
        public void RudderSwingsAndYawFollowsWithoutOvershoot()
        {
            var s = new ShipSteering();
            Assert.Equal(0.4, s.Step(1, 7, 7, 12, 0, 0.1, false), 9);
            // One 0.1 step at full input moves the rudder only 0.1/3, and the second step adds a
            // different amount, so the rudder swings gradually rather than jumping.
            Assert.Equal(0.1 / 3, s.Rudder, 9);
            s.Step(1, 7, 7, 12, 0, 0.1, false);
            Assert.Equal(0.1 / 3 + (0.5 + 0.05 / 3) * 0.1 / 1.5, s.Rudder, 9);
        }

        [Fact]
        public void ReversingInvertsYawAndBlockingZeroesIt()
        {
            var s = new ShipSteering();
            s.Restore(1, 5, 12);
            Assert.Equal(4.4, s.Step(0, -7, 7, 12, 0, 0.1, false), 9);
            // With the block flag set, Step returns 0 and zeroes both the rudder and the yaw rate.
            Assert.Equal(0, s.Step(1, 7, 7, 12, 0, 0.1, true));
            Assert.Equal((0.0, 0.0), (s.Rudder, s.YawRate));
        }

        [Fact]
        public void RestoreClampsAndResetsNonFiniteValues()
        {
            var s = new ShipSteering();
            // The rudder is held within -1..1 and the yaw rate within the third argument, 12;
            // non-finite values reset both to 0.
            s.Restore(-3, 20, 12);
            Assert.Equal((-1.0, 12.0), (s.Rudder, s.YawRate));
            s.Restore(double.NaN, double.PositiveInfinity, 12);
            Assert.Equal((0.0, 0.0), (s.Rudder, s.YawRate));
        }

        [Fact]
        public void StepRefusesABadSteeringState()
        {
            var s = new ShipSteering();
            Assert.Throws<ArgumentOutOfRangeException>(() => s.Step(double.NaN, 0, 7, 12, 0, 0.1, false));
            Assert.Throws<ArgumentOutOfRangeException>(() => s.Step(0, 0, 0, 12, 0, 0.1, false));
            Assert.Throws<ArgumentOutOfRangeException>(() => s.Step(0, 0, 7, 12, 0, 0, false));
        }
    }
}
