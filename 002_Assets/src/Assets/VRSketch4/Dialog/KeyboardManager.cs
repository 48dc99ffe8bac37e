/*
 * Builds an in-VR keyboard from child buttons and types into an InputField of the same popup
 * canvas. Buttons named "K-…" insert their literal suffix or act as editing commands, and buttons
 * named "S<number>" take their plain, Shift and AltGr texts from KeyboardClicker.GetCharsFromKeys;
 * a key that produces nothing is destroyed. Start must run PrepareAdvancedKey for every key before
 * AdvancedKeysDone, which builds the dead-key table from the full set of keys. Holding Shift or
 * AltGr relabels every key through SetShiftMode and watches the controller triggers in a
 * coroutine. A dead key switches the labels to combined characters until the next key is typed.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Valve.VR;
using System.Linq;
using BaroqueUI;

namespace VRSketch4.Dialog
{
    public class KeyboardManager : MonoBehaviour
    {
        /// <summary>
        /// Filled in Start; before that SendKeyPressFrom finds no entry and returns false.
        /// </summary>
        Dictionary<Button, KeyInfo> key_infos;

        void Start()
        {
            Debug.Assert(UnityEngine.EventSystems.EventSystem.current.currentInputModule is PopupVRInputModule, "You need to create an EventSystem object with PopupVRInputModule as a component.");

            key_infos = new Dictionary<Button, KeyInfo>();
            foreach (var btn in GetComponentsInChildren<Button>(true))
            {
                string name = btn.gameObject.name;
                // For "K-back" the insert text is "back" and the scan code is 14, so
                // SendKeyPressInto deletes instead of inserting.
                if (name.StartsWith("K-"))
                {
                    var info = new KeyInfo();
                    info.mgr = this;
                    info.key_insert = name.Substring(2);
                    if (info.key_insert == "back") info.scan_code = SCAN_BACKSPACE;
                    else if (info.key_insert == "back-eat-spaces") info.scan_code = SCAN_BACKSPACE_EAT_SPACES;
                    else if (info.key_insert == "clear") info.scan_code = SCAN_CLEAR;
                    info.image = btn.targetGraphic;
                    key_infos[btn] = info;
                }
                else if (name.StartsWith("S") && int.TryParse(name.Substring(1), out int scancode))
                {
                    // For example "S30" gives scancode 30; a null result means the key produced no
                    // character and its button is already gone.
                    var info = PrepareAdvancedKey(btn, scancode);
                    if (info != null)
                        key_infos[btn] = info;
                }
            }

            // Shift and AltGr are GraphicWithClick objects rather than Buttons, so they act on
            // pointer down and exit instead of through SendKeyPressFrom.
            foreach (var gr in GetComponentsInChildren<GraphicWithClick>(true))
            {
                if (gr.gameObject.name == "SShift")
                {
                    gr.onPointerDown += () => ShiftPointerDown(gr, ShiftMode.Shift);
                    gr.onPointerExit += () => ShiftPointerExit(gr);
                }
                else if (gr.gameObject.name == "SAltGr")
                {
                    gr.onPointerDown += () => ShiftPointerDown(gr, ShiftMode.AltGr);
                    gr.onPointerExit += () => ShiftPointerExit(gr);
                }
            }

            // Must follow the loop, because dead-key combinations are computed against every
            // regular key collected there.
            AdvancedKeysDone();
        }

        public bool SendKeyPressFrom(GameObject target)
        {
            // The hit object may be a child of the key, such as its label, so the button is
            // searched upward.
            var btn = target.GetComponentInParent<Button>();
            if (btn != null && key_infos != null && key_infos.TryGetValue(btn, out var info))
            {
                Debug.Log("Send key press: " + info.key_insert);
                InputField input_field = null;

                var target_curr = UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject;
                // The selected object is used only when it belongs to this keyboard's canvas.
                // Otherwise the canvas's initialSelection is tried, then the first InputField
                // below the keyboard.
                if (target_curr != null && target_curr.GetComponentInParent<PopupDialogCanvas>() == base.GetComponent<PopupDialogCanvas>())
                    input_field = target_curr.GetComponent<InputField>();
                if (input_field == null)
                {
                    input_field = base.GetComponent<PopupDialogCanvas>().initialSelection as InputField;
                    if (input_field == null)
                        input_field = base.GetComponentInChildren<InputField>();
                }

                SendKeyPressInto(input_field, info);
                return true;
            }
            return false;
        }

        void SendKeyPressInto(InputField input_field, KeyInfo info)
        {
            if (input_field == null)
            {
                Debug.LogWarning("Pressed key has nowhere to go");
                return;
            }

            info.SetBlink();

            var key = info.key_insert;
            // A dead key inserts nothing; it only records the pending accent and relabels the
            // keys.
            if (key.StartsWith(KeyboardManager.DEAD_KEY))
            {
                TypeDeadKey(key);
                return;
            }

            // key was already mapped by MapDeadKey while the dead key was pending, so the combined
            // text is inserted and the labels are then restored.
            ConsumedDeadKey();

            // The range [p, m) is replaced by key below; when p equals m nothing is selected.
            KeyboardVRInput.GetBounds(input_field, out int p, out int m);
            switch (info.scan_code)
            {
                // Backspace with no selection widens the range by one to the left: "abc" with the
                // caret at 3 gives p 2 and removes "c". With the caret at 0, p becomes -1 and
                // nothing happens.
                case 14:
                    if (p == m)
                    {
                        p = m - 1;
                        if (p < 0) return;
                    }
                    key = "";
                    break;
                // Trace for "ab  " with the caret at 4: p goes 3, 2, 1 and stops at 'b', so "b  "
                // is removed and "a" is left.
                case 10014:
                    if (p == m)
                    {
                        p = m - 1;
                        while (p > 0 && input_field.text[p] == ' ') p--;
                        if (p < 0) return;
                    }
                    key = "";
                    break;
                case 10001:
                    p = 0;
                    m = input_field.text.Length;
                    key = "";
                    break;
                // Under AltGr the Enter text is "", so Enter then does nothing.
                case 28:
                    if (key != "")
                        SendKeyEnter(input_field);
                    return;
            }

            string text = input_field.text;
            text = text.Substring(0, p) + key + text.Substring(m, text.Length - m);
            input_field.text = text;

            // Puts the caret after the inserted text: "abc" with p 1, m 2 and key "X" gives "aXc"
            // and caret 2.
            m = p + key.Length;
            KeyboardVRInput.SetBounds(input_field, m, m);
            input_field.onValueChanged.Invoke(text);
        }

        void SendKeyEnter(InputField input_field)
        {
            // Calls OnPressedEnter on components of the field's object and its ancestors.
            input_field.SendMessageUpwards("OnPressedEnter", input_field);
        }

        /// <summary>
        /// The HoldShiftKey loop runs only while this still equals its own key, so pressing the
        /// other modifier ends the earlier loop.
        /// </summary>
        private GraphicWithClick currently_held_shift_key = null;
        private bool unshift_upon_release = false;

        IEnumerator HoldShiftKey(GraphicWithClick shift_key)
        {
            if (!shift_key)
                yield break;

            Controller[] controllers = Baroque.GetControllers();
            // Trigger states at the moment of the press; later changes are compared against this
            // snapshot.
            bool[] pressed = controllers.Select(ctrl => ctrl.triggerPressed).ToArray();
            bool interrupt = false;

            while (shift_key == currently_held_shift_key)
            {
                if (interrupt || !shift_key.gameObject.activeInHierarchy)
                {
                    currently_held_shift_key = null;
                    SetShiftMode(ShiftMode.No);
                    break;
                }

                // A trigger that was held at the press and is then released ends the mode only if
                // the pointer has left the key. Otherwise the mode stays latched, and the next new
                // trigger press ends it on the following frame, after the press that set
                // interrupt.
                for (int i = 0; i < controllers.Length; i++)
                    if (controllers[i].triggerPressed != pressed[i])
                    {
                        if (pressed[i])
                        {
                            if (unshift_upon_release)
                                interrupt = true;
                            pressed[i] = false;
                        }
                        else
                        {
                            interrupt = true;
                        }
                    }

                yield return null;
                if (!shift_key)
                    yield break;
            }

            // Hides the key again however the hold ended, unless the key object was destroyed.
            shift_key.color = shift_key.color.CustomizeAlpha(0f);
        }

        void ShiftPointerDown(GraphicWithClick shift_key, ShiftMode shift_mode)
        {
            currently_held_shift_key = shift_key;
            unshift_upon_release = false;

            shift_key.color = shift_key.color.CustomizeAlpha(1f);     /* visible */

            SetShiftMode(shift_mode);
            SceneLoader.StartCustomCoroutine(HoldShiftKey(shift_key));
        }

        void ShiftPointerExit(GraphicWithClick shift_key)
        {
            if (currently_held_shift_key == shift_key)
                unshift_upon_release = true;
        }

        void SetShiftMode(ShiftMode shift_mode)
        {
            // K- keys have no alt_texts and keep their text in every mode.
            foreach (var info in key_infos.Values)
            {
                if (info.alt_texts == null)
                    continue;
                // ShiftMode values 0, 1 and 2 index the plain, Shift and AltGr texts in the order
                // PrepareAdvancedKey stores them.
                info.key_insert = MapDeadKey(info.alt_texts[(int)shift_mode]);
                info.UpdateText();
            }
        }


        /// <summary>
        /// The pending accent without the DEAD_KEY prefix; null when no dead key is pending.
        /// </summary>
        string dead_key = null;

        void TypeDeadKey(string key)
        {
            dead_key = key.Substring(KeyboardManager.DEAD_KEY.Length);
            SetShiftMode(ShiftMode.No);
        }

        string MapDeadKey(string key)
        {
            if (dead_key == null || key.StartsWith(KeyboardManager.DEAD_KEY))
                return key;

            // A key with no entry for the pending accent maps to "" and so inserts nothing.
            if (!dead_keys_combinations[dead_key].TryGetValue(key, out string newkey))
                newkey = "";
            return newkey;
        }

        void ConsumedDeadKey()
        {
            if (dead_key != null)
            {
                dead_key = null;
                SetShiftMode(ShiftMode.No);
            }
        }


        /*************** Computation of the extra characters ***************/

        bool use_altgr = false;
        /// <summary>
        /// Remembered so that AdvancedKeysDone can remove the AltGr key when no key has an AltGr
        /// text.
        /// </summary>
        Button key_altgr;
        /// <summary>
        /// Scancode to {plain, shift} texts, kept only from the first PrepareAdvancedKey call until
        /// the end of AdvancedKeysDone.
        /// </summary>
        Dictionary<int, string[]> all_regular_scancodes;
        /// <summary>
        /// Accent text, then the following key's text, then the combined output.
        /// </summary>
        Dictionary<string, Dictionary<string, string>> dead_keys_combinations;

        static string GetCharsFromKeys(int scancode, bool shift, bool altGr,
                                       int next_scancode = 0, bool next_shift = false)
        {
            return KeyboardClicker.GetCharsFromKeys(scancode, shift, altGr, next_scancode, next_shift);
        }

        KeyInfo PrepareAdvancedKey(Button btn, int scancode)
        {
            if (all_regular_scancodes == null)
                all_regular_scancodes = new Dictionary<int, string[]>();

            string key_insert, alt_shift, alt_altgr;

            // Control keys show their label text in all three modes.
            if (scancode == 56 || scancode == 14 || scancode == 10014 || scancode == 10001 ||
                                scancode == 1 || scancode == 15 || scancode == 28)
            {
                key_insert = btn.GetComponentInChildren<Text>().text;
                alt_shift = key_insert;
                alt_altgr = key_insert;
                if (scancode == 56)  /* AltGr */
                    key_altgr = btn;
                if (scancode == 28)  /* Enter */
                    alt_altgr = "";
            }
            else if (scancode == 57)    /* Space */
            {
                alt_shift = " ";
                alt_altgr = " ";
                key_insert = " ";
                // Space is registered so that combinations of a dead key followed by space are
                // computed as well.
                all_regular_scancodes.Add(scancode, new string[] { key_insert, alt_shift });
            }
            else
            {
                key_insert = GetCharsFromKeys(scancode, shift: false, altGr: false);
                alt_shift = GetCharsFromKeys(scancode, shift: true, altGr: false);
                alt_altgr = GetCharsFromKeys(scancode, shift: false, altGr: true);

                // SCAN_EXTRA is dropped when it yields the same three texts as backslash.
                if (scancode == SCAN_EXTRA &&
                    key_insert == GetCharsFromKeys(SCAN_BACKSLASH, shift: false, altGr: false) &&
                    alt_shift == GetCharsFromKeys(SCAN_BACKSLASH, shift: true, altGr: false) &&
                    alt_altgr == GetCharsFromKeys(SCAN_BACKSLASH, shift: false, altGr: true))
                {
                    key_insert = "";
                }

                if (key_insert == "")
                {
                    btn.gameObject.DestroyGameObject();
                    return null;
                }

                // Any key with an AltGr text keeps the AltGr key alive.
                use_altgr |= alt_altgr != "";
                all_regular_scancodes.Add(scancode, new string[] { key_insert, alt_shift });
            }

            KeyInfo info = new KeyInfo();
            info.mgr = this;
            info.scan_code = scancode;
            info.key_insert = key_insert;
            info.alt_texts = new string[] { key_insert, alt_shift, alt_altgr };
            info.image = btn.targetGraphic;
            info.text = btn.GetComponentInChildren<Text>();
            info.UpdateText();
            return info;
        }

        void AdvancedKeysDone()
        {
            if (all_regular_scancodes == null)
                return;

            if (!use_altgr && key_altgr != null)
            {
                // Removed from key_infos before the object is destroyed, so SetShiftMode and the
                // dead-key loop do not visit it.
                key_infos.Remove(key_altgr);
                key_altgr.gameObject.DestroyGameObject();
            }

            /* Check the dead keys */
            dead_keys_combinations = new Dictionary<string, Dictionary<string, string>>();
            foreach (KeyInfo info in key_infos.Values)
            {
                if (info.alt_texts == null)
                    continue;
                AddDeadKeyCombination(all_regular_scancodes, info.alt_texts[0], info.scan_code, with_shift: false, with_altgr: false);
                AddDeadKeyCombination(all_regular_scancodes, info.alt_texts[1], info.scan_code, with_shift: true, with_altgr: false);
                AddDeadKeyCombination(all_regular_scancodes, info.alt_texts[2], info.scan_code, with_shift: false, with_altgr: true);
            }
            all_regular_scancodes = null;
        }
        void AddDeadKeyCombination(Dictionary<int, string[]> all_regular_scancodes, string key_text, int scan_code,
                                   bool with_shift, bool with_altgr)
        {
            if (!key_text.StartsWith(KeyboardManager.DEAD_KEY))
                return;

            string dead_key = key_text.Substring(KeyboardManager.DEAD_KEY.Length);
            dead_keys_combinations[dead_key] = new Dictionary<string, string>();
            foreach (var regular_scancode in all_regular_scancodes)
            {
                // i = 1 tries the following key with Shift and i = 0 without; texts that are
                // themselves dead keys are skipped.
                int i = 1;
                while (i >= 0)
                {
                    if (!regular_scancode.Value[i].StartsWith(KeyboardManager.DEAD_KEY))
                    {
                        string value = GetCharsFromKeys(scan_code, with_shift, with_altgr,
                                                        regular_scancode.Key, next_shift: (i == 1));
                        // An entry is stored only when the pair yields something other than the
                        // accent followed by the key's own text.
                        if (value != dead_key + regular_scancode.Value[i])
                            dead_keys_combinations[dead_key][regular_scancode.Value[i]] = value;
                    }
                    i--;
                }
            }
        }


        enum ShiftMode : int { No, Shift, AltGr };

        class KeyInfo
        {
            internal KeyboardManager mgr;
            internal string key_insert;
            internal Graphic image;
            internal Text text;
            internal int scan_code;
            internal string[] alt_texts;
            /// <summary>
            /// Time the blink ends; seconds equal to 0 means no blink coroutine is running.
            /// </summary>
            Timed.Time blink_end;

            const float TOTAL_KEY_TIME = 0.3f /*seconds*/;

            void UpdateColor()
            {
                // f goes from 0 at the press to 1 after TOTAL_KEY_TIME: with 0.15 s left, f is 0.5
                // and the colour is halfway from red to white. At 1 the blink stops.
                float f = 1f - (blink_end - Timed.time) / TOTAL_KEY_TIME;
                var color1 = Color.red;
                var color2 = Color.white;
                image.color = Color.Lerp(color1, color2, f);
                if (f >= 1f)
                    blink_end.seconds = 0;
            }

            IEnumerator CoUpdate()
            {
                while (blink_end.seconds > 0)
                {
                    UpdateColor();
                    yield return null;
                }
            }

            public void SetBlink()
            {
                // Repeated presses only extend blink_end; a second coroutine starts only when none
                // is running.
                bool must_start = blink_end.seconds == 0;
                Timed.Time new_time = Timed.time + TOTAL_KEY_TIME;
                if (new_time > blink_end)
                {
                    blink_end = new_time;
                    UpdateColor();
                }
                if (must_start)
                    mgr.StartCoroutine(CoUpdate());
            }

            public void UpdateText()
            {
                if (text == null) return;
                string value = key_insert.StartsWith(KeyboardManager.DEAD_KEY) ?
                                   key_insert.Substring(KeyboardManager.DEAD_KEY.Length) : key_insert;
                bool changed = text.text != value;
                if (changed) text.text = value;
            }
        }

        /* Similar to BaroqueUI.KeyboardClicker.Scancodes */
        const int SCAN_UNKNOWN = -1;
        /// <summary>
        /// SCAN_BACKSPACE_EAT_SPACES and SCAN_CLEAR are handled only inside this class and are
        /// never passed to GetCharsFromKeys.
        /// </summary>
        const int SCAN_ESC = 1;
        const int SCAN_BACKSPACE = 14;
        const int SCAN_BACKSPACE_EAT_SPACES = 10014;
        const int SCAN_TAB = 15;
        const int SCAN_ENTER = 28;
        const int SCAN_BACKSLASH = 43;
        const int SCAN_ALTGR = 56;
        const int SCAN_SPACE = 57;
        const int SCAN_EXTRA = 86;
        const int SCAN_CLEAR = 10001;
        const string DEAD_KEY = "[DEAD_KEY]";
    }
}
