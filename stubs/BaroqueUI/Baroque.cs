// Stand-in for BaroqueUI.Baroque (the maker's VR UI library, written from its callers): access to the VR camera
// rig, the head and the controllers (built by the hidden BaroqueRig from DeviceState).
using System.Linq;
using UnityEngine;

namespace BaroqueUI
{
    public static class Baroque
    {
        /* both controllers, index 0 = left, 1 = right, tracked or not (see Controller.isReady) */
        public static Controller[] GetControllers() { return (Controller[])BaroqueRig.Get().controllers.Clone(); }

        /* follows DeviceState.headPosition/headRotation; holds the head camera */
        public static Transform GetHeadTransform() { return BaroqueRig.Get().head; }

        public static Transform GetCameraRigTransform() { return BaroqueRig.Get().transform; }

        /* the cameras rendering to the headset */
        public static Camera[] GetAllCameras() { return new Camera[] { BaroqueRig.Get().headCamera }; }

        public static GameObject[] GetRootGameObjectsAllScenes()
        {
            return Object.FindObjectsOfType<Transform>(true).Where(t => t.parent == null).Select(t => t.gameObject).ToArray();
        }

        /* fades the headset view to 'color' over 'duration' seconds; nothing is drawn by the stand-in */
        public static void FadeToColor(Color color, float duration) { BaroqueRig.Get(); }
    }
}
