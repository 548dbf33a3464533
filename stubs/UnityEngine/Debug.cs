// Part of the Unity engine stand-in: Debug (Log, LogWarning, LogError, LogException write to standard output and
// raise Application.logMessageReceived), Application, LogType.
using System;

namespace UnityEngine
{
    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        public static bool isDebugBuild => true;

        public static void Log(object message) => Write(LogType.Log, message);
        public static void Log(object message, Object context) => Write(LogType.Log, message);
        public static void LogFormat(string format, params object[] args) => Write(LogType.Log, string.Format(format, args));
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, message);
        public static void LogWarningFormat(string format, params object[] args) => Write(LogType.Warning, string.Format(format, args));
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogError(object message, Object context) => Write(LogType.Error, message);
        public static void LogErrorFormat(string format, params object[] args) => Write(LogType.Error, string.Format(format, args));
        public static void LogException(Exception exception) => Write(LogType.Exception, exception);
        public static void LogException(Exception exception, Object context) => Write(LogType.Exception, exception);
        public static void Assert(bool condition) { if (!condition) Write(LogType.Assert, "Assertion failed"); }
        public static void Assert(bool condition, object message) { if (!condition) Write(LogType.Assert, message); }

        public static void DrawLine(Vector3 start, Vector3 end) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration = 0f, bool depthTest = true) { }
        public static void DrawRay(Vector3 start, Vector3 dir) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration = 0f, bool depthTest = true) { }

        private static void Write(LogType type, object message)
        {
            string text = message is Exception e ? e.GetType().Name + ": " + e.Message : message?.ToString() ?? "Null";
            string stack = message is Exception ex ? ex.StackTrace ?? "" : "";
            string prefix = type switch
            {
                LogType.Warning => "[Warning] ",
                LogType.Error => "[Error] ",
                LogType.Assert => "[Assert] ",
                LogType.Exception => "[Exception] ",
                _ => "",
            };
            Console.Out.WriteLine(prefix + text + (stack.Length > 0 ? "\n" + stack : ""));
            Application.RaiseLog(text, stack, type);
        }
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        /// <summary>Raised for every Debug.Log* line (and exceptions the frame loop caught in messages).</summary>
        public static event LogCallback logMessageReceived;

        internal static void RaiseLog(string condition, string stackTrace, LogType type) => logMessageReceived?.Invoke(condition, stackTrace, type);

        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static bool isBatchMode => true;
        public static bool isFocused => true;
        public static string version => "0.0.0";
        public static string productName => "Valheim";
        public static string unityVersion => "2022.3.0";
        public static int targetFrameRate { get; set; } = 50;
        public static bool runInBackground { get; set; } = true;
        public static string dataPath => AppContext.BaseDirectory;
        public static string persistentDataPath => System.IO.Path.Combine(AppContext.BaseDirectory, "persistent");
        public static string streamingAssetsPath => System.IO.Path.Combine(AppContext.BaseDirectory, "StreamingAssets");
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;

        /// <summary>Nothing is opened; the URL is written to standard output.</summary>
        public static void OpenURL(string url) => Console.Out.WriteLine("[OpenURL] " + url);
        public static void Quit() { }
        public static void Quit(int exitCode) { }
    }

    public enum RuntimePlatform { WindowsPlayer = 2, LinuxPlayer = 13, OSXPlayer = 1 }
}
