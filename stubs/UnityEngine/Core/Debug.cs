// Stand-in for the Unity engine (module Core): Debug, written from the project's callers.
using System;

namespace UnityEngine
{
    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        /// <summary>
        /// Always true here, whereas Unity reports whether the player is a development build.
        /// </summary>
        public static bool isDebugBuild => true;
        public static void Log(object message) => Write(LogType.Log, message);
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogException(Exception exception) => Write(LogType.Exception, exception);

        static void Write(LogType type, object message)
        {
            string text = message is Exception e ? e.GetType().Name + ": " + e.Message : message?.ToString() ?? "Null";
            string trace = message is Exception ex ? ex.StackTrace ?? "" : "";
            (type == LogType.Log ? Console.Out : Console.Error).WriteLine("[" + type + "] " + text + (trace.Length > 0 ? "\n" + trace : ""));
            Application.Raise(text, trace, type);
        }
    }
}
