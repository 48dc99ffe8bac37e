// Stand-in for UnityEngine.RenderSettings, LightmapSettings (+LightProbes), QualitySettings, SystemInfo and TextAsset:
// settings hold what is set; the light probes hold the scene's baked coefficients (none unless the start sets them);
// SystemInfo describes this machine as one without a graphics device.
using System;
using System.Text;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum FogMode { Linear = 1, Exponential = 2, ExponentialSquared = 3 }
    public enum ShadowProjection { CloseFit = 0, StableFit = 1 }
    public enum ShadowQuality { Disable = 0, HardOnly = 1, All = 2 }
    public enum ShadowResolution { Low = 0, Medium = 1, High = 2, VeryHigh = 3 }
    public enum AnisotropicFiltering { Disable = 0, Enable = 1, ForceEnable = 2 }

    public sealed class RenderSettings : Object
    {
        public static bool fog { get; set; }
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static Color fogColor { get; set; } = new Color(0.5f, 0.5f, 0.5f, 1f);
        public static float fogDensity { get; set; } = 0.01f;
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; } = 300f;
        public static Material skybox { get; set; }
        public static Light sun { get; set; }
        public static AmbientMode ambientMode { get; set; }
        public static Color ambientLight { get; set; } = new Color(0.2f, 0.2f, 0.2f, 1f);
        public static Color ambientSkyColor { get; set; } = new Color(0.2f, 0.2f, 0.2f, 1f);
        public static Color ambientEquatorColor { get; set; } = new Color(0.11f, 0.13f, 0.13f, 1f);
        public static Color ambientGroundColor { get; set; } = new Color(0.05f, 0.04f, 0.04f, 1f);
        public static float ambientIntensity { get; set; } = 1f;
        public static SphericalHarmonicsL2 ambientProbe { get; set; }
        public static float reflectionIntensity { get; set; } = 1f;
        public static int reflectionBounces { get; set; } = 1;
        public static DefaultReflectionMode defaultReflectionMode { get; set; }
        public static Texture customReflection { get; set; }
        public static Color subtractiveShadowColor { get; set; } = new Color(0.42f, 0.48f, 0.63f, 1f);
    }

    public sealed class LightProbes : Object
    {
        SphericalHarmonicsL2[] m_baked = new SphericalHarmonicsL2[0];
        Vector3[] m_positions = new Vector3[0];

        public SphericalHarmonicsL2[] bakedProbes { get { return (SphericalHarmonicsL2[])m_baked.Clone(); } set { m_baked = (SphericalHarmonicsL2[])(value ?? new SphericalHarmonicsL2[0]).Clone(); } }
        public Vector3[] positions { get { return (Vector3[])m_positions.Clone(); } set { m_positions = (Vector3[])(value ?? new Vector3[0]).Clone(); } }
        public int count { get { return m_positions.Length; } }
        public int cellCount { get { return 0; } }
        public static void GetInterpolatedProbe(Vector3 position, Renderer renderer, out SphericalHarmonicsL2 probe) { probe = RenderSettings.ambientProbe; }
        public static void Tetrahedralize() { }
    }

    public sealed class LightmapSettings : Object
    {
        public static LightProbes lightProbes { get; set; } = new LightProbes();
        public static LightmapData[] lightmaps { get; set; } = new LightmapData[0];
    }
    public sealed class LightmapData
    {
        public Texture2D lightmapColor { get; set; }
        public Texture2D lightmapDir { get; set; }
        public Texture2D shadowMask { get; set; }
    }

    public sealed class QualitySettings : Object
    {
        public static int antiAliasing { get; set; } = 4;
        public static ShadowProjection shadowProjection { get; set; } = ShadowProjection.StableFit;
        public static ShadowQuality shadows { get; set; } = ShadowQuality.All;
        public static ShadowResolution shadowResolution { get; set; } = ShadowResolution.High;
        public static float shadowDistance { get; set; } = 150f;
        public static int shadowCascades { get; set; } = 4;
        public static AnisotropicFiltering anisotropicFiltering { get; set; } = AnisotropicFiltering.Enable;
        public static int masterTextureLimit { get; set; }
        public static int globalTextureMipmapLimit { get; set; }
        public static int vSyncCount { get; set; }
        public static int pixelLightCount { get; set; } = 4;
        public static float lodBias { get; set; } = 2f;
        public static int maximumLODLevel { get; set; }
        public static bool softParticles { get; set; }
        public static bool realtimeReflectionProbes { get; set; } = true;
        public static ColorSpace activeColorSpace { get { return ColorSpace.Linear; } }
        public static string[] names { get { return new[] { "Default" }; } }
        public static int GetQualityLevel() { return 0; }
        public static void SetQualityLevel(int index, bool applyExpensiveChanges = true) { }
    }
    public enum ColorSpace { Uninitialized = -1, Gamma = 0, Linear = 1 }

    // this machine: no graphics device, no VR runtime
    public sealed class SystemInfo
    {
        public const string unsupportedIdentifier = "n/a";
        public static string graphicsDeviceVersion { get { return "Null Device"; } }
        public static string graphicsDeviceName { get { return "Null Device"; } }
        public static string graphicsDeviceVendor { get { return ""; } }
        public static GraphicsDeviceType graphicsDeviceType { get { return GraphicsDeviceType.Null; } }
        public static int graphicsMemorySize { get { return 0; } }
        public static int graphicsShaderLevel { get { return 50; } }
        public static bool supportsComputeShaders { get { return true; } }
        public static bool supportsInstancing { get { return true; } }
        public static int maxTextureSize { get { return 16384; } }
        public static string deviceUniqueIdentifier { get { return unsupportedIdentifier; } }
        public static string deviceName { get { return Environment.MachineName; } }
        public static string deviceModel { get { return "PC"; } }
        public static string operatingSystem { get { return Environment.OSVersion.ToString(); } }
        public static int systemMemorySize { get { return (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes >> 20); } }
        public static int processorCount { get { return Environment.ProcessorCount; } }
        public static string processorType { get { return System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString(); } }
        public static bool SupportsRenderTextureFormat(RenderTextureFormat format) { return true; }
        public static bool SupportsTextureFormat(TextureFormat format) { return true; }
    }

    public class TextAsset : Object
    {
        readonly byte[] m_bytes;
        public TextAsset() : this("") { }
        public TextAsset(string text) { m_bytes = Encoding.UTF8.GetBytes(text ?? ""); }
        public TextAsset(byte[] bytes) { m_bytes = (byte[])(bytes ?? new byte[0]).Clone(); }
        public string text { get { return Encoding.UTF8.GetString(m_bytes); } }
        public byte[] bytes { get { return (byte[])m_bytes.Clone(); } }
        public long dataSize { get { return m_bytes.Length; } }
        public override string ToString() { return text; }
    }
}
