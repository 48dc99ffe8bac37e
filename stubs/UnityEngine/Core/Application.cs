// Stand-in for UnityEngine.Application: paths (persistentDataPath is a folder under the user's config folder),
// platform and player settings, Quit, OpenURL (printed only) and the log events.
using System;
using System.IO;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11,
        LinuxPlayer = 13, LinuxEditor = 16, WebGLPlayer = 17, WSAPlayerX86 = 18, WSAPlayerX64 = 19, WSAPlayerARM = 20,
        PS4 = 25, XboxOne = 27, tvOS = 31, Switch = 32, Lumin = 33, Stadia = 34, LinuxServer = 41, WindowsServer = 42, OSXServer = 43,
    }
    public enum SystemLanguage { English = 10, French = 14, German = 15, Unknown = 43 }
    public enum ApplicationInstallMode { Unknown = 0, Store = 1, DeveloperBuild = 2, Adhoc = 3, Enterprise = 4, Editor = 5 }
    public enum NetworkReachability { NotReachable = 0, ReachableViaCarrierDataNetwork = 1, ReachableViaLocalAreaNetwork = 2 }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;
        public static event Action quitting;
        public static event Func<bool> wantsToQuit;
        public static event Action<bool> focusChanged;
        public static event Action lowMemory;

        static string Folder(string sub)
        {
            string p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "unity3d", companyName, productName, sub);
            Directory.CreateDirectory(p);
            return p.Replace('\\', '/');
        }
        static string s_persistent;
        public static string persistentDataPath { get { return s_persistent ?? (s_persistent = Folder("").TrimEnd('/')); } }
        public static string temporaryCachePath { get { string p = Path.Combine(Path.GetTempPath(), companyName, productName); Directory.CreateDirectory(p); return p.Replace('\\', '/'); } }
        public static string dataPath { get { return Path.Combine(AppContext.BaseDirectory, productName + "_Data").Replace('\\', '/'); } }
        public static string streamingAssetsPath { get { return dataPath + "/StreamingAssets"; } }
        public static string consoleLogPath { get { return ""; } }
        public static string absoluteURL { get { return ""; } }

        public static bool isEditor { get { return false; } }
        public static bool isPlaying { get { return true; } }
        public static bool isBatchMode { get { return true; } }
        public static bool isFocused { get; internal set; } = true;
        public static bool isMobilePlatform { get { return platform == RuntimePlatform.Android || platform == RuntimePlatform.IPhonePlayer; } }
        public static bool isConsolePlatform { get { return false; } }
        public static RuntimePlatform platform
        {
            get
            {
                if (OperatingSystem.IsWindows()) return RuntimePlatform.WindowsPlayer;
                if (OperatingSystem.IsMacOS()) return RuntimePlatform.OSXPlayer;
                return RuntimePlatform.LinuxPlayer;
            }
        }
        public static SystemLanguage systemLanguage { get { return SystemLanguage.English; } }
        public static NetworkReachability internetReachability { get { return NetworkReachability.ReachableViaLocalAreaNetwork; } }
        public static ApplicationInstallMode installMode { get { return ApplicationInstallMode.DeveloperBuild; } }
        public static string version { get; set; } = "4.0";
        public static string unityVersion { get { return "2021.3.0f1"; } }
        public static string productName { get; set; } = "VR Sketch";
        public static string companyName { get; set; } = "Baroque Software";
        public static string identifier { get { return "com.BaroqueSoftware." + productName.Replace(" ", ""); } }
        public static string buildGUID { get { return ""; } }
        public static bool genuine { get { return true; } }
        public static bool genuineCheckAvailable { get { return false; } }
        public static int targetFrameRate { get; set; } = -1;
        public static bool runInBackground { get; set; } = true;
        public static ThreadPriority backgroundLoadingPriority { get; set; } = ThreadPriority.Normal;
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
        public static void OpenURL(string url) { Console.WriteLine("OpenURL: " + url); }
        public static bool CanStreamedLevelBeLoaded(string levelName) { return true; }
        public static bool HasUserAuthorization(UserAuthorization mode) { return true; }
        public static AsyncOperation RequestUserAuthorization(UserAuthorization mode) { return new AsyncOperation(); }

        internal static void RaiseLog(string condition, string stack, LogType type)
        {
            logMessageReceived?.Invoke(condition, stack, type);
            logMessageReceivedThreaded?.Invoke(condition, stack, type);
        }
        internal static void RaiseFocus(bool focus) { isFocused = focus; focusChanged?.Invoke(focus); }
        internal static void RaiseLowMemory() { lowMemory?.Invoke(); }
    }

    public enum ThreadPriority { Low = 0, BelowNormal = 1, Normal = 2, High = 4 }
    [Flags] public enum UserAuthorization { WebCam = 1, Microphone = 2 }
}
