/*
 * Shows a popup in which the user browses folders and picks a file, whose path goes to a callback.
 * OpenFileOpenDialog sets the state and calls RefreshView, which cancels any earlier listing and
 * computes a Layout in the background through Compute and Th_GetLayout. DisplayResults waits for
 * that Layout, starts FileLoader.LoadFiles as a second Compute, and draws the folder tree and then
 * the file column. The file column polls a locked list that the loader keeps appending to.
 * Clicking a folder changes current_directory and refreshes; clicking a file calls the callback,
 * closes the dialog and records the folder in the FolderContext.
 */
using static BkgndThread;
using BaroqueUI;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System;
using VRSketch4;

namespace VRSketch4.Dialog
{
    public class FileOpenDialog : MonoBehaviour
    {
        public Text titleText;
        public float marginTop;
        public float marginBottom;
        /// <summary>
        /// Row height for non-image entries; image entries use fileItemImageHeight instead, and all
        /// rows stack downward from marginTop.
        /// </summary>
        public float fileItemHeight;
        public float fileItemImageHeight;
        /// <summary>
        /// Horizontal offset per indent level, so a folder three levels below its root sits at 3 *
        /// indentationWidth.
        /// </summary>
        public float indentationWidth;
        /// <summary>
        /// Extra gap above entries flagged space_before, such as drive roots.
        /// </summary>
        public float extraSpacingHeight;
        public float buttonHeight;
        public RectTransform fileItemPrefab;
        public RectTransform fileItemImagePrefab;
        public RectTransform fileExtraBtnPrefab;
        /// <summary>
        /// Holds the folder tree and the extra buttons; filesRtr holds the subfolders and matching
        /// files of current_directory.
        /// </summary>
        public RectTransform directoriesRtr;
        public RectTransform filesRtr;
        /// <summary>
        /// Shown from RefreshView until both columns are fully drawn.
        /// </summary>
        public GameObject waitIcon;

        /// <summary>
        /// Drawn above the folder tree; a click runs action and then closes the dialog.
        /// </summary>
        public class ExtraButton
        {
            public string text;
            public UnityAction action;
        }

        /// <summary>
        /// Sets where browsing starts and which files are listed; with a registry_key, the last
        /// folder used is remembered between sessions.
        /// </summary>
        public class FolderContext
        {
            public string standard_directory;   // eg My Documents
            public string last_seen_directory;  // eg My Documents/VRSketch4

            /// <summary>
            /// Search patterns for Directory.GetFiles; each one is run separately, and the results
            /// are merged and sorted.
            /// </summary>
            public string[] filters;

            public string registry_key;         // if null, the last_seen_directory is not saved

            private FolderContext(string standard_dir, string current_dir, string[] filters,
                                  string registry_key=null)
            {
                this.standard_directory = standard_dir;
                this.last_seen_directory = current_dir;
                this.filters = filters;
                this.registry_key = registry_key;
            }

            /// <summary>
            /// Writes to the registry only when the folder actually changes and a key exists.
            /// </summary>
            public void SetLastSeenDirectory(string dir)
            {
                if (dir != this.last_seen_directory)
                {
                    this.last_seen_directory = dir;
                    if (registry_key != null)
                        MessageBox.WriteRegistry(registry_key, last_seen_directory);
                }
            }

            /// <summary>
            /// There is no registry key, so every picture dialog starts again in the Pictures
            /// folder.
            /// </summary>
            public static FolderContext NewPictureContext()
            {
                var standard_dir = MessageBox.GetKnownFolderPath(MessageBox.FOLDERID_Pictures);
                return new FolderContext(standard_dir, standard_dir,
                       new string[] { "*.jpg", "*.jpeg", "*.png" }, null);
            }

