/*
 * Lists local .skm files for the materials dialog and pulls thumbnails out of them. Initialize
 * stores a static array of root folders. LoadAndWaitDirectoryNames walks those folders on a
 * background thread, and the caller runs it as a coroutine until all_skm_dirs is filled.
 * GetSkmDirNames and GetSkmFiles index that list, so they need the walk to have finished first.
 * TriggerLoadThumbnails reads a PNG entry from each zip on a dispatcher thread. It passes the
 * bytes back through the shared PendingLoading objects, under a lock.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System;
using System.Linq;
using ICSharpCode.SharpZipLib.Zip;
using UnityEngine;


namespace VRSketch4.Dialog
{
    public class LocalFilesSkmReader : ISkmReader
    {
        static string[] skm_directories;
        List<string> all_skm_dirs;

        public static void Initialize(string[] skm_directories)
        {
            LocalFilesSkmReader.skm_directories = skm_directories;
        }

        public IEnumerable<string> GetSkmDirNames() => from dirpath in all_skm_dirs select Path.GetFileName(dirpath);
        public List<string> GetSkmFiles(int dirindex) => ListSkmFiles(all_skm_dirs[dirindex]);

        /// <summary>
        /// Matches the extension case-insensitively. Any IO failure, such as a missing or
        /// unreadable directory, gives an empty list instead of throwing.
        /// </summary>
        static List<string> ListSkmFiles(string directory)
        {
            var result = new List<string>();
            try
            {
                foreach (var filepath in Directory.GetFiles(directory))
                    if (filepath.ToLower().EndsWith(".skm"))
                        result.Add(filepath);
            }
            catch { }
            return result;
        }

        public IEnumerable LoadAndWaitDirectoryNames()
        {
            var bkgnd_thread = new BkgndThread.Compute<List<string>>(() =>
            {
                var result = new List<string>();
                var found_dirs = new HashSet<string>();
                Action<string[]> search_rec = null;
                // Walks the tree depth first. A directory goes into the result only if it directly
                // holds .skm files, but its subdirectories are searched either way.
                search_rec = delegate (string[] directories)
                {
                    foreach (var original_dir in directories)
                    {
                        // On Windows, backslashes become forward slashes so "C:\a" and "C:/a"
                        // count as one entry in found_dirs.
                        var dir = Environment.OSVersion.Platform == PlatformID.Win32NT ?
                            original_dir.Replace('\\', '/') : original_dir;

                        // Skips directories already visited, for example when one root lies inside
                        // another.
                        if (!found_dirs.Add(dir))
                            continue;

                        if (ListSkmFiles(dir).Count > 0)
                            result.Add(dir);
                        string[] subdirs;
                        try { subdirs = Directory.GetDirectories(dir); }
                        catch { subdirs = System.Array.Empty<string>(); };
                        search_rec(subdirs);
                    }
                };
                if (skm_directories != null)
                    search_rec(skm_directories);

                return result;
            });
            // Polls once per frame; all_skm_dirs is assigned only when the background result is
            // available.
            while (!bkgnd_thread.TryGetAnswer(out all_skm_dirs))
                yield return null;
        }

        public void TriggerLoadThumbnails(List<MaterialSkmContent.PendingLoading> pending)
        {
            new BkgndThread.Dispatcher().Schedule(() =>
            {
                foreach (var pend in pending)
                {
                    var mem = new MemoryStream();
                    try
                    {
                        ZipStrings.UseUnicode = true;
                        using (var zf = new ZipFile(pend.filepath))
                        {
                            int i = zf.FindEntry("doc_thumbnail.png", true);
                            var str = zf.GetInputStream(i);
                            byte[] b = new byte[1024 * 16];
                            int n;
                            while ((n = str.Read(b, 0, b.Length)) != 0)
                                mem.Write(b, 0, n);
                        }
                    }
                    catch (Exception e)
                    {
                        Debug.LogWarning(e);
                        // A failed read leaves an empty array, not null, so the consumer polling
                        // pend.bytes still sees this entry as finished.
                        mem.SetLength(0);
                    }
                    // Uses the same lock the consumer takes when it polls, so it reads either null
                    // or the complete array.
                    lock (pend) { pend.bytes = mem.ToArray(); }
                }
            });
        }
    }
}
