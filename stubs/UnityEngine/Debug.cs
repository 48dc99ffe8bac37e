// Stand-in for UnityEngine.Debug: the engine's log, written to standard output (Assert logs on failure and goes on);
// Application.logMessageReceived listeners get every message.
using System;

namespace UnityEngine
{
    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

    public static class Debug
    {
        static readonly object s_lock = new object();
        public static bool isDebugBuild { get { return true; } }
        public static bool developerConsoleVisible { get; set; }

        internal static void Write(LogType type, string prefix, object message, string stack = null)
        {
            string text = message == null ? "Null" : message is Object o && !o ? "null" : message.ToString();
            lock (s_lock) Console.WriteLine(prefix + text);
            Application.RaiseLog(text, stack ?? "", type);
        }

        public static void Log(object message) { Write(LogType.Log, "", message); }
        public static void Log(object message, Object context) { Log(message); }
        public static void LogFormat(string format, params object[] args) { Log(string.Format(format, args)); }
        public static void LogFormat(Object context, string format, params object[] args) { Log(string.Format(format, args)); }
        public static void LogWarning(object message) { Write(LogType.Warning, "Warning: ", message); }
        public static void LogWarning(object message, Object context) { LogWarning(message); }
        public static void LogWarningFormat(string format, params object[] args) { LogWarning(string.Format(format, args)); }
        public static void LogWarningFormat(Object context, string format, params object[] args) { LogWarning(string.Format(format, args)); }
        public static void LogError(object message) { Write(LogType.Error, "Error: ", message); }
        public static void LogError(object message, Object context) { LogError(message); }
        public static void LogErrorFormat(string format, params object[] args) { LogError(string.Format(format, args)); }
        public static void LogErrorFormat(Object context, string format, params object[] args) { LogError(string.Format(format, args)); }
        public static void LogException(Exception exception) { Write(LogType.Exception, "Exception: ", exception, exception?.StackTrace); }
        public static void LogException(Exception exception, Object context) { LogException(exception); }
        public static void LogAssertion(object message) { Write(LogType.Assert, "Assertion failed: ", message); }
        public static void LogAssertion(object message, Object context) { LogAssertion(message); }

        // Unity's Debug.Assert logs on failure and goes on
        public static void Assert(bool condition) { if (!condition) Write(LogType.Assert, "", "Assertion failed"); }
        public static void Assert(bool condition, object message) { if (!condition) LogAssertion(message); }
        public static void Assert(bool condition, string message) { if (!condition) LogAssertion(message); }
        public static void Assert(bool condition, Object context) { if (!condition) Write(LogType.Assert, "", "Assertion failed"); }
        public static void Assert(bool condition, object message, Object context) { if (!condition) LogAssertion(message); }
        public static void AssertFormat(bool condition, string format, params object[] args) { if (!condition) LogAssertion(string.Format(format, args)); }

        public static void Break() { }   // pauses the editor; nothing in a player
        public static void DebugBreak() { }
        public static void ClearDeveloperConsole() { }
        public static void DrawLine(Vector3 start, Vector3 end) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration, bool depthTest) { }
        public static void DrawRay(Vector3 start, Vector3 dir) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration, bool depthTest) { }
    }
}