            /// <summary>
            /// For suffix "sketch" the key is "unity_dir_sketch". A stored folder that is blank or
            /// no longer exists falls back to Documents, or to default_subdirectory under it, which
            /// is created if absent.
            /// </summary>
            public static FolderContext NewDocumentContext(string extension, string registry_key_suffix,
                                                           string default_subdirectory=null)
            {
                string standard_dir = MessageBox.GetKnownFolderPath(MessageBox.FOLDERID_Documents);
                if (default_subdirectory != null)
                {
                    standard_dir = Path.Combine(standard_dir, default_subdirectory);
                    if (!Directory.Exists(standard_dir))
                        Directory.CreateDirectory(standard_dir);
                }

                string registry_key = "unity_dir_" + registry_key_suffix;
                string last_seen = MessageBox.ReadRegistry(registry_key, "");
                if (string.IsNullOrWhiteSpace(last_seen) || !Directory.Exists(last_seen))
                    last_seen = standard_dir;
                // extension becomes the only filter, so it must be a search pattern.
                return new FolderContext(standard_dir, last_seen, new string[] { extension }, registry_key);
            }
        }

        private string current_directory;
        /// <summary>
        /// A deeper folder that was left by going up to one of its ancestors; it stays listed so
        /// the user can go back down, and it is cleared on jumping elsewhere.
        /// </summary>
        private string previous_directory;
        private string[] filters;
        private Action<string> accept_file_name;
        private ExtraButton[] extra_buttons;

        private FolderContext folder_context;
        /// <summary>
        /// Textures created for the icons of the current listing; they are freed before the next
        /// listing and when the dialog is destroyed.
        /// </summary>
        private List<Texture2D> icons_used = new List<Texture2D>();
        private Coroutine coro_refreshing;
        /// <summary>
        /// Static, so it holds the newest background file load of any dialog instance; RefreshView
        /// interrupts it so that the loader stops appending at its next check.
        /// </summary>
        private static Compute<int> _previous_load_icons;

        /* ---------- */

        public static bool SamePath(string path1, string path2) {
            /* Ignores upper/lower case. */
            return String.Equals(path1, path2, StringComparison.CurrentCultureIgnoreCase);
        }

        /// <summary>
        /// One row in either column. The constructor builds finfo at once, which is the slow step
        /// in the file loader, and tells FileInfo whether this path equals curdir.
        /// </summary>
        class Entry
        {
            internal string path;
            internal bool is_image;
            internal bool space_before;
            internal int indent_level;
            internal MessageBox.FileInfo finfo;

            internal Entry(string path, bool is_image, string curdir,
                           int indent_level=0, bool space_before=false)
            {
                this.path = path;
                this.is_image = is_image;
                this.indent_level = indent_level;
                this.space_before = space_before;
                this.finfo = new MessageBox.FileInfo(path, SamePath(path, curdir), is_image);
            }
        }

        /// <summary>
        /// directories is complete when Th_GetLayout returns, while files starts empty and is
        /// filled later by action_load_icons, so both sides lock it.
        /// </summary>
        class Layout
        {
            internal List<Entry> directories;   /* no icon loaded */
            internal List<Entry> files;         /* filled in the background */
            internal Compute<int>.RunDelegateWithCompute action_load_icons;
        }

        /// <summary>
        /// Starts in the context's last seen folder; the callback receives the chosen full path.
        /// </summary>
        public static void OpenFileOpenDialog(BaroqueUI.Controller ctrl, string title,
                                              Action<string> accept_file_name,
                                              FolderContext folder_context,
                                              Transform in_front_of = null,
                                              ExtraButton[] extra_buttons = null)
        {
            FileOpenDialog f = PopupDialogsContainer.OpenDialog<FileOpenDialog>
                                (ctrl, 0f, in_front_of, false, false);
            f.titleText.text = title;
            f.folder_context = folder_context;
            f.current_directory = folder_context.last_seen_directory;
            f.extra_buttons = extra_buttons;
            // RefreshView only starts the coroutine, and clicks are handled after this method
            // returns, so setting the callback afterwards is still in time.
            f.RefreshView();
            f.accept_file_name = accept_file_name;
        }

        /// <summary>
        /// Textures are not released with the UI objects that show them, so each one is destroyed
        /// explicitly.
        /// </summary>
        void DestroyIcons()
        {
            foreach (Texture2D tex in icons_used)
                tex.DestroyTexture();
            icons_used.Clear();
        }

