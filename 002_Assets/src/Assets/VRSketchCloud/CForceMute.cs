using System;

namespace VRSketchCloud
{
    /* Mutes (done = 1) or unmutes (done = 0) the player 'id' for everybody: the server sends that
     * player "force_mute". */
    [Serializable]
    public class CForceMute
    {
        /// <summary>
        /// JsonUtility serialises this public field too, so the command name travels in every
        /// message.
        /// </summary>
        public string cmd = "force_mute";
        public int id;
        public int done;
    }
}
