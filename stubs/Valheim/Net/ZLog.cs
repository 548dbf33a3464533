// Stand-in for the game itself: ZLog, the game's log, written to standard output.
public static class ZLog
{
    public static void Log(object o) => System.Console.WriteLine(o);

    public static void LogError(object o) => System.Console.WriteLine("[Error] " + o);
}
