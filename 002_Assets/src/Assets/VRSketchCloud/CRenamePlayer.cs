using System;

namespace VRSketchCloud
{
    /* Our player settings changed (name, color, mute flag): the server tells the other players
     * with "rename_player". */
    [Serializable]
    public class CRenamePlayer
    {
        public string cmd = "rename_player";
        /// <summary>
        /// Same fields and encoding as CHello, from the same ExportSettings call.
        /// </summary>
        public string username;
        public uint color;
        public int flags;
    }
}
