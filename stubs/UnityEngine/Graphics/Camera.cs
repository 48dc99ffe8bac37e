// Stand-in for UnityEngine.Camera (and CameraClearFlags, DepthTextureMode), Light (LightType, LightShadows) and Screen:
// cameras hold their settings and compute their real view/projection matrices and screen/viewport/world mappings;
// "rendering" only runs the render callbacks (onPreCull, OnPreCull/OnPreRender/OnPostRender messages) and leaves
// the target blank.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
    [Flags] public enum DepthTextureMode { None = 0, Depth = 1, DepthNormals = 2, MotionVectors = 4 }
    public enum StereoTargetEyeMask { None = 0, Left = 1, Right = 2, Both = 3 }

    public class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreCull;
        public static CameraCallback onPreRender;
        public static CameraCallback onPostRender;

        [SerializeField] RenderTexture m_targetTexture;
        readonly Dictionary<CameraEvent, List<CommandBuffer>> m_commandBuffers = new Dictionary<CameraEvent, List<CommandBuffer>>();
        Matrix4x4? m_projection, m_worldToCamera;

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public int eventMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        public DepthTextureMode depthTextureMode { get; set; }
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public bool useOcclusionCulling { get; set; } = true;
        public StereoTargetEyeMask stereoTargetEye { get; set; } = StereoTargetEyeMask.Both;
        public bool stereoEnabled { get { return false; } }
        public int targetDisplay { get; set; }
        public RenderTexture targetTexture { get { return m_targetTexture; } set { m_targetTexture = value; } }
        public RenderTexture activeTexture { get { return m_targetTexture; } }

        public int pixelWidth { get { return (int)(rect.width * (m_targetTexture != null ? m_targetTexture.width : Screen.width)); } }
        public int pixelHeight { get { return (int)(rect.height * (m_targetTexture != null ? m_targetTexture.height : Screen.height)); } }
        public Rect pixelRect
        {
            get
            {
                float w = m_targetTexture != null ? m_targetTexture.width : Screen.width, h = m_targetTexture != null ? m_targetTexture.height : Screen.height;
                return new Rect(rect.x * w, rect.y * h, rect.width * w, rect.height * h);
            }
        }
        public float aspect { get { return pixelHeight > 0 ? pixelWidth / (float)pixelHeight : 1f; } set { } }

        public Matrix4x4 projectionMatrix
        {
            get
            {
                if (m_projection.HasValue) return m_projection.Value;
                if (orthographic)
                    return Matrix4x4.Ortho(-orthographicSize * aspect, orthographicSize * aspect, -orthographicSize, orthographicSize, nearClipPlane, farClipPlane);
                return Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);
            }
            set { m_projection = value; }
        }
        public void ResetProjectionMatrix() { m_projection = null; }
        // OpenGL convention, as Unity: the camera looks down -z in camera space
        public Matrix4x4 worldToCameraMatrix
        {
            get { return m_worldToCamera ?? Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * transform.worldToLocalMatrix; }
            set { m_worldToCamera = value; }
        }
        public void ResetWorldToCameraMatrix() { m_worldToCamera = null; }
        public Matrix4x4 cameraToWorldMatrix { get { return Matrix4x4.Inverse(worldToCameraMatrix); } }
        public Matrix4x4 previousViewProjectionMatrix { get { return projectionMatrix * worldToCameraMatrix; } }
        public Matrix4x4 GetStereoViewMatrix(StereoscopicEye eye) { return worldToCameraMatrix; }
        public Matrix4x4 GetStereoProjectionMatrix(StereoscopicEye eye) { return projectionMatrix; }

        // ---- all cameras ----
        public static Camera[] allCameras { get { return FindObjectsOfType<Camera>().Where(c => c.enabled).ToArray(); } }
        public static int allCamerasCount { get { return allCameras.Length; } }
        public static int GetAllCameras(Camera[] cameras)
        {
            var all = allCameras;
            int n = Math.Min(all.Length, cameras.Length);
            Array.Copy(all, cameras, n);
            return n;
        }
        // the first enabled camera tagged "MainCamera", else the first enabled camera
        public static Camera main
        {
            get
            {
                var all = allCameras;
                return all.FirstOrDefault(c => c.CompareTag("MainCamera")) ?? all.FirstOrDefault();
            }
        }
        public static Camera current { get; private set; }

        // ---- rendering: callbacks only ----
        public void Render()
        {
            var prev = current;
            current = this;
            try
            {
                onPreCull?.Invoke(this);
                gameObject.SendMessage("OnPreCull", SendMessageOptions.DontRequireReceiver);
                onPreRender?.Invoke(this);
                gameObject.SendMessage("OnPreRender", SendMessageOptions.DontRequireReceiver);
                gameObject.SendMessage("OnPostRender", SendMessageOptions.DontRequireReceiver);
                onPostRender?.Invoke(this);
            }
            finally { current = prev; }
        }
        public void RenderWithShader(Shader shader, string replacementTag) { Render(); }
        public void SetReplacementShader(Shader shader, string replacementTag) { }
        public void ResetReplacementShader() { }
        public bool RenderToCubemap(RenderTexture cubemap, int faceMask = 63) { return false; }

        // what the engine does after LateUpdate each frame: every enabled camera of an active object renders, by depth
        internal static void RenderFrame()
        {
            foreach (var cam in allCameras.Where(c => c.isActiveAndEnabled).OrderBy(c => c.depth).ToArray())
                if (cam) cam.Render();
        }

        public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer)
        {
            if (!m_commandBuffers.TryGetValue(evt, out var l)) m_commandBuffers[evt] = l = new List<CommandBuffer>();
            l.Add(buffer);
        }
        public void RemoveCommandBuffer(CameraEvent evt, CommandBuffer buffer) { if (m_commandBuffers.TryGetValue(evt, out var l)) l.Remove(buffer); }
        public void RemoveCommandBuffers(CameraEvent evt) { m_commandBuffers.Remove(evt); }
        public void RemoveAllCommandBuffers() { m_commandBuffers.Clear(); }
        public CommandBuffer[] GetCommandBuffers(CameraEvent evt) { return m_commandBuffers.TryGetValue(evt, out var l) ? l.ToArray() : new CommandBuffer[0]; }
        public int commandBufferCount { get { return m_commandBuffers.Values.Sum(l => l.Count); } }

        // ---- coordinate mappings (screen: pixels, origin bottom-left; viewport: 0..1; z: distance along the view axis) ----
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var v = worldToCameraMatrix.MultiplyPoint(position);
            var clip = projectionMatrix * new Vector4(v.x, v.y, v.z, 1f);
            float w = clip.w != 0f ? clip.w : 1f;
            return new Vector3((clip.x / w + 1f) * 0.5f, (clip.y / w + 1f) * 0.5f, -v.z);
        }
        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            var inv = Matrix4x4.Inverse(projectionMatrix);
            var near = inv * new Vector4(position.x * 2f - 1f, position.y * 2f - 1f, -1f, 1f);
            var dir = new Vector3(near.x / near.w, near.y / near.w, near.z / near.w);     // camera space, on the near plane
            Vector3 cam = orthographic ? new Vector3(dir.x, dir.y, -position.z) : dir * (position.z / -dir.z);
            return cameraToWorldMatrix.MultiplyPoint(cam);
        }
        public Vector3 WorldToScreenPoint(Vector3 position) { return ViewportToScreenPoint(WorldToViewportPoint(position)); }
        public Vector3 ScreenToWorldPoint(Vector3 position) { return ViewportToWorldPoint(ScreenToViewportPoint(position)); }
        public Vector3 ViewportToScreenPoint(Vector3 position) { var r = pixelRect; return new Vector3(r.x + position.x * r.width, r.y + position.y * r.height, position.z); }
        public Vector3 ScreenToViewportPoint(Vector3 position)
        {
            var r = pixelRect;
            return new Vector3(r.width != 0f ? (position.x - r.x) / r.width : 0f, r.height != 0f ? (position.y - r.y) / r.height : 0f, position.z);
        }
        public Ray ViewportPointToRay(Vector3 position)
        {
            Vector3 a = ViewportToWorldPoint(new Vector3(position.x, position.y, nearClipPlane));
            Vector3 b = ViewportToWorldPoint(new Vector3(position.x, position.y, nearClipPlane + 1f));
            return new Ray(orthographic ? a : transform.position, b - a);
        }
        public Ray ScreenPointToRay(Vector3 position) { return ViewportPointToRay(ScreenToViewportPoint(position)); }
    }

    public enum StereoscopicEye { Left = 0, Right = 1 }

    public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3, Rectangle = 3, Disc = 4 }
    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }
    public enum LightRenderMode { Auto = 0, ForcePixel = 1, ForceVertex = 2 }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float bounceIntensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public LightShadows shadows { get; set; }
        public float shadowStrength { get; set; } = 1f;
        public float shadowBias { get; set; } = 0.05f;
        public float shadowNormalBias { get; set; } = 0.4f;
        public float shadowNearPlane { get; set; } = 0.2f;
        public LightRenderMode renderMode { get; set; }
        public int cullingMask { get; set; } = -1;
        public float colorTemperature { get; set; } = 6570f;
        public bool useColorTemperature { get; set; }
        public Texture cookie { get; set; }
        public float cookieSize { get; set; } = 10f;

        readonly Dictionary<LightEvent, List<CommandBuffer>> m_commandBuffers = new Dictionary<LightEvent, List<CommandBuffer>>();
        public void AddCommandBuffer(LightEvent evt, CommandBuffer buffer)
        {
            if (!m_commandBuffers.TryGetValue(evt, out var l)) m_commandBuffers[evt] = l = new List<CommandBuffer>();
            l.Add(buffer);
        }
        public void RemoveCommandBuffer(LightEvent evt, CommandBuffer buffer) { if (m_commandBuffers.TryGetValue(evt, out var l)) l.Remove(buffer); }
        public void RemoveCommandBuffers(LightEvent evt) { m_commandBuffers.Remove(evt); }
        public CommandBuffer[] GetCommandBuffers(LightEvent evt) { return m_commandBuffers.TryGetValue(evt, out var l) ? l.ToArray() : new CommandBuffer[0]; }

        public static Light[] GetLights(LightType type, int layer) { return FindObjectsOfType<Light>().Where(l => l.type == type).ToArray(); }
    }

    public enum FullScreenMode { ExclusiveFullScreen = 0, FullScreenWindow = 1, MaximizedWindow = 2, Windowed = 3 }

    // the (absent) desktop window: a fixed size
    public static class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static float dpi { get { return 96f; } }
        public static bool fullScreen { get; set; }
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.Windowed;
        public static int sleepTimeout { get; set; }
        public static void SetResolution(int width, int height, bool fullscreen) { Screen.width = width; Screen.height = height; fullScreen = fullscreen; }
        public static void SetResolution(int width, int height, FullScreenMode mode) { Screen.width = width; Screen.height = height; fullScreenMode = mode; }
    }
}
