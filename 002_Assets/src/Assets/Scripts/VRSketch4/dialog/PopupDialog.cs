using UnityEngine;
using VRSketch4.Dialog;

namespace VRSketch4
{
    /* On the root object of every popup dialog opened by PopupDialogsContainer: closing it.
     * A modal dialog (the distance keypad) suspends the tools while it is open: a tool in use waits, and goes on
     * once the dialog is closed.  A temporary dialog (a popup menu) is closed as soon as the user stops using the
     * current tool or presses the menu button; at most one is open at a time. */
    public class PopupDialog : MonoBehaviour
    {
        public bool modal;

        static PopupDialog temporary_dialog;
        object suspended_controllers_update;

        internal void Opened(bool modal, bool temporary)
        {
            this.modal = modal;
            if (temporary)
            {
                CloseExistingTemporaryDialog();
                temporary_dialog = this;
            }
            if (modal && PopupDialogTool.ToolsReady && !ToolBase.ControllersUpdateWasSuspended())
                suspended_controllers_update = ToolBase.SuspendControllersUpdate();
        }

        public void DoCloseDialog()
        {
            if (temporary_dialog == this)
                temporary_dialog = null;
            PopupDialogsContainer.Forget(this);
            RestoreTools();
            if (this && gameObject)
            {
                gameObject.SetActive(false);
                Destroy(gameObject);
            }
        }

        void OnDestroy()
        {
            PopupDialogsContainer.Forget(this);
            RestoreTools();
        }

        void RestoreTools()
        {
            var saved = suspended_controllers_update;
            suspended_controllers_update = null;
            if (saved != null)
                ToolBase.RestoreControllersUpdate(saved);
        }

        /* closes the open temporary dialog; returns false if there was none */
        public static bool CloseExistingTemporaryDialog()
        {
            var dlg = temporary_dialog;
            temporary_dialog = null;
            if (dlg == null)        /* none, or already destroyed */
                return false;
            dlg.DoCloseDialog();
            return true;
        }
    }
}
