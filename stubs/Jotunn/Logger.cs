// Stand-in for the Jotunn library: Jotunn's logger, which writes through a BepInEx log source.
using BepInEx.Logging;

namespace Jotunn
{
    public class Logger
    {
        private static readonly ManualLogSource s_log = BepInEx.Logging.Logger.CreateLogSource("Jotunn");

        public static void LogError(object data) => s_log.LogError(data);
        public static void LogWarning(object data) => s_log.LogWarning(data);

        public static void LogDebug(object data) => s_log.LogDebug(data);
    }
}
