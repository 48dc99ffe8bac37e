// Stand-in for the BA point-cloud renderer asset (BAPointCloudRenderer, as modified for VR Sketch to read its files
// through an IPointCloudReader): the components the point-cloud prefab holds. The stand-in loads and draws nothing.
using UnityEngine;

namespace VRSketch4
{
    /* the hook through which the renderer reads the point-cloud files (a local folder or the desktop plug-in):
       declared here because PointCloudLoader holds it; implemented by the app's PointCloudLocalReader and
       PointCloudNetworkReader */
    public interface IPointCloudReader
    {
        byte[] ReadAllBytes(string path, bool ping_only = false);
        void GotData(string basepath, string path, byte[] rawdata);
    }
}

namespace BAPointCloudRenderer.CloudController
{
    /* loads the point cloud through cloudReader (nothing is loaded by the stand-in) */
    public class PointCloudLoader : MonoBehaviour
    {
        public VRSketch4.IPointCloudReader cloudReader;
    }

    /* draws the loaded points seen from userCamera, at most pointBudget of them (nothing is drawn by the stand-in) */
    public class DynamicPointCloudSet : MonoBehaviour
    {
        public uint pointBudget = 1000000;
        public Camera userCamera;
    }
}

namespace BAPointCloudRenderer.ObjectCreation
{
    /* base of the renderer's mesh configurations (how the points are turned into meshes) */
    public abstract class MeshConfiguration : MonoBehaviour
    {
    }
}
