using System;

namespace VRSketchCloud
{
    /* Asks the cloud server for a model (the token of its "<cloud_base_url>/m/<token>" URL) or a
     * collaboration session ("multiedit:<code>").  'cached' is how many bytes of the compressed model
     * stream we already have in the local cache file: the server sends only the rest ("zexec"). */
    [Serializable]
    public class CVisitModel
    {
        public string cmd = "visit_model";
        public string key;
        /// <summary>
        /// This is 0 when no cache file could be opened, so the server then sends the whole stream.
        /// </summary>
        public long cached;
    }
}
