// Stand-in for UnityEngine.XR's settings: no XR display is loaded on this machine (enabled is false); the eye texture
// description and scale hold what is set.
namespace UnityEngine.XR
{
    public enum GameViewRenderMode { None = 0, LeftEye = 1, RightEye = 2, BothEyes = 3, OcclusionMesh = 4 }

    public static class XRSettings
    {
        public static bool enabled { get; set; }
        public static bool isDeviceActive { get { return false; } }
        public static string loadedDeviceName { get { return ""; } }
        public static string[] supportedDevices { get { return new string[0]; } }
        public static float eyeTextureResolutionScale { get; set; } = 1f;
        public static float renderViewportScale { get; set; } = 1f;
        public static bool showDeviceView { get; set; } = true;
        public static GameViewRenderMode gameViewRenderMode { get; set; } = GameViewRenderMode.LeftEye;
        public static RenderTextureDescriptor eyeTextureDesc { get; set; } = new RenderTextureDescriptor(Screen.width / 2, Screen.height);
        public static int eyeTextureWidth { get { return (int)(eyeTextureDesc.width * eyeTextureResolutionScale); } }
        public static int eyeTextureHeight { get { return (int)(eyeTextureDesc.height * eyeTextureResolutionScale); } }
        public static void LoadDeviceByName(string deviceName) { }
    }

    public static class XRDevice
    {
        public static bool isPresent { get { return false; } }
        public static float refreshRate { get { return 0f; } }
    }
}
