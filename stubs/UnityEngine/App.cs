// Stand-in for the Unity engine's Application and Debug (UnityEngine). Plain: only what src/ calls; log
// messages go to the console and to Application.logMessageReceived.
using System;

namespace UnityEngine
{
    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        public static bool runInBackground { get; set; }
        public static string unityVersion => "stand-in";
        internal static void Log(string message, string stack, LogType type)
        {
            Console.Error.WriteLine(type + ": " + message + (type == LogType.Exception ? "\n" + stack : ""));
            logMessageReceived?.Invoke(message, stack, type);
        }
    }

    public static class Debug
    {
        public static void LogWarning(object message) => Application.Log(message?.ToString(), Environment.StackTrace, LogType.Warning);
        internal static void LogException(Exception e) => Application.Log(e.GetType().Name + ": " + e.Message, e.StackTrace, LogType.Exception);
    }
}
