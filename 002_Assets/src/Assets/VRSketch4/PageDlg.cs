using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using BaroqueUI;
using VRSketch4.Dialog;

namespace VRSketch4
{
    /* One page of the settings dialog (SettingsDialog.allPages): its button shows pageName; the page object is
     * active while it is the current page (pageActive), and PreparePanel fills it each time it is shown. */
    public class PageDlg : MonoBehaviour
    {
        public string pageName;
        public bool pageActive;

        public virtual void PreparePanel() { }

        /* a popup menu next to this page, for the controller that clicked (one frame later, so that the click
         * which asked for it does not also reach the menu) */
        protected IEnumerator ShowMenuCoroutine(List<PopupMenuItem> items)
        {
            // The controller is read before the one-frame wait, so the menu still goes to the
            // controller that clicked even if another one becomes the most recent during that
            // frame.
            var ctrl = PopupDialogCanvas.most_recent_ctrl;
            // Waiting one frame keeps the click that asked for the menu from also reaching the
            // menu.
            yield return null;
            if (ctrl == null)
                yield break;
            PopupMenu.ShowPopup(ctrl, items, 0, true, transform);
            var pdc = GetComponentInParent<PopupDialogCanvas>();
            if (pdc != null)
                pdc.HideCursor(ctrl);
        }

        /* the text keypad in front of this page, asking for a new 'title' starting from 'initial_text' */
        protected IEnumerator ShowTextKeypadCoroutine(Controller ctrl, string title, string initial_text,
                                                      TextKeypad.TextEntered on_set_text)
        {
            // Waiting one frame keeps the click that opened the keypad from also reaching the
            // keypad. A controller destroyed during that frame compares equal to null, and then
            // nothing opens.
            yield return null;
            if (ctrl == null)
                yield break;
            TextKeypad.OpenKeypad(ctrl, title, initial_text, on_set_text, transform);
        }
    }
}
