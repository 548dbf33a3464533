// Stand-in for the game itself: the game's own start-up, which the example and the tests call in place of the game's executable.
using System;
using UnityEngine;

public static class ValheimHost
{
    /// <summary>Brings the world up with a local player.</summary>
    public static void StartWorld()
    {
        FrameLoop.Step();
    }

    /// <summary>Runs one line on the game's console, then a few frames.</summary>
    public static void RunConsole(string line)
    {
        Console.WriteLine("> " + line);
        FrameLoop.Step(10);
    }
}