        void OnDestroy()
        {
            DestroyIcons();
        }

        /// <summary>
        /// Cancels the previous listing before starting a new one, so an old coroutine or loader
        /// cannot add rows to the fresh columns.
        /// </summary>
        void RefreshView()
        {
            // Setting interrupt makes LoadFiles return -1 at its next check instead of finishing
            // the old folder.
            if (_previous_load_icons != null)
            {
                _previous_load_icons.interrupt = true;
                _previous_load_icons = null;
            }
            if (coro_refreshing != null)
            {
                StopCoroutine(coro_refreshing);
                coro_refreshing = null;
            }

            PopulationDlg.DestroyContent(filesRtr);
            waitIcon.SetActive(true);
            // 1 is the top of the scroll range, so a new folder is shown from its first entry.
            filesRtr.GetComponentInParent<ScrollRect>().verticalNormalizedPosition = 1f;
            var prevdir = previous_directory;     // be careful of closures and current_directory
            var curdir = this.current_directory;
            // The lambda captures the local copies, so navigating again before it runs cannot
            // change which folder this computation lists.
            Compute<Layout> compute = new Compute<Layout>(() => Th_GetLayout(
                folder_context, prevdir, curdir));
            coro_refreshing = StartCoroutine(DisplayResults(compute));
        }

        /// <summary>
        /// Polls for the layout once per frame, then draws the two columns in turn and passes their
        /// per-frame yields through.
        /// </summary>
        IEnumerator DisplayResults(Compute<Layout> compute)
        {
            Layout layout;
            while (!compute.TryGetAnswer(out layout))
                yield return null;

            // File loading starts only now; keeping it in the static field lets the next
            // RefreshView interrupt it.
            var load_icons = new Compute<int>(layout.action_load_icons);
            _previous_load_icons = load_icons;

            // Old icons are freed just before their rows are replaced.
            DestroyIcons();
            foreach (var x in DisplayOneColumn(directoriesRtr, layout.directories, extra_buttons))
                yield return x;
            foreach (var x in DisplayOneColumn(filesRtr, layout.files, load_icons: load_icons))
                yield return x;
            waitIcon.SetActive(false);
        }

        /// <summary>
        /// Rebuilds one column and grows its height as rows are added; with load_icons it keeps
        /// waiting for new entries until the loader finishes. Example: marginTop 10, marginBottom
        /// 10, buttonHeight 30 and two buttons give a starting height of 80, with the buttons at y
        /// -40 and -70.
        /// </summary>
        IEnumerable DisplayOneColumn(RectTransform rtr, List<Entry> entries,
                                     ExtraButton[] extra_btns=null, Compute<int> load_icons=null)
        {
            PopulationDlg.DestroyContent(rtr);

            /* The top `height_without_entries` is a fixed size for the dialog as a whole,
             * dynamically resized because of `extra_btns`.  Below it starts a variable-size
             * list of entries. */
            float height_without_entries = marginTop + marginBottom;
            if (extra_btns != null)
                height_without_entries += extra_btns.Length * buttonHeight;
            rtr.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height_without_entries);
            // ybottom is the running bottom edge; it is negative and falls as rows stack downward.
            float ybottom = -marginTop;

            /* extra buttons */
            if (extra_btns != null)
                foreach (var extra_btn in extra_btns)
                {
                    ybottom -= buttonHeight;
                    RectTransform item = Instantiate<RectTransform>(fileExtraBtnPrefab, rtr);
                    item.localPosition = new Vector3(0, ybottom, 0);
                    item.GetComponentInChildren<Text>().text = extra_btn.text;

                    item.GetComponentInChildren<Button>().onClick.AddListener(() =>
                    {
                        extra_btn.action();
                        // The dialog closes after action, so the action runs while the dialog
                        // still exists.
                        GetComponent<PopupDialog>().DoCloseDialog();
                    });
                }

