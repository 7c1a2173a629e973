/*
 * Checks that a water-type miner on a planet whose water item is 1000 has its period halved, with
 * 61 becoming 30 (remainder dropped), while a water miner on a planet with item 1116 and a vein
 * miner keep period 60. Build makes a FactorySystem for a bare planet and returns the pooled miner
 * component.
 */
using Xunit;

namespace ProjectOrbitalRing.Tests
{
    public class PumpWaterDoubleSpeedTests
    {
        /// <summary>
        /// Reading PluginHost.Plugin runs its static initializer, so the plug-in is constructed and
        /// awakened before any test here runs.
        /// </summary>
        public PumpWaterDoubleSpeedTests() => _ = PluginHost.Plugin;

        private static MinerComponent Build(int waterItemId, EMinerType type, int period)
        {
            var factory = new FactorySystem(new PlanetData { waterItemId = waterItemId });
            int id = factory.NewMinerComponent(1, new PrefabDesc { minerType = type, minerPeriod = period });
            return factory.minerPool[id];
        }

        [Fact]
        public void SeaWaterPumpRunsAtDoubleSpeed()
        {
            var pump = Build(1000, EMinerType.Water, 61);
            Assert.Equal(30, pump.period);
            Assert.Equal(EMinerType.Water, pump.type);
        }

        [Fact]
        public void OtherLiquidsAndVeinMinersKeepTheirPeriod()
        {
            Assert.Equal(60, Build(1116, EMinerType.Water, 60).period);
            var miner = Build(1000, EMinerType.Vein, 60);
            Assert.Equal(60, miner.period);
            Assert.Equal(EMinerType.Vein, miner.type);
        }
    }
}
