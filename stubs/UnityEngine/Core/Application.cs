// Stand-in for UnityEngine.Application: paths (persistentDataPath is a folder under the user's config folder),
// platform and player settings, Quit and the log events.
using System;
using System.IO;

namespace UnityEngine
{
    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;
        public static event Action quitting;
        public static event Func<bool> wantsToQuit;

        static string Folder(string sub)
        {
            // This uses the Linux player's layout on every platform: the user config folder, then
            // unity3d, company and product. Unity's Windows player puts persistentDataPath under
            // AppData/LocalLow/<company>/<product> instead.
            string p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "unity3d", companyName, productName, sub);
            Directory.CreateDirectory(p);
            return p.Replace('\\', '/');
        }
        static string s_persistent;
        public static string persistentDataPath { get { return s_persistent ?? (s_persistent = Folder("").TrimEnd('/')); } }
        public static string temporaryCachePath { get { string p = Path.Combine(Path.GetTempPath(), companyName, productName); Directory.CreateDirectory(p); return p.Replace('\\', '/'); } }
        public static string dataPath { get { return Path.Combine(AppContext.BaseDirectory, productName + "_Data").Replace('\\', '/'); } }

        public static bool isPlaying { get { return true; } }
        public static string version { get; set; } = "4.0";
        public static string productName { get; set; } = "VR Sketch";
        public static string companyName { get; set; } = "Baroque Software";
        public static bool isQuitting { get; private set; }

        /// <summary>Set by Quit: the frame loop shuts down at the end of the frame (EngineLoop.Shutdown); the start
        /// ends its loop when it sees it.</summary>
        public static bool quitRequested { get; private set; }
        public static int exitCode { get; private set; }

        public static void Quit() { Quit(0); }
        public static void Quit(int exitCode)
        {
            if (wantsToQuit != null) foreach (Func<bool> f in wantsToQuit.GetInvocationList()) if (!f()) return;
            Application.exitCode = exitCode;
            quitRequested = true;
        }
        internal static void RaiseQuitting() { isQuitting = true; quitting?.Invoke(); }

        internal static void RaiseLog(string condition, string stack, LogType type)
        {
            logMessageReceived?.Invoke(condition, stack, type);
            logMessageReceivedThreaded?.Invoke(condition, stack, type);
        }
    }
}
