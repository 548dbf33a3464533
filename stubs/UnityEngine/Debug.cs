// Part of the Unity engine stand-in: Debug (Log, LogWarning, LogError, LogException write to standard output and
// raise Application.logMessageReceived), Application, LogType.
using System;

namespace UnityEngine
{
    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        public static void Log(object message) => Write(LogType.Log, message);

        public static void LogWarning(object message) => Write(LogType.Warning, message);

        public static void LogError(object message) => Write(LogType.Error, message);

        public static void LogException(Exception exception) => Write(LogType.Exception, exception);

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

        /// <summary>Nothing is opened; the URL is written to standard output.</summary>
        public static void OpenURL(string url) => Console.Out.WriteLine("[OpenURL] " + url);
    }
}
