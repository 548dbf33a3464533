using System;
using System.IO;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using Xunit;

// The plug-ins and the stand-in world are one static state: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValheimNpc.Tests
{
    /// <summary>Starts the plug-ins once, as the example starts them, with a fresh config folder, and keeps what they print.</summary>
    public sealed class GameFixture
    {
        private readonly StringWriter m_output = new StringWriter();

        public GameFixture()
        {
            // The real console output stays visible while m_output collects a copy for Output and
            // Run.
            System.Console.SetOut(new TeeWriter(System.Console.Out, m_output));
            // Each run gets a new folder, so no config or plug-in from an earlier run is read.
            string root = Path.Combine(Path.GetTempPath(), "vnpc-tests-" + Guid.NewGuid().ToString("N"));
            Paths.SetRoot(root);
            // The main plug-in alone, as a player installs the one DLL: with no module beside it every part is on.
            foreach (string dll in new[] { "Jotunn.dll", "ValheimNpc.dll" })
                File.Copy(Path.Combine(BuiltPlugins, dll), Path.Combine(Paths.PluginPath, dll));
            // NPC settlements come by timer wherever the player stands: off in the fresh config, so none lands in
            // another test's area (NpcSettlementWorldTests turns the setting on).
            File.WriteAllText(Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg"), "[4 - Поселения]\nNpcSettlementsEnabled = false\n");
            // This must come after the config file is written, so the plug-in loads with
            // settlements already off.
            Chainloader.Start();
            ValheimHost.StartWorld();
        }

        /// <summary>The plug-ins the build copied beside the tests, the modules among them.</summary>
        public static string BuiltPlugins => Path.Combine(AppContext.BaseDirectory, "BepInEx", "plugins");

        public string Output
        {
            // The read is taken under a lock on Console.Out, so it does not land in the middle of
            // a write made through it.
            get { lock (System.Console.Out) return m_output.ToString(); }
        }

        /// <summary>Runs a console line and returns what it printed.</summary>
        public string Run(string line)
        {
            // Output only grows, so everything past its length before the command is what the
            // command printed.
            int from = Output.Length;
            ValheimHost.RunConsole(line);
            return Output.Substring(from);
        }

        /// <summary>
        /// Only these overloads are overridden. The other TextWriter writes reach them through the
        /// base class, which passes them down to Write(char).
        /// </summary>
        private sealed class TeeWriter : TextWriter
        {
            private readonly TextWriter m_a, m_b;
            public TeeWriter(TextWriter a, TextWriter b) { m_a = a; m_b = b; }
            public override Encoding Encoding => Encoding.UTF8;
            public override void Write(char value) { m_a.Write(value); m_b.Write(value); }
            public override void Write(string value) { m_a.Write(value); m_b.Write(value); }
            public override void WriteLine(string value) { m_a.WriteLine(value); m_b.WriteLine(value); }
        }
    }

    [CollectionDefinition("game")]
    public sealed class GameCollection : ICollectionFixture<GameFixture> { }
}
