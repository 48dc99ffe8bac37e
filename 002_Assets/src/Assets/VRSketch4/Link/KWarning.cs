using System;

namespace VRSketch4
{
    /* A warning for the desktop to show (NetworkConn.SendWarning). */
    [Serializable]
    public class KWarning
    {
        public string cmd = "warning";
        public string html_text;
    }
}
