using System;

namespace VRSketch4
{
    /* The VR user's position, sent to the desktop ten times a second (LocalThreadConnection.
     * SendPositionUpdate): 'm' is a list of (code, 16 matrix numbers) with code 0 = head,
     * 1 = straight-up HUD, 2 = teleport target, 3/4 = controllers; 'v' the HUD point. */
    [Serializable]
    public class KPositionMsg
    {
        public string cmd = "position";
        public float[] m;
        public double[] v;
    }
}