            /* entries */
            int entry_index = 0;
            while (true)
            {
                int discard;
                // done is read before the count so that, once the loader has finished, the count
                // taken next includes every entry; reading them in the other order could stop
                // before the last entries.
                bool done = (load_icons == null || load_icons.TryGetAnswer(out discard));

                Entry e;
                int count;
                lock (entries)
                {
                    count = entries.Count;
                }
                // The display has caught up with the list: stop if loading is done, otherwise wait
                // a frame and look again.
                if (count <= entry_index)
                {
                    if (done)
                        break;
                    yield return null;
                    continue;
                }

                lock (entries)
                {
                    e = entries[entry_index];
                }
                entry_index++;
                ybottom -= (e.is_image ? fileItemImageHeight : fileItemHeight);
                if (e.space_before)
                    ybottom -= extraSpacingHeight;
                // Continuing the example, a first row 20 high moves ybottom from -70 to -90 and
                // sets the column height to 10 + 90 = 100.
                float full_height = marginBottom + (-ybottom);
                rtr.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, full_height);

                RectTransform item = Instantiate<RectTransform>(e.is_image ? fileItemImagePrefab :
                                                                             fileItemPrefab, rtr);
                item.localPosition = new Vector3(indentationWidth * e.indent_level, ybottom, 0);
                item.GetComponentInChildren<Text>().text = e.finfo.display_name;
                // Entries without icon pixels keep the prefab's icon unchanged.
                if (e.finfo.icon_width > 0 && e.finfo.icon_height > 0)
                {
                    Texture2D tex = new Texture2D(e.finfo.icon_width, e.finfo.icon_height,
                                                  TextureFormat.ARGB32, false);
                    tex.wrapMode = TextureWrapMode.Clamp;
                    tex.LoadRawTextureData(e.finfo.icon_argb32);
                    tex.Apply();

                    RectTransform tr_icon = item.Find("Icon") as RectTransform;
                    Rect rect = tr_icon.rect;
                    // Fits the icon inside the Icon rect while keeping its shape. A 200x100 icon
                    // in a 50x50 rect has aspect 2, so its width would be 100, which exceeds 50,
                    // and only the height is set, to 25.
                    float aspect_ratio = (float)e.finfo.icon_width / e.finfo.icon_height;
                    float width = rect.height * aspect_ratio;
                    float height = rect.width / aspect_ratio;
                    if (width <= rect.width)
                        tr_icon.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
                    else
                        tr_icon.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
                    tr_icon.GetComponent<RawImage>().texture = tex;
                    icons_used.Add(tex);
                }

