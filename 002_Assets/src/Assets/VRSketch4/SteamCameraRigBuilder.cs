/*
 * Instantiates the camera rig prefab as "[CameraRig]", tags its first child camera as MainCamera,
 * returns that single camera and keeps the rig across scene loads.
 */
using BaroqueUI;
using UnityEngine;


namespace VRSketch4
{
    public class SteamCameraRigBuilder : MonoBehaviour
    {
        public GameObject cameraRigPrefab;

        public GameObject Build(out Camera[] all_cameras)
        {
            GameObject go = Instantiate(cameraRigPrefab);

            go.name = "[CameraRig]";

            all_cameras = new Camera[] {
                go.GetComponentInChildren<Camera>()
            };
            all_cameras[0].tag = "MainCamera";

            DontDestroyOnLoad(go);
            return go;
        }
    }
}
