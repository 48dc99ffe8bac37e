using System;

namespace VRSketch4
{
    /* Asks the desktop to send again the entities of the component definition 'id'. */
    [Serializable]
    public class KRefreshCDef
    {
        public string cmd = "refresh_cdef";
        public int id;
    }
}
