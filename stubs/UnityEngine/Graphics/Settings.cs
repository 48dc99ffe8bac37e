// Stand-in for UnityEngine.RenderSettings, LightmapSettings (+LightProbes), QualitySettings, SystemInfo and TextAsset:
// settings hold what is set; the light probes hold the scene's baked coefficients (none unless the start sets them);
// SystemInfo describes this machine as one without a graphics device.
using System;
using System.Text;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum FogMode { Linear = 1, ExponentialSquared = 3 }
    public enum ShadowProjection { CloseFit = 0, StableFit = 1 }

    public sealed class RenderSettings : Object
    {
        public static bool fog { get; set; }
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static Color fogColor { get; set; } = new Color(0.5f, 0.5f, 0.5f, 1f);
        public static float fogDensity { get; set; } = 0.01f;
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; } = 300f;
        public static Material skybox { get; set; }
        public static SphericalHarmonicsL2 ambientProbe { get; set; }
    }

    public sealed class LightProbes : Object
    {
        SphericalHarmonicsL2[] m_baked = new SphericalHarmonicsL2[0];
        Vector3[] m_positions = new Vector3[0];

        public SphericalHarmonicsL2[] bakedProbes { get { return (SphericalHarmonicsL2[])m_baked.Clone(); } set { m_baked = (SphericalHarmonicsL2[])(value ?? new SphericalHarmonicsL2[0]).Clone(); } }
        /// <summary>
        /// The position, the renderer and the baked probes are all ignored here, and the scene's
        /// ambient probe is returned as is. Unity interpolates the baked light probes around the
        /// position.
        /// </summary>
        public static void GetInterpolatedProbe(Vector3 position, Renderer renderer, out SphericalHarmonicsL2 probe) { probe = RenderSettings.ambientProbe; }
    }

    public sealed class LightmapSettings : Object
    {
        public static LightProbes lightProbes { get; set; } = new LightProbes();
    }

    public sealed class QualitySettings : Object
    {
        public static int antiAliasing { get; set; } = 4;
        public static ShadowProjection shadowProjection { get; set; } = ShadowProjection.StableFit;
    }

    // this machine: no graphics device, no VR runtime
    public sealed class SystemInfo
    {
        public static string graphicsDeviceVersion { get { return "Null Device"; } }
    }

    public class TextAsset : Object
    {
        readonly byte[] m_bytes;
        public TextAsset() : this("") { }
        public TextAsset(string text) { m_bytes = Encoding.UTF8.GetBytes(text ?? ""); }
        public string text { get { return Encoding.UTF8.GetString(m_bytes); } }
        public byte[] bytes { get { return (byte[])m_bytes.Clone(); } }
        public override string ToString() { return text; }
    }
}
