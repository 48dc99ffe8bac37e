// Stand-in for UnityEngine.Camera (and CameraClearFlags, DepthTextureMode), Light (LightType) and Screen:
// cameras hold their settings and compute their real view/projection matrices and screen/viewport/world mappings;
// "rendering" only runs the render callbacks (onPreCull, OnPreCull/OnPreRender/OnPostRender messages) and leaves
// the target blank.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }
    [Flags] public enum DepthTextureMode { None = 0, Depth = 1 }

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
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        public DepthTextureMode depthTextureMode { get; set; }
        public bool useOcclusionCulling { get; set; } = true;
        public RenderTexture targetTexture { get { return m_targetTexture; } set { m_targetTexture = value; } }

        public int pixelWidth { get { return (int)(rect.width * (m_targetTexture != null ? m_targetTexture.width : Screen.width)); } }
        public int pixelHeight { get { return (int)(rect.height * (m_targetTexture != null ? m_targetTexture.height : Screen.height)); } }
        /// <summary>
        /// Assigned values are ignored, so aspect always follows pixelWidth/pixelHeight: the full
        /// rect on 1920x1080 gives about 1.778, and a zero height gives 1. In Unity an assigned
        /// aspect holds until ResetAspect.
        /// </summary>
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
        // OpenGL convention, as Unity: the camera looks down -z in camera space
        public Matrix4x4 worldToCameraMatrix
        {
            get { return m_worldToCamera ?? Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * transform.worldToLocalMatrix; }
            set { m_worldToCamera = value; }
        }

        // ---- all cameras ----
        public static Camera[] allCameras { get { return FindObjectsOfType<Camera>().Where(c => c.enabled).ToArray(); } }
        // the first enabled camera tagged "MainCamera", else the first enabled camera
        public static Camera main
        {
            get
            {
                var all = allCameras;
                // When no enabled camera is tagged, this falls back to the first enabled camera.
                // Unity's Camera.main returns null in that case.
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
        public CommandBuffer[] GetCommandBuffers(CameraEvent evt) { return m_commandBuffers.TryGetValue(evt, out var l) ? l.ToArray() : new CommandBuffer[0]; }
    }

    public enum LightType { Spot = 0, Directional = 1, Point = 2 }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;

        readonly Dictionary<LightEvent, List<CommandBuffer>> m_commandBuffers = new Dictionary<LightEvent, List<CommandBuffer>>();
    }

    // the (absent) desktop window: a fixed size
    public static class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
    }
}
