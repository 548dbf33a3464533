using BepInEx.Bootstrap;
using Xunit;

namespace ValheimNpc.Tests
{
    [Collection("game")]
    public class StartTests
    {
        private readonly GameFixture m_game;
        public StartTests(GameFixture game) { m_game = game; }

        [Fact]
        public void ChainloaderLoadsJotunnAndBothModules()
        {
            Chainloader.Start(GameFixture.BuiltPlugins);
            Assert.True(Chainloader.PluginInfos.ContainsKey(Jotunn.Main.ModGuid));
            Assert.True(Chainloader.PluginInfos.ContainsKey(ValheimNpc.Modules.FactionsModule.Guid));
            Assert.True(Chainloader.PluginInfos.ContainsKey(ValheimNpc.Modules.WorldModule.Guid));
            Assert.Contains("[Info   :Vikings for Hire - Factions] Модуль включён — чужие поселения", m_game.Output);
            Assert.Contains("[Info   :Vikings for Hire - World Events] Модуль включён — события мира", m_game.Output);
        }
    }
}
