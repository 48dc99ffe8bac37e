using System;

namespace VRSketchCloud
{
    /* "Rally everybody here": the server sends the other players a "teleport" to this place
     * (model coordinates, as Model.TeleportCommand reads them). */
    [Serializable]
    public class CRally
    {
        public string cmd = "rally";
        /// <summary>
        /// Filled by KApplyGeometry.Vec3a from the Vector3 arguments of Rally.
        /// </summary>
        public double[] center;
        public double[] forward;
        public double[] right;
        public float scale;
    }
}
