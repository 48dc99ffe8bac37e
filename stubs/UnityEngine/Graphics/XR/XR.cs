// Stand-in for UnityEngine.XR's settings: no XR display is loaded on this machine (enabled is false); the eye texture
// description and scale hold what is set.
namespace UnityEngine.XR
{
    public static class XRSettings
    {
        public static bool enabled { get; set; }
        public static float eyeTextureResolutionScale { get; set; } = 1f;
        public static RenderTextureDescriptor eyeTextureDesc { get; set; } = new RenderTextureDescriptor(Screen.width / 2, Screen.height);
    }
}
