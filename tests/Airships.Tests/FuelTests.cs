/*
 * Unit tests for the fuel rules. An energy tank holds one fuel kind, burns energy down and shrinks
 * its remaining weight in step, accepts saved state only when it is consistent, and keeps its
 * state when a call is refused. The tests also cover the zero clamps on fuel minutes and bunker
 * space, and the fuel chest deposit check.
 */
using System;
using Airships.Core;
using Xunit;

namespace Airships.Tests
{
    public class FuelTests
    {
        [Fact]
        public void TankBurnsALoadedItemDownAndItsWeightWithIt()
        {
            var tank = new EnergyTank();
            tank.LoadItem(FuelKind.Coal, 2);
            Assert.Equal((FuelKind.Coal, 3.0, 2.0), (tank.Kind, tank.Energy, tank.ResidualWeight));
            // Two coal give 3.0 energy and weight 2.0, so burning 1.5 leaves half the energy, and
            // the residual weight falls from 2 to 1.
            Assert.Equal(1.5, tank.Consume(1.5));
            Assert.Equal(1, tank.ResidualWeight, 9);
            // Asking for 4 with only 1.5 left returns just the 1.5, and the emptied tank resets
            // its kind and both weights.
            Assert.Equal(1.5, tank.Consume(4));
            Assert.Equal((FuelKind.None, 0.0, 0.0, 0.0), (tank.Kind, tank.Energy, tank.OriginalWeight, tank.ResidualWeight));
            // 3 * 8 = 24 over 6 gives 4.
            Assert.Equal(4, Rules.FuelMinutes(3 * 8, 6));
        }

        [Fact]
        public void TankRestoresSavedStateWithinTolerance()
        {
            var tank = new EnergyTank();
            tank.Restore(FuelKind.Wood, 1 + 5e-7, 4);
            Assert.Equal((FuelKind.Wood, 4.0), (tank.Kind, tank.OriginalWeight));
            // Restoring zero energy empties the tank even when a kind and a weight are given.
            tank.Restore(FuelKind.Coal, 0, 2);
            Assert.Equal((FuelKind.None, 0.0), (tank.Kind, tank.OriginalWeight));
        }

        [Fact]
        public void TankRefusesBadFuelAndBadSavedState()
        {
            var tank = new EnergyTank();
            Assert.Throws<ArgumentOutOfRangeException>(() => tank.LoadItem(FuelKind.None, 1));
            tank.LoadItem(FuelKind.Wood, 1);
            Assert.Throws<InvalidOperationException>(() => tank.LoadItem(FuelKind.Coal, 1));
            Assert.Throws<ArgumentOutOfRangeException>(() => tank.Consume(-1));
            Assert.Throws<ArgumentOutOfRangeException>(() => tank.Restore(FuelKind.Wood, 1.01, 1));
            Assert.Throws<ArgumentOutOfRangeException>(() => tank.Restore(FuelKind.Coal, 1, double.NaN));
            Assert.Throws<ArgumentOutOfRangeException>(() => tank.Restore(FuelKind.None, 5e-7, 0));
            Assert.Throws<ArgumentOutOfRangeException>(() => tank.Restore((FuelKind)9, 0, 0));
            // None of the refused calls above changed the wood loaded earlier.
            Assert.Equal((FuelKind.Wood, 1.0), (tank.Kind, tank.Energy));
        }

        [Fact]
        public void MinutesAndBunkerSpaceNeverGoNegative()
        {
            Assert.Equal(0, Rules.FuelMinutes(-5, 8));
            Assert.Equal(0, Rules.FuelMinutes(24, 0));
            Assert.Equal(29, Rules.BunkerSpace(80, 30, 20, true));
            // Both helpers clamp at zero rather than return a negative result.
            Assert.Equal(0, Rules.BunkerSpace(10, 8, 5, false));
        }

        [Fact]
        public void FuelChestTakesOnlyWoodAndCoalThatFit()
        {
            Assert.True(FuelChestRules.CanDeposit("$item_coal", 10, 69, 80, true));
            // With the last flag set, 69 + 10 = 79 fits, but 70 + 10 reaching exactly 80 is
            // refused; with the flag clear, the next line shows that reaching 80 exactly is
            // allowed.
            Assert.False(FuelChestRules.CanDeposit("$item_coal", 10, 70, 80, true));
            Assert.True(FuelChestRules.CanDeposit("$item_wood", 10, 70, 80, false));
            Assert.False(FuelChestRules.CanDeposit("$item_stone", 1, 0, 80, false));
            // The sum int.MaxValue + 1 is beyond the range of int, and the deposit is refused.
            Assert.False(FuelChestRules.CanDeposit("$item_wood", int.MaxValue, 1, int.MaxValue, false));
            Assert.False(FuelChestRules.CanDeposit("$item_wood", 0, 0, 80, false));
            Assert.False(FuelChestRules.CanDeposit("$item_wood", 1, -1, 80, false));
            Assert.False(FuelChestRules.CanDeposit("$item_wood", 1, 0, 0, false));
        }
    }
}
