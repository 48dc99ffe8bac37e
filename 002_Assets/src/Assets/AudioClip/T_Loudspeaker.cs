/*
 * Tool that plays a text note's sound. On hover it highlights the loudspeaker of the display set
 * by SetDpy for that controller, and on press it starts playback that closes by itself.
 */
using BaroqueUI;
using UnityEngine;

namespace VRSketch4
{
    public class T_Loudspeaker : ToolBase
    {
        private class CtrlDpy
        {
            public TextNoteDisplay dpy;
        }
        CtrlDpy[] ctrl_dpys;

        public void SetDpy(Controller ctrl, TextNoteDisplay dpy)
        {
            // Stores the display in per-controller data, so each hand may point at a different
            // note.
            ctrl.GetAdditionalData(ref ctrl_dpys).dpy = dpy;
        }

        protected override bool HandleHover(Controller controller)
        {
            // Without an edit connection it shows the can't-use pointer and never starts playback.
            if (!SceneLoader.Get<NetworkConn>().IsConnectedForEdits())
            {
                OverlayPointer(GetPos(controller), GetRot(controller), selection.cantUseToolPrefab);
                CustomHint(controller, "not connected");
                return false;
            }

            var dpy = controller.GetAdditionalData(ref ctrl_dpys).dpy;

            if (dpy != null)
            {
                dpy.HighlightLoudspeaker(true);
                CustomHint(controller, "play");
            }

            // StartSound runs only when PressDown is true. dpy may still be null here if SetDpy
            // was never called for this controller.
            return PressDown(controller)
                && T_Text.StartSound(controller, dpy, auto_close: true);
        }
    }
}
