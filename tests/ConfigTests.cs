using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using Xunit;

namespace ValheimNpc.Tests
{
    public class ConfigTests
    {
        private enum Mode { Off, On, Auto }

        [Fact]
        public void SettingsFileRoundTripsAndEditsAreReadOnNextStart()
        {
            string path = Path.Combine(Path.GetTempPath(), "vnpc-cfg-" + Guid.NewGuid().ToString("N"), "test.guid.cfg");
            var meta = new BepInPlugin("test.guid", "Test", "1.2.3");

            var first = new ConfigFile(path, true, meta);
            first.Bind("1 - General", "Count", 50, new ConfigDescription("How many.", new AcceptableValueRange<int>(0, 100)));
            first.Bind("1 - General", "Name", "Ragnar", "Viking name.");
            first.Bind("2 - Other", "Mode", Mode.Auto, "Mode.");
            first.Bind("2 - Other", "Scale", 1.5f, "Scale.");

            string text = File.ReadAllText(path);
            Assert.Contains("## Plugin GUID: test.guid", text);
            Assert.Contains("[1 - General]", text);
            Assert.Contains("## How many.\n# Setting type: Int32\n# Default value: 50\n# Acceptable value range: From 0 To 100\nCount = 50", text);
            Assert.Contains("# Acceptable values: Off, On, Auto\nMode = Auto", text);
            Assert.Contains("Scale = 1.5", text);

            File.WriteAllText(path, text.Replace("Count = 50", "Count = 250").Replace("Name = Ragnar", "Name = Bjorn")
                .Replace("Mode = Auto", "Mode = On").Replace("Scale = 1.5", "Scale = 0.25"));

            var second = new ConfigFile(path, true, meta);
            ConfigEntry<int> count = second.Bind("1 - General", "Count", 50, new ConfigDescription("How many.", new AcceptableValueRange<int>(0, 100)));
            Assert.Equal(100, count.Value);
            Assert.Equal("Bjorn", second.Bind("1 - General", "Name", "Ragnar", "Viking name.").Value);
            Assert.Equal(Mode.On, second.Bind("2 - Other", "Mode", Mode.Auto, "Mode.").Value);
            Assert.Equal(0.25f, second.Bind("2 - Other", "Scale", 1.5f, "Scale.").Value);

            count.Value = 7;
            Assert.Contains("Count = 7", File.ReadAllText(path));
        }
    }
}
