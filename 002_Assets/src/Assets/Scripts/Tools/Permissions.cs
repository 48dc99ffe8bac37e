namespace VRSketch4
{
    /* What the desktop allows in VR: each ACTION is an index in Model.allowed_actions, the
     * array of the "allowed_actions" setting (the same indices as Model.AA_*).
     */
    public static class Permissions
    {
        public enum ACTION
        {
            EDIT = 2,       // Model.AA_EDITING: the edit tools and the toolbox
            UNDO = 3,       // undo / redo of the select tool (index 0 of the toolbox)
        }
    }
}
