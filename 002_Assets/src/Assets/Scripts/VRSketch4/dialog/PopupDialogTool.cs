using UnityEngine;
using UnityEngine.UI;
using BaroqueUI;

namespace VRSketch4
{
    /* The tool of a controller that is over a popup dialog (found through the LocalTool on the dialog's canvas):
     * the current tool does nothing there; PopupVRInputModule sends the clicks to the controls, and the
     * touchpad scrolls the list under the controller. */
    public class PopupDialogTool : ToolBase
    {
        public const float SCROLL_SPEED = 1.5f;     /* fraction of the list per second at full touchpad */

        /* the tools are loaded (ToolBase.InitializeAfterLoading ran): they can be suspended by a modal dialog */
        internal static bool ToolsReady { get { return tsel_ui != null; } }

        protected override bool HandleHover(Controller controller)
        {
            var pdc = GetComponentInChildren<PopupDialogCanvas>();
            if (pdc == null)
                return false;
            PopupDialogCanvas.most_recent_ctrl = controller;
            var target = pdc.FindTarget(controller.position, out float distance);
            if (target != null)
            {
                var scroll = target.GetComponentInParent<ScrollRect>();
                if (scroll != null)
                    Scroll(controller, scroll);
            }
            return false;
        }

        /* releases what the controllers press in the dialogs, without a click: another tool takes over */
        public static void StopAllTrackers()
        {
            PopupVRInputModule.ReleaseAll();
        }

        /* 'ctrl' points from afar at 'scroll_panel' in 'panel': the touchpad scrolls it */
        public static void HandleScrollingFromAfar(Controller ctrl, PopupDialogCanvas panel, GameObject scroll_panel)
        {
            PopupDialogCanvas.most_recent_ctrl = ctrl;
            var scroll = scroll_panel.GetComponentInParent<ScrollRect>();
            if (scroll != null)
                Scroll(ctrl, scroll);
        }

        static void Scroll(Controller ctrl, ScrollRect scroll)
        {
            if (!ctrl.touchpadTouched || !scroll.vertical)
                return;
            float delta = ctrl.touchpadPosition.y * SCROLL_SPEED * Time.deltaTime;
            scroll.verticalNormalizedPosition = Mathf.Clamp01(scroll.verticalNormalizedPosition + delta);
        }
    }
}
