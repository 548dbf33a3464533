/*
 * Reads the plug-in's .cfg file from the BepInEx config folder and checks that the balance preset
 * rewrites dependent settings. Switching to Hard changes HireCost both in memory and in the saved
 * file. The finally block puts Normal back, so other tests keep the default costs.
 */
using System.IO;
using BepInEx;
using Xunit;

namespace ValheimNpc.Tests
{
    [Collection("game")]
    public class ConfigTests
    {
        private readonly GameFixture m_game;
        public ConfigTests(GameFixture game) { m_game = game; }

        private static string File() => System.IO.File.ReadAllText(Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg"));

        [Fact]
        public void SettingsFileHoldsEverySettingAndThePresetRewritesTheBalance()
        {
            string text = File();
            Assert.Contains("[1 - ", text);
            // The match includes exact \n line breaks between the default, the allowed values and
            // the setting line.
            Assert.Contains("# Default value: Normal\n# Acceptable values: Easy, Normal, Hard, Classic\nBalancePreset = Normal", text);
            Assert.Contains("HireCost = 300", text);

            Plugin.BalancePreset.Value = "Hard";
            try
            {
                Assert.Equal(500, Plugin.HireCost.Value);
                Assert.Contains("HireCost = 500", File());
            }
            finally
            {
                Plugin.BalancePreset.Value = "Normal";
            }
            Assert.Equal(300, Plugin.HireCost.Value);
        }
    }
}
