/*
 * Opens a text-entry dialog with a title and initial text; Enter passes the field's text to the
 * stored callback and closes the dialog.
 */
using UnityEngine;
using UnityEngine.UI;

namespace VRSketch4.Dialog
{
    public class TextKeypad : MonoBehaviour
    {
        public InputField inputField;
        public Text titleText;

        TextEntered on_set_text;

        public delegate void TextEntered(string text);
        public static void OpenKeypad(BaroqueUI.Controller ctrl, string title_text,
                                      string initial_text, TextEntered on_set_text,
                                      Transform in_front_of)
        {
            var win = PopupDialogsContainer.OpenDialog<TextKeypad>(ctrl,
                          windowWidth: 0f, in_front_of: in_front_of);
            win.titleText.text = title_text;
            win.on_set_text = on_set_text;
            // Starts with all the text selected and the caret at its end, so typing replaces the
            // old text.
            win.SetText(initial_text);
            ToolBase.TemporarilyHideOverlays();
        }

        void SetText(string s)
        {
            inputField.text = s;
            inputField.caretPosition = s.Length;
            inputField.selectionAnchorPosition = 0;
            inputField.selectionFocusPosition = s.Length;
            inputField.ForceLabelUpdate();
        }

        public void OnPressedEnter()
        {
            // With a null callback, Enter only closes the dialog.
            if (on_set_text != null)
                on_set_text(inputField.text);
            PopupDialogsContainer.CloseDialog<TextKeypad>();
        }
    }
}
