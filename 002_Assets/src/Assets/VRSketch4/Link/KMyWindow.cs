using System;

namespace VRSketch4
{
    /* Sent first on a new desktop connection: our top-level window handle and version id. */
    [Serializable]
    public class KMyWindow
    {
        public string cmd = "mywindow";
        public long hwnd;
        public int vrsketch_version;
    }
}
