// The example host: sets BepInEx's paths beside the program, loads the plug-ins that the build copied
// to BepInEx/plugins, brings the world up, then runs each line read from standard input on the game's console.
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;

Paths.SetRoot(Path.Combine(AppContext.BaseDirectory, "BepInEx"));
Chainloader.Start();
ValheimHost.StartWorld();
string line;
while ((line = System.Console.In.ReadLine()) != null)
{
    if (line.Trim().Length > 0)
        ValheimHost.RunConsole(line);
}
return 0;
