/*
 * Keeps all settings in one lazily loaded dictionary guarded by settings_lock, which every read,
 * write and save takes, so the timer thread and the exit handler do not race the callers.
 * WriteRegistry saves at once and clears any pending lazy save, because that save writes every
 * value. WriteRegistryLazy only marks the dictionary as pending and restarts a one-shot timer.
 * FlushLazyWrites, run by that timer or at process exit, saves only if something is still pending.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Newtonsoft.Json;


namespace VRSketch4
{
    /* The app's desktop helper: message boxes, the window handle, the standard folders, and the
     * persisted settings ("registry" values).  The settings are kept in a JSON file in the user's
     * configuration folder, read on first use and written back on WriteRegistry(); WriteRegistryLazy()
     * (for values that change continuously, e.g. while dragging a slider) writes the file a moment
     * later, or when the app exits.
     */
    public static partial class MessageBox
    {
        public const Environment.SpecialFolder FOLDERID_Documents = Environment.SpecialFolder.MyDocuments;
        public const Environment.SpecialFolder FOLDERID_Pictures = Environment.SpecialFolder.MyPictures;
        public const Environment.SpecialFolder FOLDERID_Videos = Environment.SpecialFolder.MyVideos;

        const int LAZY_WRITE_DELAY_MS = 2000;

        static readonly object settings_lock = new object();
        /// <summary>
        /// DoNotVerify returns the path even when the folder does not exist yet; Save creates it.
        /// </summary>
        static string settings_path = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "VRSketch", "settings.json");
        static Dictionary<string, string> settings;
        static Timer lazy_timer;
        static bool lazy_pending;

        static MessageBox()
        {
            // Flushing at exit keeps a lazy write made less than the delay before quitting.
            AppDomain.CurrentDomain.ProcessExit += (sender, e) => FlushLazyWrites();
        }

        public static void Show(string text, string caption)
        {
            Console.WriteLine($"[{caption}] {text}");
        }

        public static long GetMyWindow()
        {
            return Process.GetCurrentProcess().MainWindowHandle.ToInt64();
        }

        public static string GetKnownFolderPath(Environment.SpecialFolder folder)
        {
            string path = Environment.GetFolderPath(folder);
            // Falls back to a folder of that name under the user profile; any folder other than
            // Pictures or Videos falls back to "Documents".
            if (string.IsNullOrEmpty(path))     // no such folder set up on this machine
            {
                string name = folder == FOLDERID_Pictures ? "Pictures" : folder == FOLDERID_Videos ? "Videos" : "Documents";
                path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), name);
            }
            return path;
        }

        public static string ReadRegistry(string key, string default_value = "")
        {
            lock (settings_lock)
            {
                string value;
                return Load().TryGetValue(key, out value) ? value : default_value;
            }
        }

        public static void WriteRegistry(string key, string value)
        {
            lock (settings_lock)
            {
                Load()[key] = value;
                lazy_pending = false;
                Save();
            }
        }

        public static void WriteRegistryLazy(string key, string value)
        {
            lock (settings_lock)
            {
                Load()[key] = value;
                lazy_pending = true;
                if (lazy_timer == null)
                    lazy_timer = new Timer(_ => FlushLazyWrites());
                // Each call restarts the delay, so a slider dragged for ten seconds is saved once,
                // 2000 ms after its last change.
                lazy_timer.Change(LAZY_WRITE_DELAY_MS, Timeout.Infinite);
            }
        }

        static void FlushLazyWrites()
        {
            lock (settings_lock)
            {
                // There is nothing to do when a WriteRegistry call since the last lazy write has
                // already saved everything.
                if (!lazy_pending)
                    return;
                lazy_pending = false;
                Save();
            }
        }

        /// <summary>
        /// Callers hold settings_lock. A missing file, a file holding JSON null, or one that fails
        /// to parse leaves an empty dictionary, the last case with a warning; the file is read only
        /// once per process.
        /// </summary>
        static Dictionary<string, string> Load()
        {
            if (settings == null)
            {
                settings = new Dictionary<string, string>();
                try
                {
                    if (File.Exists(settings_path))
                        settings = JsonConvert.DeserializeObject<Dictionary<string, string>>(
                            File.ReadAllText(settings_path)) ?? settings;
                }
                catch (Exception e)
                {
                    UnityEngine.Debug.LogWarning($"Cannot read the settings file {settings_path}: {e.Message}");
                }
            }
            return settings;
        }

        static void Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(settings_path));
                // Writing to a temporary file and moving it over the old one keeps an interrupted
                // write from leaving a half-written settings file.
                string tmp = settings_path + ".tmp";
                File.WriteAllText(tmp, JsonConvert.SerializeObject(settings, Formatting.Indented));
                File.Move(tmp, settings_path, overwrite: true);
            }
            catch (Exception e)
            {
                // Failures are only logged; the values stay in memory, and the next save tries
                // again.
                UnityEngine.Debug.LogWarning($"Cannot write the settings file {settings_path}: {e.Message}");
            }
        }
    }
}