                // The row for the folder being shown is disabled; every other row navigates or
                // picks a file on click.
                if (SamePath(e.path, current_directory))
                    item.GetComponent<ButtonWithTransition>().interactable = false;
                else
                    item.GetComponent<ButtonWithTransition>().onClick.AddListener(
                                                () => EntryClicked(e));
            }
        }

        /// <summary>
        /// Image rows are files; other rows are folders.
        /// </summary>
        void EntryClicked(Entry e)
        {
            if (e.is_image)
            {
                if (File.Exists(e.path))
                {
                    this.accept_file_name(e.path);
                    GetComponent<PopupDialog>().DoCloseDialog();
                    // Remembers the file's folder so that the next dialog with this context opens
                    // there.
                    folder_context.SetLastSeenDirectory(Path.GetDirectoryName(e.path));
                }
                else
                    RefreshView();    /* could not find the file: refresh the dialog */
            }
            else
            {
                if (Directory.Exists(e.path))
                {
                    // The first move away from the starting folder records it as the folder to
                    // come back to.
                    if (previous_directory == null)
                        previous_directory = current_directory;

                    string dircomp = e.path;
                    // A trailing separator makes the prefix test match whole path components: with
                    // previous C:\ab, clicking C:\a tests "C:\a\" and does not match, although a
                    // bare "C:\a" prefix would.
                    if (!dircomp.EndsWith(Path.DirectorySeparatorChar.ToString()))
                        dircomp += Path.DirectorySeparatorChar;
                    // Going up to an ancestor of previous_directory keeps it, so its path stays
                    // listed for going back down.
                    if (previous_directory.StartsWith(dircomp))
                    {
                        /* keep previous_directory for "go back" */
                    }
                    else
                    {
                        /* reset previous_directory when we go to a completely different path */
                        previous_directory = null;
                    }

                    current_directory = e.path;
                }
                // Also runs when the folder has vanished, which redraws the current one.
                RefreshView();
            }
        }

        /* End of the event-handling logic in the main thread.
         * Start of the functions in the background thread.
         */

        class FileLoader
        {
            public string curdir;
            public FolderContext folder_context;
            public List<Entry> files;

            /// <summary>
            /// Appends subfolders first, then matching files sorted case-insensitively, each under
            /// the lock, and returns -1 when interrupted or 0 otherwise. A listing error silently
            /// ends the listing with whatever was added, and a file whose Entry fails is skipped.
            /// </summary>
            internal int LoadFiles(Compute<int> load_icons)
            {
                List<string> entries = new List<string>();
                try
                {
                    foreach (var p in Directory.GetDirectories(curdir))
                    {
                        var e = new Entry(p, is_image: false, curdir: curdir);
                        lock (files)
                            files.Add(e);
                        if (load_icons.interrupt)
                            return -1;
                    }

                    foreach (var filter in folder_context.filters)
                        entries.AddRange(Directory.GetFiles(curdir, filter));
                    entries.Sort((path1, path2) => string.Compare(path1, path2,
                                                     StringComparison.CurrentCultureIgnoreCase));
                }
                catch
                {
                    /* ignore errors */
                }

                foreach (string path in entries)
                {
                    if (load_icons.interrupt)
                        return -1;
                    try
                    {
                        var e = new Entry(path, is_image: true, curdir: curdir);  // slow
                        lock (files)
                            files.Add(e);
                    }
                    catch
                    {
                        /* ignore errors */
                    }
                }
                return 0;
            }
        }

        /// <summary>
        /// Inserts dir and any missing ancestors so that each folder sits right below its parent,
        /// one level deeper, and returns dir's index. A path already listed, including the standard
        /// directory at the top, is reused, so folders under it nest there. Example: with C:\ at
        /// index 2, adding C:\Users\a puts C:\Users at 3 with indent 1 and C:\Users\a at 4 with
        /// indent 2.
        /// </summary>
        static int Th_AddDirectory(List<Entry> directories, string dir, string curdir)
        {
            for (int i = 0; i < directories.Count; i++)
                if (SamePath(directories[i].path, dir))
                    return i;

            string parentdir = Path.GetDirectoryName(dir);

            int index;
            int indent_level;
            bool space_before = false;

            // A root has no parent, so it goes at the end at level 0 with a gap above it.
            if (string.IsNullOrEmpty(parentdir))
            {   /* topmost directory: put it alone */
                index = directories.Count;
                indent_level = 0;
                space_before = true;
            }
            else
            {
                int parent_index = Th_AddDirectory(directories, parentdir, curdir);
                index = parent_index + 1;
                indent_level = directories[parent_index].indent_level + 1;
            }

            directories.Insert(index, new Entry(dir, false, curdir, indent_level, space_before));
            return index;
        }

        /// <summary>
        /// Builds the folder column from the standard directory, every drive root, and then the
        /// paths to curdir and prevdir; the file list is left empty for the loader.
        /// </summary>
        static Layout Th_GetLayout(FolderContext folder_context, string prevdir, string curdir)
        {
            List<Entry> directories = new List<Entry>();

            directories.Add(new Entry(folder_context.standard_directory, false, curdir));
            foreach (var drive in DriveInfo.GetDrives())
                directories.Add(new Entry(drive.RootDirectory.FullName, false, curdir,
                                          space_before: true));

            Th_AddDirectory(directories, curdir, curdir);
            if (prevdir != null)
                Th_AddDirectory(directories, prevdir, prevdir);

            var loader = new FileLoader();
            loader.curdir = curdir;
            loader.folder_context = folder_context;
            loader.files = new List<Entry>();
            // The loader and the layout share the same list object, so rows appended by the loader
            // appear in the display.
            Layout layout = new Layout() { directories = directories, files = loader.files };
            // The loader is only stored here; DisplayResults runs it later.
            layout.action_load_icons = loader.LoadFiles;
            return layout;
        }
    }
}
