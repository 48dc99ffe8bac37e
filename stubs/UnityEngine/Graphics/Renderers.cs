// Stand-in for UnityEngine.MeshFilter, Renderer, MeshRenderer, SkinnedMeshRenderer, LineRenderer, TextMesh and
// CanvasRenderer: components that hold what would be drawn (mesh, materials, positions, text, property block) so it
// can be read back; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class MeshFilter : Component
    {
        [SerializeField] Mesh m_mesh;
        bool m_ownsMesh;

        public Mesh sharedMesh { get { return m_mesh; } set { m_mesh = value; m_ownsMesh = false; } }
        // the first read makes this filter's own copy of a shared mesh, as Unity does
        public Mesh mesh
        {
            get
            {
                if (m_mesh == null) { m_mesh = new Mesh(); m_ownsMesh = true; }
                else if (!m_ownsMesh) { m_mesh = m_mesh.Copy(); m_mesh.name += " Instance"; m_ownsMesh = true; }
                return m_mesh;
            }
            set { m_mesh = value; m_ownsMesh = true; }
        }
    }

    public class Renderer : Component
    {
        [SerializeField] bool m_enabled = true;
        [SerializeField] Material[] m_materials = new Material[0];
        MaterialPropertyBlock m_block;
        bool[] m_instanced = new bool[0];

        public bool enabled { get { return m_enabled; } set { m_enabled = value; } }
        public bool isVisible { get { return false; } }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; }
        public bool allowOcclusionWhenDynamic { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public Transform probeAnchor { get; set; }
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public string sortingLayerName { get; set; } = "Default";
        public uint renderingLayerMask { get; set; } = 1;
        public int lightmapIndex { get; set; } = -1;
        public Matrix4x4 localToWorldMatrix { get { return transform.localToWorldMatrix; } }
        public Matrix4x4 worldToLocalMatrix { get { return transform.worldToLocalMatrix; } }

        public Material sharedMaterial
        {
            get { return m_materials.Length > 0 ? m_materials[0] : null; }
            set { if (m_materials.Length == 0) sharedMaterials = new[] { value }; else { m_materials[0] = value; m_instanced[0] = false; } }
        }
        public Material[] sharedMaterials
        {
            get { return (Material[])m_materials.Clone(); }
            set { m_materials = (Material[])(value ?? new Material[0]).Clone(); m_instanced = new bool[m_materials.Length]; }
        }
        // reading `material(s)` gives this renderer its own copies, as Unity does
        public Material material
        {
            get { if (m_materials.Length == 0) return null; Instance(0); return m_materials[0]; }
            set { sharedMaterial = value; if (m_instanced.Length > 0) m_instanced[0] = true; }
        }
        public Material[] materials
        {
            get { for (int i = 0; i < m_materials.Length; i++) Instance(i); return (Material[])m_materials.Clone(); }
            set { sharedMaterials = value; for (int i = 0; i < m_instanced.Length; i++) m_instanced[i] = true; }
        }
        void Instance(int i)
        {
            if (m_instanced.Length != m_materials.Length) Array.Resize(ref m_instanced, m_materials.Length);
            if (m_instanced[i] || m_materials[i] == null) return;
            m_materials[i] = new Material(m_materials[i]) { name = m_materials[i].name + " (Instance)" };
            m_instanced[i] = true;
        }
        public void GetSharedMaterials(List<Material> m) { m.Clear(); m.AddRange(m_materials); }
        public void GetMaterials(List<Material> m) { m.Clear(); m.AddRange(materials); }

        public void SetPropertyBlock(MaterialPropertyBlock properties) { SetPropertyBlock(properties, -1); }
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (properties == null) { m_block = null; return; }
            if (m_block == null) m_block = new MaterialPropertyBlock();
            m_block.CopyFrom(properties);
        }
        public void GetPropertyBlock(MaterialPropertyBlock dest) { dest.CopyFrom(m_block); }
        public void GetPropertyBlock(MaterialPropertyBlock dest, int materialIndex) { dest.CopyFrom(m_block); }
        public bool HasPropertyBlock() { return m_block != null && !m_block.isEmpty; }

        protected virtual Bounds LocalBounds0() { return new Bounds(); }
        public Bounds localBounds { get { return LocalBounds0(); } set { } }
        // world-space box around the local bounds
        public virtual Bounds bounds
        {
            get { return TransformBounds(LocalBounds0(), transform != null ? transform.localToWorldMatrix : Matrix4x4.identity); }
            set { }
        }
        internal static Bounds TransformBounds(Bounds b, Matrix4x4 m)
        {
            Vector3 c = m.MultiplyPoint3x4(b.center), e = b.extents;
            Vector3 ax = m.MultiplyVector(new Vector3(e.x, 0, 0)), ay = m.MultiplyVector(new Vector3(0, e.y, 0)), az = m.MultiplyVector(new Vector3(0, 0, e.z));
            var ext = new Vector3(Math.Abs(ax.x) + Math.Abs(ay.x) + Math.Abs(az.x), Math.Abs(ax.y) + Math.Abs(ay.y) + Math.Abs(az.y), Math.Abs(ax.z) + Math.Abs(ay.z) + Math.Abs(az.z));
            return new Bounds(c, ext * 2f);
        }
    }

    public enum MotionVectorGenerationMode { Camera = 0, Object = 1, ForceNoMotion = 2 }

    public class MeshRenderer : Renderer
    {
        public Mesh additionalVertexStreams { get; set; }
        protected override Bounds LocalBounds0()
        {
            var mf = GetComponent<MeshFilter>();
            return mf != null && mf.sharedMesh != null ? mf.sharedMesh.bounds : new Bounds();
        }
    }

    public enum SkinQuality { Auto = 0, Bone1 = 1, Bone2 = 2, Bone4 = 4 }

    public class SkinnedMeshRenderer : Renderer
    {
        [SerializeField] Mesh m_mesh;
        [SerializeField] Transform[] m_bones = new Transform[0];
        [SerializeField] Transform m_rootBone;

        public Mesh sharedMesh { get { return m_mesh; } set { m_mesh = value; } }
        public Transform[] bones { get { return (Transform[])m_bones.Clone(); } set { m_bones = (Transform[])(value ?? new Transform[0]).Clone(); } }
        public Transform rootBone { get { return m_rootBone; } set { m_rootBone = value; } }
        public SkinQuality quality { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public bool skinnedMotionVectors { get; set; }
        protected override Bounds LocalBounds0() { return m_mesh != null ? m_mesh.bounds : new Bounds(); }
        public void BakeMesh(Mesh mesh) { if (m_mesh != null) m_mesh.CopyInto(mesh); }
        public float GetBlendShapeWeight(int index) { return 0f; }
        public void SetBlendShapeWeight(int index, float value) { }
    }

    public enum LineAlignment { View = 0, TransformZ = 1 }
    public enum LineTextureMode { Stretch = 0, Tile = 1, DistributePerSegment = 2, RepeatPerSegment = 3 }

    public class LineRenderer : Renderer
    {
        [SerializeField] Vector3[] m_positions = new Vector3[0];

        public int positionCount { get { return m_positions.Length; } set { Array.Resize(ref m_positions, Math.Max(value, 0)); } }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public int numCornerVertices { get; set; }
        public int numCapVertices { get; set; }
        public LineAlignment alignment { get; set; }
        public LineTextureMode textureMode { get; set; }
        public bool generateLightingData { get; set; }

        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= m_positions.Length) throw new UnityException("LineRenderer.SetPosition index out of bounds");
            m_positions[index] = position;
        }
        public Vector3 GetPosition(int index) { return m_positions[index]; }
        public void SetPositions(Vector3[] positions) { m_positions = (Vector3[])positions.Clone(); }
        public int GetPositions(Vector3[] positions)
        {
            int n = Math.Min(positions.Length, m_positions.Length);
            Array.Copy(m_positions, positions, n);
            return n;
        }
        protected override Bounds LocalBounds0()
        {
            if (m_positions.Length == 0) return new Bounds();
            var b = new Bounds(m_positions[0], Vector3.zero);
            foreach (var p in m_positions) b.Encapsulate(p);
            return b;
        }
        public override Bounds bounds
        {
            get { return useWorldSpace ? LocalBounds0() : base.bounds; }
            set { }
        }
    }

    public sealed class TextMesh : Component
    {
        [SerializeField] string m_text = "";
        [SerializeField] Font m_font;

        public string text { get { return m_text; } set { m_text = value ?? ""; } }
        public Font font { get { return m_font; } set { m_font = value; } }
        public Color color { get; set; } = Color.white;
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAlignment alignment { get; set; }
        public TextAnchor anchor { get; set; }
        public float characterSize { get; set; } = 1f;
        public float lineSpacing { get; set; } = 1f;
        public float tabSize { get; set; } = 4f;
        public float offsetZ { get; set; }
        public bool richText { get; set; } = true;
    }

    // what a UI graphic hands to the canvas to draw: held, not drawn
    public sealed class CanvasRenderer : Component
    {
        [SerializeField] Material[] m_materials = new Material[1];
        Color m_color = Color.white;
        float m_alpha = 1f;

        public Mesh mesh { get; private set; }
        public Texture texture { get; private set; }
        public Material popMaterial { get; private set; }
        public bool cull { get; set; }
        public bool hasMoved { get { return false; } }
        public int absoluteDepth { get { return -1; } }
        public bool cullTransparentMesh { get; set; }
        public int materialCount { get { return m_materials.Length; } set { Array.Resize(ref m_materials, Math.Max(value, 0)); } }
        public int popMaterialCount { get; set; }

        public void SetMesh(Mesh mesh) { this.mesh = mesh; }
        public void SetTexture(Texture texture) { this.texture = texture; }
        public void SetColor(Color color) { m_color = color; }
        public Color GetColor() { return m_color; }
        public void SetAlpha(float alpha) { m_alpha = alpha; }
        public float GetAlpha() { return m_alpha; }
        public void SetMaterial(Material material, int index)
        {
            if (index >= m_materials.Length) materialCount = index + 1;
            m_materials[index] = material;
        }
        public void SetMaterial(Material material, Texture texture) { materialCount = Math.Max(materialCount, 1); m_materials[0] = material; this.texture = texture; }
        public Material GetMaterial() { return GetMaterial(0); }
        public Material GetMaterial(int index) { return index >= 0 && index < m_materials.Length ? m_materials[index] : null; }
        public void SetPopMaterial(Material material, int index) { popMaterial = material; }
        public void Clear() { mesh = null; texture = null; }
        public void EnableRectClipping(Rect rect) { }
        public void DisableRectClipping() { }
    }
}
