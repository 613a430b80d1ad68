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
            Assert.NotSame(FlightSpec.Caravan, FlightSpec.Caravan);
            Assert.Throws<ArgumentOutOfRangeException>(() => new FlightSpec(-1, 7, 1.2, 150, 8, 80));
            Assert.Throws<ArgumentOutOfRangeException>(() => new FlightSpec(2400, 7, 1.2, 150, 8, 80, engines: 3));
            Assert.Throws<ArgumentOutOfRangeException>(() => new FlightSpec(2400, double.NaN, 1.2, 150, 8, 80));
            Assert.Equal(0, new FlightSpec(2400, 7, 1.2, 150, 8, 80, windDrift: 0).WindDrift);
        }
    }
}
