/*
 * Shows one popup message box with a title, a text and a set of buttons, and runs the caller's
 * callback with the clicking controller. Every entry point goes through Open, which gets the
 * dialog from PopupDialogsContainer, fills in the title and text, and hides the optional reminder,
 * image and toggle. The caller then turns on what it needs and calls SetButtons last. A click
 * first closes the dialog through its PopupDialog and only then runs the callback. The static
 * dont_show_again set is shared by every box and makes later opens with the same key return at
 * once.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using BaroqueUI;

namespace VRSketch4.Dialog
{
    /* A message box: a title, a text, and OK, Yes/No or OK/Cancel buttons whose callbacks get the controller that
     * clicked.  One is shown at a time (opening another replaces it); unless opened non-modal, the tools wait
     * until it is closed.  NetworkConn queues its messages until IsMessageBoxVisible is false. */
    public class MessageBoxDialog : MonoBehaviour
    {
        public static readonly Color RED = new Color(0.55f, 0.05f, 0.05f);
        public static readonly Color BLACK = new Color(0.08f, 0.08f, 0.08f);

        public Text titleText;
        public Text contentText;
        public Text reminderText;
        public Image background;
        public RawImage image;
        public Button okButton, yesButton, noButton, cancelButton;
        public Toggle dontShowAgainToggle;

        string dont_show_key;
        /// <summary>
        /// Keys the user ticked "don't show again" for. Only the overload that takes
        /// show_dont_show_again reads this set, only Close adds to it, and nothing in this class
        /// removes an entry.
        /// </summary>
        static readonly HashSet<string> dont_show_again = new HashSet<string>();

        /* a modal message box is open */
        public static bool IsMessageBoxVisible
        {
            get
            {
                var dlg = PopupDialogsContainer.GetDialog<MessageBoxDialog>();
                // A closed box is deactivated by DoCloseDialog, so it stops counting here even
                // before it is destroyed. A box opened through OpenInToolbar with force_non_modal
                // is not modal, so it also gives false.
                return dlg != null && dlg.isActiveAndEnabled && dlg.GetComponent<PopupDialog>().modal;
            }
        }

        public static void OpenMessageBoxDialog(Controller pointer, string title, Color background_color, string content,
                                                Transform in_front_of = null, Action<Controller, bool> click_yes_no = null,
                                                Action<Controller> click_ok = null)
        {
            // Open returns null when the container gives no dialog; then no buttons are wired and
            // no callback can ever run.
            var dlg = Open(pointer, in_front_of, title, background_color, content, true);
            if (dlg != null)
                dlg.SetButtons(click_yes_no, click_ok, null);
        }

        public static void OpenMessageBoxDialog(Controller pointer, string title, Color background_color, string content,
                                                string reminder, Texture image, int? font_size, bool show_dont_show_again,
                                                string alert_context, bool use_richtext_always)
        {
            // For example, with alert_context null, title "Error" and content "Disk full", the key
            // is "Error\nDisk full". The same text under another alert_context gets a key of its
            // own.
            string key = (alert_context ?? title) + "\n" + content;
            if (show_dont_show_again && dont_show_again.Contains(key))
                return;
            var dlg = Open(pointer, null, title, background_color, content, true);
            if (dlg == null)
                return;
            // Open always turns rich text off, so this overload is the only one that can turn it
            // back on.
            dlg.contentText.supportRichText = use_richtext_always;
            if (font_size.HasValue)
                dlg.contentText.fontSize = font_size.Value;
            if (dlg.reminderText != null)
            {
                dlg.reminderText.text = reminder ?? "";
                dlg.reminderText.gameObject.SetActive(!string.IsNullOrEmpty(reminder));
            }
            if (dlg.image != null)
            {
                dlg.image.texture = image;
                dlg.image.gameObject.SetActive(image != null);
            }
            // The key is stored only when the toggle exists; without it Close has nothing to
            // record.
            if (show_dont_show_again && dlg.dontShowAgainToggle != null)
            {
                dlg.dont_show_key = key;
                dlg.dontShowAgainToggle.isOn = false;
                dlg.dontShowAgainToggle.gameObject.SetActive(true);
            }
            // With no callbacks, SetButtons shows OK alone, and clicking it only closes the box.
            dlg.SetButtons(null, null, null);
        }

        /* a message from the desktop side, not tied to a controller */
        public static void OpenInToolbar(string title, Color background_color, string content,
                                         Action<Controller, bool> click_yes_no, Action<Controller> click_ok,
                                         bool force_non_modal, string force_ok_text_with_cancel)
        {
            // There is no pointer controller; the box is modal unless force_non_modal is set.
            var dlg = Open(null, null, title, background_color, content, !force_non_modal);
            if (dlg == null)
                return;
            dlg.SetButtons(click_yes_no, click_ok, force_ok_text_with_cancel);
        }

        static MessageBoxDialog Open(Controller pointer, Transform in_front_of, string title, Color background_color,
                                     string content, bool modal)
        {
            var dlg = PopupDialogsContainer.OpenDialog<MessageBoxDialog>(pointer, 0f, in_front_of, modal: modal);
            if (dlg == null)
                return null;
            dlg.titleText.text = title;
            dlg.contentText.supportRichText = false;
            dlg.contentText.text = content;
            if (dlg.background != null)
                dlg.background.color = background_color;
            if (dlg.reminderText != null)
                dlg.reminderText.gameObject.SetActive(false);
            if (dlg.image != null)
                dlg.image.gameObject.SetActive(false);
            if (dlg.dontShowAgainToggle != null)
                dlg.dontShowAgainToggle.gameObject.SetActive(false);
            Debug.Log("[message box] " + title + ": " + content);
            return dlg;
        }

        /* Yes/No if click_yes_no is given, without ok_text; else OK (labelled ok_text, with Cancel, if given) */
        void SetButtons(Action<Controller, bool> click_yes_no, Action<Controller> click_ok, string ok_text)
        {
            // Traced cases: with click_yes_no set and ok_text null, Yes and No show. With
            // click_yes_no set and ok_text "Save", the screen shows an OK labelled "Save" plus
            // Cancel; OK then calls click_yes_no(ctrl, true) because click_ok is null, and Cancel
            // calls it with false. With neither set, only OK shows.
            bool yes_no = click_yes_no != null && ok_text == null;
            yesButton.gameObject.SetActive(yes_no);
            noButton.gameObject.SetActive(yes_no);
            okButton.gameObject.SetActive(!yes_no);
            cancelButton.gameObject.SetActive(!yes_no && ok_text != null);
            if (ok_text != null)
                okButton.GetComponentInChildren<Text>().text = ok_text;

            // The Yes and No lambdas call click_yes_no without a null check. Those buttons are
            // active only when it is non-null.
            yesButton.onClick.AddListener(() => Close(ctrl => click_yes_no(ctrl, true)));
            noButton.onClick.AddListener(() => Close(ctrl => click_yes_no(ctrl, false)));
            okButton.onClick.AddListener(() => Close(ctrl =>
            {
                if (click_ok != null) click_ok(ctrl);
                else if (click_yes_no != null) click_yes_no(ctrl, true);
            }));
            cancelButton.onClick.AddListener(() => Close(ctrl =>
            {
                if (click_yes_no != null) click_yes_no(ctrl, false);
            }));
        }

        void Close(Action<Controller> then)
        {
            // The toggle is read at click time, so ticking it and pressing any button, No or
            // Cancel included, records the key.
            if (dont_show_key != null && dontShowAgainToggle != null && dontShowAgainToggle.isOn)
                dont_show_again.Add(dont_show_key);
            // The controller is read before closing and is handed to the callback. The callback
            // runs after DoCloseDialog has restored the tools and deactivated this box, so
            // IsMessageBoxVisible is already false and the callback can open a new box.
            var ctrl = PopupDialogCanvas.most_recent_ctrl;
            GetComponent<PopupDialog>().DoCloseDialog();
            then(ctrl);
        }
    }
}
