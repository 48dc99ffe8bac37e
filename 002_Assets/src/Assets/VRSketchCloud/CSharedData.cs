using System;

namespace VRSketchCloud
{
    /* A new value of a view setting shared by all players ('name' = "section_plane",
     * "sun_direction"): the server sends "shared_data" to the others and "shared_data_ack" with
     * 'id' back to us (SharedDataManager). */
    [Serializable]
    public class CSharedData
    {
        public string cmd = "shared_data";
        /// <summary>
        /// Comes from SharedDataManager.AcquireLock and is echoed in the acknowledgement.
        /// </summary>
        public int id;
        public string name;
        public double[] param;
    }
}
