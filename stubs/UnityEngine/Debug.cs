// Stand-in for UnityEngine.Debug: the engine's log, written to standard output (Assert logs on failure and goes on);
// Application.logMessageReceived listeners get every message.
using System;

namespace UnityEngine
{
    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

    public static class Debug
    {
        static readonly object s_lock = new object();

        internal static void Write(LogType type, string prefix, object message, string stack = null)
        {
            string text = message == null ? "Null" : message is Object o && !o ? "null" : message.ToString();
            lock (s_lock) Console.WriteLine(prefix + text);
            Application.RaiseLog(text, stack ?? "", type);
        }

        public static void Log(object message) { Write(LogType.Log, "", message); }
        public static void LogWarning(object message) { Write(LogType.Warning, "Warning: ", message); }
        public static void LogError(object message) { Write(LogType.Error, "Error: ", message); }
        public static void LogException(Exception exception) { Write(LogType.Exception, "Exception: ", exception, exception?.StackTrace); }
        public static void LogAssertion(object message) { Write(LogType.Assert, "Assertion failed: ", message); }

        // Unity's Debug.Assert logs on failure and goes on
        public static void Assert(bool condition) { if (!condition) Write(LogType.Assert, "", "Assertion failed"); }
        public static void Assert(bool condition, object message) { if (!condition) LogAssertion(message); }
        public static void Assert(bool condition, string message) { if (!condition) LogAssertion(message); }

        public static void Break() { }   // pauses the editor; nothing in a player
    }
}
