/*
 * Checks, inside the shared game fixture, that the plugin is registered with the BepInEx chain
 * loader, has logged its startup line and has registered every listed console command.
 */
using BepInEx.Bootstrap;
using Xunit;

namespace ValheimNpc.Tests
{
    [Collection("game")]
    public class PluginTests
    {
        private readonly GameFixture m_game;
        public PluginTests(GameFixture game) { m_game = game; }

        [Fact]
        public void PluginStartsAndAddsItsConsoleCommands()
        {
            Assert.True(Chainloader.PluginInfos.ContainsKey(Plugin.Guid));
            Assert.Contains("Модулей рядом нет — работает всё", m_game.Output);
            // The command name is passed as the failure message, so the report names the missing
            // command.
            foreach (string command in new[] { "vnpc_spawn", "vnpc_trust", "vnpc_sleepless", "vnpc_trader", "vnpc_ignore", "vnpc_bounty", "vnpc_path" })
                Assert.True(Terminal.commands.ContainsKey(command), command);
        }
    }
}
