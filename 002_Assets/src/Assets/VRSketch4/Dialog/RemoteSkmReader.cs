/*
 * Gets skm directories and thumbnails over the network connection instead of from local disk.
 * Requests are "skm_load" messages: an empty name asks for the file list, and a file path asks for
 * that file's thumbnail. Replies arrive in CommandSkmLoaded. It either parses the list into
 * all_skm_dirs and sets all_skm_dirs_valid, or hands bytes to the PendingLoading registered for
 * that name. This state is static, so it is shared by all instances until Initialize marks the
 * list invalid.
 */
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System;
using System.Linq;
using UnityEngine;


namespace VRSketch4.Dialog
{
    public class RemoteSkmReader : ISkmReader
    {
        static bool all_skm_dirs_valid = false;
        static List<SkmDirectory> all_skm_dirs;
        static Dictionary<string, MaterialSkmContent.PendingLoading> pendings = new Dictionary<string, MaterialSkmContent.PendingLoading>();

        [Serializable]
        class KSkmLoad
        {
            public string cmd = "skm_load";
            public string name;
        }

        public static void Initialize()
        {
            all_skm_dirs_valid = false;
        }

        public IEnumerable<string> GetSkmDirNames()
        {
            // Empty until the list reply has been parsed.
            if (!all_skm_dirs_valid)
                return System.Array.Empty<string>();
            return all_skm_dirs.Select(skmd => GetFolderName(skmd.dirpath));
        }

        public List<string> GetSkmFiles(int dirindex)
        {
            SkmDirectory skmdir = all_skm_dirs[dirindex];
            // Rebuilds full paths. These are the names later sent as thumbnail requests and used
            // as keys in pendings.
            return skmdir.basenames.Select(basename => skmdir.dirpath + basename).ToList();
        }

        public IEnumerable LoadAndWaitDirectoryNames()
        {
            if (!all_skm_dirs_valid)
            {
                // If the request cannot be sent, the coroutine ends without waiting and the dialog
                // lists no directories.
                var msg = new KSkmLoad { name = "" };
                if (!SceneLoader.Get<NetworkConn>().ExecuteDirectOperation(msg, null))
                    yield break;

                // Waits one frame at a time until CommandSkmLoaded sets the flag.
                while (!all_skm_dirs_valid)
                    yield return null;
            }
            UnityEngine.Debug.Assert(all_skm_dirs != null);
        }

        public void TriggerLoadThumbnails(List<MaterialSkmContent.PendingLoading> pending)
        {
            foreach (var it in pending)
            {
                lock (pendings)
                {
                    // The entry is registered before the request is sent so the reply can find it.
                    // A second request for the same path replaces the earlier entry.
                    pendings[it.filepath] = it;
                }
                var msg = new KSkmLoad { name = it.filepath };
                SceneLoader.Get<NetworkConn>().ExecuteDirectOperation(msg, null);
            }
        }

        /// <summary>
        /// Splits on '\n' and decodes each line as UTF-8. Text after the last newline is dropped,
        /// so "a\nb" yields only "a".
        /// </summary>
        static IEnumerable<string> DecodeLines(byte[] rawdata)
        {
            int startindex = 0;
            while (true)
            {
                int end = Array.IndexOf(rawdata, (byte)'\n', startindex);
                if (end < 0)
                    break;
                yield return Encoding.UTF8.GetString(rawdata, startindex, end - startindex);
                startindex = end + 1;
            }
        }

        class SkmDirectory
        {
            internal string dirpath;
            internal List<string> basenames = new List<string>();
        }

        /// <summary>
        /// Splits after the last '/' or '\\', and dirpath keeps the trailing separator: "x/y/m.skm"
        /// gives "x/y/" and "m.skm". With no separator, dirpath is empty.
        /// </summary>
        static void SplitPath(string filepath, out string dirpath, out string basename)
        {
            int index = filepath.LastIndexOf('/');
            int index2 = filepath.LastIndexOf('\\');
            if (index2 > index)
                index = index2;
            basename = filepath.Substring(index + 1);
            dirpath = filepath.Substring(0, index + 1);
        }

        static string GetFolderName(string dirpath)
        {
            // Trims trailing separators first so the last folder name comes out: "x/y/" gives "y".
            SplitPath(dirpath.TrimEnd(new char[] { '/', '\\' }), out _, out var r);
            return r;
        }

        /// <summary>
        /// Groups consecutive lines with the same directory. A directory that appears again after
        /// another one becomes a second entry. The valid flag is set only after the whole list is
        /// built.
        /// </summary>
        static void LoadSkmDirectories(byte[] rawdata)
        {
            SkmDirectory skmdir = null;
            string currentpath = null;
            all_skm_dirs = new List<SkmDirectory>();

            foreach (var file in DecodeLines(rawdata))
            {
                SplitPath(file, out var dirpath, out var basename);
                if (currentpath != dirpath)
                {
                    currentpath = dirpath;
                    skmdir = new SkmDirectory { dirpath = dirpath };
                    all_skm_dirs.Add(skmdir);
                }
                skmdir.basenames.Add(basename);
            }
            all_skm_dirs_valid = true;
        }

        public static void CommandSkmLoaded(QCommand command)
        {
            if (String.IsNullOrEmpty(command.name))
            {
                LoadSkmDirectories(command._rawdata);
            }
            else
            {
                MaterialSkmContent.PendingLoading pend;
                // Removes the entry under the same lock TriggerLoadThumbnails uses. Replies with
                // no registered entry are ignored.
                lock (pendings)
                {
                    if (pendings.TryGetValue(command.name, out pend))
                        pendings.Remove(command.name);
                }
                if (pend != null)
                {
                    lock (pend) { pend.bytes = command._rawdata; }
                }
            }
        }
    }
}
