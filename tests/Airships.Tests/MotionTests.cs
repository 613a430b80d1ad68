/*
 * Tests for the airship motion math. They cover the tilt target built from turn, speed,
 * acceleration, wind, load and mooring, and a spring that pulls by offset and damps by rate. They
 * also cover the removal of motion into a contact surface and a recovery factor after a collision.
 */
using System;
using Airships.Core;
using Xunit;

namespace Airships.Tests
{
    public class MotionTests
    {
        /// <summary>
        /// The arguments 12 and 0 are fixed because no test varies them, and maxSpeed defaults to
        /// 7, so each case sets only what it checks.
        /// </summary>
        static TiltTarget Target(double yaw = 0, double speed = 0, double accel = 0, double windRight = 0, double wind = 0, double load = 0,
            bool large = false, bool resting = false, bool moored = false, double maxSpeed = 7, double phase = 0) =>
            AirshipMotion.Target(yaw, speed, maxSpeed, 12, accel, windRight, 0, wind, phase, load, large, resting, moored);

        [Fact]
        public void FullTurnAtFullSpeedBanksEightDegreesAgainstIt()
        {
            var t = Target(yaw: 12, speed: 7);
            Assert.Equal((0.0, -8.0), (t.Pitch, t.Roll));
        }

        [Fact]
        public void TiltRulesForLoadWindMooringAndRest()
        {
            var heavy = Target(yaw: 12, speed: 7, accel: 5, load: 1, large: true);
            // Full load on a large ship scales the roll to 0.6 of the unloaded -8, and
            // acceleration 5 gives a pitch of -2 * 1.6, scaled by the same 0.6.
            Assert.Equal(-8 * 0.6, heavy.Roll, 9);
            Assert.Equal(-2 * 1.6 * 0.6, heavy.Pitch, 9);
            Assert.Equal(1.4, Target(windRight: 1, wind: 1).Roll, 9);
            var moored = Target(windRight: 1, wind: 1, moored: true);
            // Moored, the 1.4 wind roll is scaled to 0.42, that is 0.3 of it.
            Assert.Equal(0.42, moored.Roll, 9);
            Assert.Equal(0.3 * 0.65 * Math.Sin(0.7), moored.Pitch, 9);
            var rest = Target(yaw: 12, speed: 7, accel: 1, windRight: 1, wind: 1, resting: true);
            Assert.Equal((0.0, 0.0), (rest.Pitch, rest.Roll));
            Assert.Throws<ArgumentOutOfRangeException>(() => Target(maxSpeed: 0));
            Assert.Throws<ArgumentOutOfRangeException>(() => Target(phase: double.NaN));
        }

        [Fact]
        public void SpringPullsByLoadAndDampsByRate()
        {
            // Offset 10 with no rate gives 10 * 1.05 * 1.05 / 1.5 ≈ 7.35. Rate 10 with the flag
            // set gives -10 * 0.85 * 1.55 ≈ -13.18. An offset of 200 is capped at 65.
            Assert.Equal(10 * 1.05 * 1.05 / 1.5, AirshipMotion.Spring(10, 0, 1, false), 9);
            Assert.Equal(-10 * 0.85 * 1.55, AirshipMotion.Spring(0, 10, 0, true), 9);
            Assert.Equal(65, AirshipMotion.Spring(200, 0, 0, false));
            Assert.Throws<ArgumentOutOfRangeException>(() => AirshipMotion.Spring(double.NaN, 0, 0, false));
        }

        [Fact]
        public void ContactRemovesOnlyTheInwardPush()
        {
            var a = AirshipMotion.AgainstContact(new MotionVector(3, -10, 0), new MotionVector(0, 2, 0));
            // Motion (3, -10, 0) against normal (0, 2, 0) loses only its -10 along the normal, so
            // the normal need not be unit length; motion away from the surface keeps all of it.
            Assert.Equal((3.0, 0.0, 0.0), (a.X, a.Y, a.Z));
            var outward = AirshipMotion.AgainstContact(new MotionVector(3, 5, 0), new MotionVector(0, 2, 0));
            Assert.Equal((3.0, 5.0), (outward.X, outward.Y));
            var noNormal = AirshipMotion.AgainstContact(new MotionVector(3, -10, 0), new MotionVector(0, 0, 0));
            Assert.Equal(-10, noNormal.Y);
        }

        [Fact]
        public void CollisionRecoveryRisesFromAQuarterToFullOverNineTenthsOfASecond()
        {
            Assert.Equal(0.25, AirshipMotion.CollisionRecovery(-1));
            // The factor rises linearly from 0.25 at time 0 to 1 at 0.9 s: 0.25 + 0.75 * 0.45 /
            // 0.9 = 0.625, clamped at both ends.
            Assert.Equal(0.625, AirshipMotion.CollisionRecovery(0.45), 9);
            Assert.Equal(1, AirshipMotion.CollisionRecovery(5));
        }
    }
}
