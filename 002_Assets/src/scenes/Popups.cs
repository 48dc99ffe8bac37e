/*
 * Describes popup menu items as immutable values, keeps per-second upload and download totals, and
 * shows them in a text panel. Each PopupMenuItem constructor sets one way of presenting an item
 * (plain, checkbox, icon, sprite, or columns) and stores its click handler as an object.
 * DownloadStats.Measure adds up values within one whole second of Timed.realtimeSinceStartup and
 * reports the finished second's total. DownloadPanel runs a coroutine that reads both shared
 * measures, formats them, and writes the result to its Text.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using BaroqueUI;

namespace VRSketch4
{
    public struct PopupMenuItem
    {
        /// <summary>
        /// Sets the checkbox glyph shown beside the item text; None shows no glyph.
        /// </summary>
        public enum ECheckbox
        {
            None,
            Checked,         // ☑
            NotChecked,      // ☐
            Bullet,          // •
            Centered,
        }

        public readonly string text;
        public readonly string hint;
        public readonly ECheckbox checkbox;
        public readonly string unicode_icon;
        /// <summary>
        /// This is an array so that column items can carry several sprites; the single-sprite
        /// constructor wraps its sprite in a one-element array.
        /// </summary>
        public readonly Sprite[] sprite;
        public readonly Color sprite_active_color;

        // a UnityAction, or a UnityAction<int> for items with columns
        public readonly object on_click;

        /// <summary>
        /// BulletIf shows either a bullet or nothing, while CheckedIf always shows a box, either
        /// ticked or empty.
        /// </summary>
        public static ECheckbox BulletIf(bool condition) =>
            condition ? ECheckbox.Bullet : ECheckbox.None;
        public static ECheckbox CheckedIf(bool condition) =>
            condition ? ECheckbox.Checked : ECheckbox.NotChecked;

        /// <summary>
        /// Returns null when the condition is false, which gives an item with no click handler.
        /// </summary>
        public static UnityEngine.Events.UnityAction ActionIf(
            bool condition,
            UnityEngine.Events.UnityAction action)
        {
            return condition ? action : null;
        }

        public PopupMenuItem(string text, UnityEngine.Events.UnityAction on_click, string hint = null)
        {
            this.text = text;
            this.hint = hint;
            this.checkbox = ECheckbox.None;
            this.unicode_icon = null;
            this.sprite = null;
            this.sprite_active_color = Color.clear;
            this.on_click = on_click;
        }

        public PopupMenuItem(string text, ECheckbox checkbox, UnityEngine.Events.UnityAction on_click = null,
                             string hint = null)
        {
            this.text = text;
            this.hint = hint;
            this.checkbox = checkbox;
            this.unicode_icon = null;
            this.sprite = null;
            this.sprite_active_color = Color.clear;
            this.on_click = on_click;
        }

        public PopupMenuItem(string text, string unicode_icon, UnityEngine.Events.UnityAction on_click,
                             string hint = null)
        {
            this.text = text;
            this.hint = hint;
            this.checkbox = ECheckbox.None;
            this.unicode_icon = unicode_icon;
            this.sprite = null;
            this.sprite_active_color = Color.clear;
            this.on_click = on_click;
        }

        public PopupMenuItem(string text, Sprite sprite, Color sprite_active_color, UnityEngine.Events.UnityAction on_click,
                             string hint = null)
        {
            this.text = text;
            this.hint = hint;
            this.checkbox = ECheckbox.None;
            this.unicode_icon = null;
            this.sprite = new[] { sprite };
            this.sprite_active_color = sprite_active_color;
            this.on_click = on_click;
        }

        /// <summary>
        /// The column constructors join their column strings with this character into the single
        /// text field, so {"A","B"} becomes "A\0B".
        /// </summary>
        internal static readonly char linesep = '\0';

        /// <summary>
        /// Stores the int-taking action in the object-typed on_click field, so callers must check
        /// the handler type before invoking it.
        /// </summary>
        public PopupMenuItem(string[] columns_text, UnityEngine.Events.UnityAction<int> on_click_column,
                             string hint = null)
        {
            this.text = string.Join("" + linesep, columns_text);
            this.hint = hint;
            this.checkbox = ECheckbox.None;
            this.unicode_icon = null;
            this.sprite = null;
            this.sprite_active_color = Color.clear;
            this.on_click = on_click_column;
        }

        public PopupMenuItem(string[] columns_text, Sprite[] sprites,
                             UnityEngine.Events.UnityAction<int> on_click_column,
                             string hint = null)
        {
            this.text = string.Join("" + linesep, columns_text);
            this.hint = hint;
            this.checkbox = ECheckbox.None;
            this.unicode_icon = null;
            this.sprite = sprites;
            this.sprite_active_color = Color.clear;
            this.on_click = on_click_column;
        }

        /// <summary>
        /// A separator is a plain item whose text is "-" and that has no handler.
        /// </summary>
        public static readonly PopupMenuItem separator = new PopupMenuItem("-", on_click: null);
    }

    public static class DownloadStats
    {
        /// <summary>
        /// Holds two totals: the running one for the current whole second, and the finished one for
        /// the last second that rolled over.
        /// </summary>
        public class Measure
        {
            /// <summary>
            /// These fields are volatile because Get reads previous_second_measure without taking
            /// the lock.
            /// </summary>
            private volatile float previous_second_measure;
            private volatile int previous_time;
            private float current_second_measure;

            public void Add(float value)
            {
                // Truncates the time to a whole second, so 12.7 becomes 12.
                int cur_time = (int)DownloadStats.realtimeSinceStartup;
                // The first Add in a new second turns the running total into the reported one. For
                // example, adding 100 and 200 in second 5 and then 50 in second 6 leaves previous
                // at 300 and current at 50.
                if (cur_time != previous_time)
                {
                    lock (this)
                    {
                        previous_second_measure = current_second_measure;
                        current_second_measure = value;
                        previous_time = cur_time;
                    }
                }
                else if (value != 0f)
                {
                    lock (this)
                    {
                        current_second_measure += value;
                    }
                }
            }

            public float Get()
            {
                // Add(0) forces the rollover, so after an idle second Get reports 0 instead of an
                // old total.
                Add(0);
                return previous_second_measure;
            }
        }

        public static double realtimeSinceStartup => Timed.realtimeSinceStartup;

        public static readonly Measure main_upload = new Measure();
        public static readonly Measure main_download = new Measure();

        /// <summary>
        /// When this is false, the panel shows an empty string.
        /// </summary>
        public static bool show_main;
    }

    public class DownloadPanel : MonoBehaviour
    {
        public Text text;

        /// <summary>
        /// Formats bytes per second. For example, up 0 and down 2048 gives "2.0 KB/s ↓", and
        /// 1048576 in total gives "1.0 MB/s".
        /// </summary>
        private static string GetUpDownText(float up, float down)
        {
            float v = up + down;
            if (v <= 0)
                return "0 KB/s";

            float div;
            string s2;
            string sdir;
            // Shows one arrow when the other direction carries less than 20% of the total, and
            // both arrows otherwise.
            if (up < 0.2f * v) sdir = "↓";
            else if (down < 0.2f * v) sdir = "↑";
            else sdir = "↑↓";
            if (v > 640 * 1024 * 0.96f)      /* "0.96" is a rounding hack */
            {
                div = 1024 * 1024;
                s2 = "MB";
            }
            else
            {
                div = 1024;
                s2 = "KB";
            }
            float f = v / div;
            int i = Mathf.RoundToInt(f);
            string finaltxt;
            // Shows one decimal below 10 and a whole number otherwise; 9.96 rounds to 10 and shows
            // "10".
            if (i < 10) finaltxt = $"{f:F1}";
            else finaltxt = $"{i}";
            return $"{finaltxt} {s2}/s {sdir}";
        }

        void Start()
        {
            // Falls back to the first Text in the children when none is assigned.
            if (text == null) text = GetComponentInChildren<Text>();
            StartCoroutine(UpdateDisplay());
        }

        private System.Collections.IEnumerator UpdateDisplay()
        {
            while (true)
            {
                string display = "";
                if (DownloadStats.show_main)
                    display = "network speed: " + GetUpDownText(
                        DownloadStats.main_upload.Get(), DownloadStats.main_download.Get());
                text.text = display;

                // Waits for the fractional part of the current time plus 0.05 s; at 3.3 s that is
                // 0.35 s.
                double cur_time = DownloadStats.realtimeSinceStartup;
                yield return new WaitForSecondsRealtime(
                    (float)(cur_time - (int)cur_time + 0.05));
            }
        }
    }

}
