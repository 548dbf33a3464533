/*
 * Runs the example host built beside the tests as a separate dotnet process. It checks that the
 * host exits with code 0 and logs which modules were turned on and which had no DLL.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace ValheimNpc.Tests
{
    public class StartTests
    {
        // Пример-хост, собранный рядом с тестами, как его запускает пользователь: три плагина в BepInEx/plugins, пустой ввод.
        [Fact]
        public void MainPluginFindsBothModulesBesideItAndTurnsOnlyTheirPartsOn()
        {
            DirectoryInfo built = new DirectoryInfo(AppContext.BaseDirectory); // tests/bin/<конфигурация>/net10.0
            // Starting from tests/bin/Debug/net10.0, four parents up is the repository root. The
            // same configuration and framework folders are then reused under example/bin.
            string host = Path.Combine(built.Parent.Parent.Parent.Parent.FullName, "example", "bin", built.Parent.Name, built.Name, "VikingsExample.dll");
            ProcessStartInfo start = new ProcessStartInfo("dotnet", "\"" + host + "\"")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
            };
            using Process process = Process.Start(start);
            // Closing stdin gives the host an empty input. The output is read to the end before
            // WaitForExit, so a full pipe cannot block the child.
            process.StandardInput.Close();
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();

            Assert.Equal(0, process.ExitCode);
            Assert.Contains("[Info   :Vikings for Hire] Модули: включены — чужие поселения, события мира; нет DLL — спутники, поселение, торговцы", output);
        }
    }
}
