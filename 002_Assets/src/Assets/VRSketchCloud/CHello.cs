using System;

namespace VRSketchCloud
{
    /* The first message to the cloud server (CloudNetworking.Awake, MultiPlayerNetworking): who we
     * are for the other players, from MultiPlayer.PlayerSettings.ExportSettings. */
    [Serializable]
    public class CHello
    {
        /// <summary>
        /// Awake queues this message before anything else, so the sender thread writes it first.
        /// </summary>
        public string cmd = "hello";
        public string username;
        public uint color;       /* 0x00BBGGRR, as KApplyGeometry.ColRGB */
        /// <summary>
        /// Filled together with username and color by one ExportSettings call.
        /// </summary>
        public int flags;        /* MultiPlayer.PlayerSettings.FLAG_MUTE | FLAG_KNOWN */
    }
}
