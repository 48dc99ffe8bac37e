// Stand-in for BaroqueUI.Dialog (the maker's VR UI library, written from its callers): a UI panel rendered into
// renderTexture. Rendering draws nothing in the stand-in; the panel's objects hold their values.
using UnityEngine;

namespace BaroqueUI
{
    public class Dialog : MonoBehaviour
    {
        public RenderTexture renderTexture;

        /* asks for the panel to be rendered again into renderTexture at the end of the frame */
        public void ScheduleRendering() { }
    }
}
