/*
 * Local tool entry for the loudspeaker. It links the fetched T_Loudspeaker to the TextNoteDisplay
 * found under the grandparent for that controller, and refuses controllers whose current tool is
 * T_Text.
 */
using BaroqueUI;

namespace VRSketch4
{
public class LocalToolForLoudspeaker : LocalTool
{
    public override ToolBase FetchLocalToolBase(Controller ctrl)
    {
        ToolBase touch = base.FetchLocalToolBase(ctrl);
        var dpy = this.transform.parent.parent.GetComponentInChildren<TextNoteDisplay>();
        ((T_Loudspeaker)touch).SetDpy(ctrl, dpy);
        return touch;
    }

    protected override bool AcceptController(Controller ctrl)
    {
        /* never used on a text note which already has a sound */
        var st = SceneLoader.Get<ToolSelectionUI>();
        return !(st.GetTool(ctrl) is T_Text);
    }
}


}
