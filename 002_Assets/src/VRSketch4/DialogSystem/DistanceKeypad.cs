/*
 * A VR popup keypad lets the user type a distance, optionally starting with an operator, and hands
 * the value in meters with that operator to a callback. SetClickZone is polled per frame to test
 * whether a controller points at a text hint, and on a click it opens the dialog through
 * OpenKeypad, which prefills the field with SetNumericValue in the model's length format. While
 * the dialog is open, InputFieldChanged, Update and UpdateColumns keep the visible button column
 * in step with the text. Unit and quarter-inch buttons end in AcceptNumber, which parses the text,
 * calls the callback and closes the dialog. The static over_click_zone timestamp is shared by
 * every caller across frames.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using BaroqueUI;


namespace VRSketch4.Dialog
{
    public class DistanceKeypad : UnityEngine.MonoBehaviour
    {
        public InputField inputField;
        public GameObject typingColumn;
        public GameObject typingColumnFeet;
        public GameObject typingColumnInches;
        public GameObject typingColumnNoUnit;
        public GameObject operationColumn;

        public GameObject quartersRow;
        public Vector3 digitPanelScaleWithQuartersRow;
        public Transform digitPanel;

        /// <summary>
        /// Set only by OpenKeypad and may be null, in which case AcceptNumber just closes the
        /// dialog.
        /// </summary>
        private RecognizeNumbers.NumberRecognized on_set_number;
        /// <summary>
        /// Read once in Awake; it chooses the conversion in SetNumericValue, the typing column in
        /// UpdateColumns and whether the quarters row exists.
        /// </summary>
        private Model.LengthFormat length_unit;

        /// <summary>
        /// Last column passed to ChangeColNum (1 operations, 2 plain, 3 feet, 4 inches, 5 and 6 no
        /// unit), so UpdateColumns only toggles objects when it changes.
        /// </summary>
        private int current_colnum;

        /// <summary>
        /// A frame timestamp with a pending mode that cannot match the current frame until a later
        /// frame begins.
        /// </summary>
        private class TimeX {
            private bool next_frame = false;

            private Timed.Time time;

            public void SetTime(Timed.Time t) {
                next_frame = false;
                time = t;
            }

            public void SetToFutureFrame() {
                // after this, GetTime() returns PositiveInfinity while still in the same frame,
                // and the current time from the next frame on
                next_frame = true;
                time = Timed.time;
            }

            /// <summary>
            /// Example: SetToFutureFrame at frame time T gives PositiveInfinity for further calls
            /// during T; the first call in any later frame finds T older, stores that frame's time
            /// and returns it, so it equals Timed.time only during that frame.
            /// </summary>
            public Timed.Time GetTime() {
                if (next_frame) {
                    if (time < Timed.time)
                        SetTime(Timed.time);
                    else
                        return Timed.Time.PositiveInfinity;
                }
                return time;
            }
        }

        /// <summary>
        /// Static, so it is shared among all keypads and works before any keypad exists.
        /// </summary>
        static TimeX over_click_zone = new TimeX();

        private void Awake() {
            over_click_zone.SetTime(-1);    // stale value -- "accept input from the very first frame"
            length_unit = SceneLoader.Get<Model>().length_format;
        }

        /// <summary>
        /// Columns 5 and 6 share one object; the quarters row shows for columns 2 to 5 only in
        /// Architectural or Fractional format, hiding it for the operation column and the * or /
        /// column.
        /// </summary>
        private void ChangeColNum(int colnum) {
            operationColumn.SetActive(colnum == 1);
            typingColumn.SetActive(colnum == 2);
            typingColumnFeet.SetActive(colnum == 3);
            typingColumnInches.SetActive(colnum == 4);
            typingColumnNoUnit.SetActive(colnum == 5 || colnum == 6);

            current_colnum = colnum;

            if (length_unit == Model.LengthFormat.Architectural || length_unit == Model.LengthFormat.Fractional) {
                quartersRow.SetActive(colnum > 1 && colnum < 6);
                digitPanel.localScale = digitPanelScaleWithQuartersRow;
            }
        }

        private void Start()
        {
            ChangeColNum(1);
        }

        public static bool ControllerWasOverClickZone()
        {
            /* Returns if the controller was over the click zone during the last frame */
            return over_click_zone.GetTime() == Timed.time;
        }

        /// <summary>
        /// Polled each frame; it returns true whenever the pointer is inside, even without a click.
        /// </summary>
        public static bool SetClickZone(Controller other_ctrl, bool click, O_TextHint texthint, double distance,
            RecognizeNumbers.NumberRecognized on_set_number, char initial_op = '\0') {
            /* Return whether the pointer of the controller is inside the rectangle.
               May display a visual feedback (hover highlight). */
            Vector3 center; Quaternion rotation; Vector2 size;
            texthint.GetClickZone(out center, out rotation, out size);
            Vector3 localpointer = other_ctrl.position - center;
            localpointer = Quaternion.Inverse(rotation) * localpointer;
            // The pointer is moved into the zone's local frame; it must lie within 0.05 of the
            // plane, and size is compared against absolute offsets, so it acts as half-extents.
            if (Mathf.Abs(localpointer.z) < 0.05f && Mathf.Abs(localpointer.x) < size.x && Mathf.Abs(localpointer.y) < size.y) {
                /* when clicked: */
                if (over_click_zone.GetTime() == Timed.Time.PositiveInfinity)
                    return true;                          // already open?
                // A click counts only if the pointer was already inside during the previous frame;
                // the first frame inside gives a haptic pulse instead.
                if (ControllerWasOverClickZone()) {
                    if (click) {
                        OpenKeypad(other_ctrl, 1.0f, distance, on_set_number, initial_op);
                        texthint.ChangeText("");          // remove the hint text once the keypad actually opened

                        // Signals that the click zone is being used right now until the next frame.
                        // Otherwise, if we closed the keypad by clicking on the click zone, we
                        // would then immediately have it re-open. You need to move the pointer
                        // outside the click zone, in fact touch the trigger, before it will
                        // re-open.
                        over_click_zone.SetToFutureFrame();
                        return true;
                    }
                }
                else {
                    /* Give a haptic feedback precisely the first frame the pointer gets inside the zone */
                    other_ctrl.HapticPulse(400);
                }
                texthint.ChangeColor(0);
                // Marking the zone makes ControllerWasOverClickZone true in the next frame, which
                // is what lets a click there open the keypad.
                over_click_zone.SetToFutureFrame();
                return true;
            }
            else {
                return false;
            }
        }

        public static void OpenKeypad(Controller ctrl, float move_closer, double distance,
            RecognizeNumbers.NumberRecognized on_set_number, char initial_op = '\0') {
            DistanceKeypad dlg = PopupDialogsContainer.OpenDialog<DistanceKeypad>(
                ctrl, move_closer, null, /*permanently*/false, /*width*/true);
            dlg.on_set_number = on_set_number;
            // ClickOp afterwards replaces the whole text with the operator, so an initial_op
            // discards this prefilled distance.
            dlg.SetNumericValue(distance);
            if (initial_op != '\0')
                dlg.ClickOp(initial_op);

            /* Hide overlays such as lasers and labels, if any are shown */
            ToolBase.TemporarilyHideOverlays();
        }

        /// <summary>
        /// Uses the second controller from Baroque.GetControllers and a null callback, so accepting
        /// only closes the dialog.
        /// </summary>
        public static void _DebugShowDlg()
        {
            Controller ctrl = Baroque.GetControllers()[1];
            OpenKeypad(ctrl, 0.0f, 1.234f, null);
        }

        public static void CloseKeypad()
        {
            PopupDialogsContainer.CloseDialog<DistanceKeypad>();
        }

        /// <summary>
        /// The value arrives in meters. Example, Architectural with 1.0 m: 39.3700787 in gives feet
        /// 3, remainder 3.3700787, text "3'3.3700787". Fractional with 0.0127 m: 0.5 in becomes
        /// "0.5", then "0 ½".
        /// </summary>
        private void SetNumericValue(double value) {
            string initial = "";
            bool mixed_decimals_and_fractions = false;
            switch (length_unit) {
            case Model.LengthFormat.Engineering:
                value /= 0.3048;
                break;
            case Model.LengthFormat.Fractional:
                value /= 0.0254;
                mixed_decimals_and_fractions = true;
                break;
            case Model.LengthFormat.Architectural:
                value /= 0.0254;
                // The 1e-6 stops a value such as 35.9999999 inches truncating to 2 feet; the
                // remainder may then be slightly negative, which the clamp below sets to 0.
                int feet = (int)(value / 12 + 1.0e-6);
                initial = string.Format("{0}\'", feet);
                value -= feet * 12;
                mixed_decimals_and_fractions = true;
                break;
            }
            if (value < 0) value = 0;
            initial += value.ToString("F7");
            if (initial.Contains(".")) {
                while (initial.EndsWith("0"))
                    initial = initial.Substring(0, initial.Length - 1);
                if (initial.EndsWith(".")) {
                    initial = initial.Substring(0, initial.Length - 1);
                }
                else if (mixed_decimals_and_fractions) {
                    if (initial.EndsWith(".5")) {
                        initial = initial.Substring(0, initial.Length - 2) + " ½";
                    }
                    else if (initial.EndsWith(".25")) {
                        initial = initial.Substring(0, initial.Length - 3) + " ¼";
                    }
                    else if (initial.EndsWith(".75")) {
                        initial = initial.Substring(0, initial.Length - 3) + " ¾";
                    }
                }
            }
            // selected is true, so the whole text is selected and the first typed key replaces it.
            ForceText(initial, true);
        }

        /// <summary>
        /// Only * and / select column 6; a leading + or - falls through to the unit rules like a
        /// plain number.
        /// </summary>
        private void UpdateColumns() {
            string input = inputField.text;
            int colnum;
            if (input.Length == 0)                  colnum = 1;
            else if (input[0] == '*' || input[0] == '/') colnum = 6;
            else if (input.Contains("'"))           colnum = 5;
            else if (length_unit == Model.LengthFormat.Architectural || 
                     length_unit == Model.LengthFormat.Engineering)        colnum = 3;
            else if (length_unit == Model.LengthFormat.Fractional)         colnum = 4;
            else                                                     colnum = 2;

            if (current_colnum != colnum)
                ChangeColNum(colnum);
        }

        /// <summary>
        /// Removes every dot after the first, last one first: "1.2.3" becomes "1.23".
        /// </summary>
        public void InputFieldChanged(string text) {
            while (text.IndexOf(".") != text.LastIndexOf(".")) {
                int last_dot = text.LastIndexOf(".");
                    text = text.Substring(0, last_dot) + text.Substring(last_dot + 1);
            }
            text = text.Trim();
            ForceText(text, false);
            UpdateColumns();
        }

        /// <summary>
        /// With selected true the equality shortcut is skipped, so the selection is still applied
        /// even if the text is unchanged.
        /// </summary>
        private void ForceText(string text, bool selected = false) {
            if (!selected && inputField.text == text) {
                /* setting .text would probably reset the cursor, so we don't.
                   In other words, we have an infinite loop that this breaks. */
                return;
            }
            inputField.text = text;
            inputField.caretPosition = text.Length;
            inputField.selectionAnchorPosition = selected ? /* from the start */ 0 : text.Length;
            inputField.selectionFocusPosition = text.Length;
            inputField.ForceLabelUpdate();
        }

        private void ClickOp(char op) {
            ForceText("" + op, false);
            UpdateColumns();
        }

        /// <summary>
        /// For an operator prefix it keeps the caret and selection after that character, so typing
        /// cannot land before or over it.
        /// </summary>
        private void Update() {
            string input = inputField.text;
            if (input.Length == 0)
                return;
            if (input[0] == '+' || input[0] == '-' || input[0] == '*' || input[0] == '/') {
                if (inputField.caretPosition == 0)
                    inputField.caretPosition = 1;
                if (inputField.selectionAnchorPosition == 0)
                    inputField.selectionAnchorPosition = 1;
                if (inputField.selectionFocusPosition == 0)
                    inputField.selectionFocusPosition = 1;
            }
            else {
                /* Don't update the columns while a trigger is pressed, nor while
                   the whole text is selected. */
                foreach (var ctrl in Baroque.GetControllers())
                    if (ctrl.triggerPressed)
                        return;
                // After SetNumericValue selects all text, the column from Start stays, so the
                // operation column is shown until the selection shrinks.
                if (Mathf.Abs(inputField.selectionAnchorPosition - inputField.selectionFocusPosition) < input.Length)
                    UpdateColumns();
            }
        }

        public void ClickDiv() {
            ClickOp('/');
        }

        public void ClickMul() {
            ClickOp('*');
        }

        public void ClickSub() {
            ClickOp('-');
        }

        public void ClickAdd() {
            ClickOp('+');
        }

        /// <summary>
        /// Unit buttons pass their factor to meters; text in feet-inch form overrides that factor
        /// in AcceptNumber.
        /// </summary>
        public void ClickM() {
            AcceptNumber(1.0);
        }

        public void ClickMm() {
            AcceptNumber(0.001);
        }

        public void ClickFeet() {
            AcceptNumber(0.3048);
        }

        public void ClickInches() {
            AcceptNumber(0.0254);
        }

        /// <summary>
        /// quarters indexes " ¼½¾", so 1, 2, 3 give ¼, ½, ¾. Example: "3" with 2 becomes "3 ½",
        /// replacing any earlier fraction, and is accepted as inches after the delay.
        /// </summary>
        public void ClickQuarterInches(int quarters) {
            string text = inputField.text;
            if (text.EndsWith("½") || text.EndsWith("¼") || text.EndsWith("¾"))
                text = text.Substring(0, text.Length - 1);
            if (string.IsNullOrWhiteSpace(text))
                text = "0";
            if (!text.EndsWith(" "))
                text += " ";
            text += " ¼½¾"[quarters];
            ForceText(text, false);
            StartCoroutine(_AcceptVerySoon(0.0254));
        }

        /// <summary>
        /// Uses real time, so the 0.2 second delay ignores Time.timeScale.
        /// </summary>
        IEnumerator<WaitForSecondsRealtime> _AcceptVerySoon(double unit) {
            // Tiny delay required if this is called from within an event from another button,
            // otherwise Unity is confused about aligning EventSystem.current.SetSelectedGameObject
            // with the main event loop.
            yield return new WaitForSecondsRealtime(0.2f);
            AcceptNumber(unit);
        }

        /// <summary>
        /// Example: "-2'6 ½" gives op '-', quarters 0.5, feet 2 and inches 6, so 30.5 inches, then
        /// 0.7747 m whatever unit was passed.
        /// </summary>
        private void AcceptNumber(double unit) {
            string text = inputField.text;
            char op;
            if (text.StartsWith("+") || text.StartsWith("-") || text.StartsWith("*") || text.StartsWith("/")) {
                op = text[0];
                text = text.Substring(1, text.Length - 1);
            }
            else {
                op = ' ';
            }
            double quarters = 0;
            if (text.EndsWith("½")) quarters = 0.5;
            else if (text.EndsWith("¼")) quarters = 0.25;
            else if (text.EndsWith("¾")) quarters = 0.75;
            if (quarters != 0.0)
                text = text.Substring(0, text.Length - 1);
            text = text.TrimEnd();
            // A lone fraction such as "½" becomes 0 plus the fraction.
            if (text.Length == 0 && quarters != 0.0)
                text = "0";
            double value;
            bool parsed;
            if (text.Contains("'")) {
                int quote = text.IndexOf('\'');
                string feet_text = text.Substring(0, quote);
                if (feet_text.Length == 0) feet_text = "0";
                parsed = double.TryParse(feet_text, out value);
                if (parsed) {
                    string inches_text = text.Substring(quote + 1);
                    if (inches_text.Length == 0) inches_text = "0";
                    double inches;
                    // If the inches part fails to parse, parsed is false and the number is
                    // rejected even though value was recomputed.
                    parsed = double.TryParse(inches_text, out inches);
                    value = value * 12 + inches;
                    unit = 0.0254;
                }
            }
            else {
                parsed = double.TryParse(text, out value);
            }
            // NaN, negatives and infinity fail here; the dialog stays open with the text
            // unchanged, and only a warning is logged.
            if (parsed && value >= 0 && value < double.PositiveInfinity) {
                value += quarters;
                value *= unit;
                Debug.Log(string.Format("Accept number from DistanceKeypad: {0} {1}", op, value));

                if (on_set_number != null) {
                    on_set_number(op, value);
                }
                CloseKeypad();
            }
            else {
                Debug.LogWarning("Invalid number from DistanceKeypad: " + inputField.text);
            }
        }
    }
}
