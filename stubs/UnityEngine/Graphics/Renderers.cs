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
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;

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

        public void SetPropertyBlock(MaterialPropertyBlock properties) { SetPropertyBlock(properties, -1); }
        /// <summary>
        /// materialIndex is ignored in this stub. Every call copies into the one block the renderer
        /// keeps, so a per-material call and a whole-renderer call overwrite each other. Unity
        /// keeps a separate block for each material index.
        /// </summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (properties == null) { m_block = null; return; }
            if (m_block == null) m_block = new MaterialPropertyBlock();
            m_block.CopyFrom(properties);
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        [SerializeField] Mesh m_mesh;
        [SerializeField] Transform[] m_bones = new Transform[0];
        [SerializeField] Transform m_rootBone;

        public Mesh sharedMesh { get { return m_mesh; } set { m_mesh = value; } }
        public Transform[] bones { get { return (Transform[])m_bones.Clone(); } set { m_bones = (Transform[])(value ?? new Transform[0]).Clone(); } }
    }

    public class LineRenderer : Renderer
    {
        [SerializeField] Vector3[] m_positions = { Vector3.zero, new Vector3(0f, 0f, 1f) };     /* a new one has 2, as in Unity */

        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public bool useWorldSpace { get; set; } = true;

        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= m_positions.Length) throw new UnityException("LineRenderer.SetPosition index out of bounds");
            m_positions[index] = position;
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
        public TextAlignment alignment { get; set; }
        public TextAnchor anchor { get; set; }
        public float characterSize { get; set; } = 1f;
        public float lineSpacing { get; set; } = 1f;
    }

    // what a UI graphic hands to the canvas to draw: held, not drawn
    public sealed class CanvasRenderer : Component
    {
        [SerializeField] Material[] m_materials = new Material[1];
        Color m_color = Color.white;
        float m_alpha = 1f;

        public Mesh mesh { get; private set; }
        public Texture texture { get; private set; }
        public int materialCount { get { return m_materials.Length; } set { Array.Resize(ref m_materials, Math.Max(value, 0)); } }

        public void SetMesh(Mesh mesh) { this.mesh = mesh; }
        public void SetTexture(Texture texture) { this.texture = texture; }
        public void SetColor(Color color) { m_color = color; }
        public Color GetColor() { return m_color; }
        public void SetAlpha(float alpha) { m_alpha = alpha; }
        public void SetMaterial(Material material, int index)
        {
            if (index >= m_materials.Length) materialCount = index + 1;
            m_materials[index] = material;
        }
    }
}
