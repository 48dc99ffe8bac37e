// Stand-in for UnityEngine.Shader, Material and MaterialPropertyBlock: shaders are named (with the pass and property
// names the start declares), property ids are stable per name, and materials/property blocks hold their values in
// dictionaries; nothing is compiled or drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();
        static readonly List<string> s_idNames = new List<string>();
        static readonly Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>();
        static readonly HashSet<string> s_globalKeywords = new HashSet<string>();
        internal static readonly Dictionary<int, object> s_globals = new Dictionary<int, object>();

        readonly List<string> m_passes;
        readonly HashSet<string> m_properties;

        Shader() : this("") { }
        // the start creates the scene's shaders by name, with their pass names and property names
        public Shader(string name, string[] passNames = null, string[] propertyNames = null)
        {
            this.name = name;
            m_passes = new List<string>(passNames ?? new string[0]);
            m_properties = new HashSet<string>(propertyNames ?? new string[0]);
            lock (s_shaders) s_shaders[name] = this;
        }

        /// <summary>
        /// Every shader reports 2000 unless this is assigned. Unity's Shader.renderQueue is
        /// read-only and comes from the shader's Queue tag.
        /// </summary>
        public int renderQueue { get; set; } = 2000;
        public int passCount { get { return m_passes.Count; } }

        internal int FindPass(string passName) { return m_passes.IndexOf(passName); }
        internal bool DeclaresProperty(string propertyName) { return m_properties.Contains(propertyName); }

        // a shader by name: one the start created, else a new one of that name
        public static Shader Find(string name)
        {
            lock (s_shaders)
                return s_shaders.TryGetValue(name, out var s) && s ? s : new Shader(name);
        }

        public static int PropertyToID(string name)
        {
            lock (s_ids)
            {
                if (!s_ids.TryGetValue(name, out int id))
                {
                    id = s_idNames.Count + 1;
                    s_ids[name] = id;
                    s_idNames.Add(name);
                }
                return id;
            }
        }
        internal static string IDToName(int id) { lock (s_ids) return id >= 1 && id <= s_idNames.Count ? s_idNames[id - 1] : null; }

        public static void EnableKeyword(string keyword) { lock (s_globalKeywords) s_globalKeywords.Add(keyword); }
        public static void DisableKeyword(string keyword) { lock (s_globalKeywords) s_globalKeywords.Remove(keyword); }
        public static void WarmupAllShaders() { }

        static void SetG(int id, object v) { lock (s_globals) s_globals[id] = v; }
        public static void SetGlobalFloat(string name, float value) { SetG(PropertyToID(name), value); }
        public static void SetGlobalFloat(int nameID, float value) { SetG(nameID, value); }
        public static void SetGlobalInt(int nameID, int value) { SetG(nameID, (float)value); }
        public static void SetGlobalVector(string name, Vector4 value) { SetG(PropertyToID(name), value); }
        public static void SetGlobalVector(int nameID, Vector4 value) { SetG(nameID, value); }
        public static void SetGlobalMatrix(string name, Matrix4x4 value) { SetG(PropertyToID(name), value); }
        public static void SetGlobalTexture(string name, Texture value) { SetG(PropertyToID(name), value); }
    }

    // property values by id; shared by Material and MaterialPropertyBlock
    internal sealed class PropertyValues
    {
        internal readonly Dictionary<int, object> m_values = new Dictionary<int, object>();

        internal void Set(int id, object v) { lock (m_values) m_values[id] = v; }
        internal bool Has(int id) { lock (m_values) return m_values.ContainsKey(id); }
        internal T Get<T>(int id) { lock (m_values) return m_values.TryGetValue(id, out var v) && v is T t ? t : default; }
        internal static int ID(string name) { return Shader.PropertyToID(name); }

        public void SetFloat(string name, float value) { Set(ID(name), value); }
        public void SetFloat(int nameID, float value) { Set(nameID, value); }
        public void SetInt(string name, int value) { Set(ID(name), (float)value); }
        public void SetInt(int nameID, int value) { Set(nameID, (float)value); }
        public void SetColor(string name, Color value) { Set(ID(name), value); }
        public void SetColor(int nameID, Color value) { Set(nameID, value); }
        public void SetVector(string name, Vector4 value) { Set(ID(name), value); }
        public void SetVector(int nameID, Vector4 value) { Set(nameID, value); }
        public void SetMatrix(string name, Matrix4x4 value) { Set(ID(name), value); }
        public void SetTexture(string name, Texture value) { Set(ID(name), value); }
        public void SetTexture(int nameID, Texture value) { Set(nameID, value); }
        public void SetBuffer(string name, ComputeBuffer value) { Set(ID(name), value); }
        public void SetBuffer(int nameID, ComputeBuffer value) { Set(nameID, value); }
        public void SetBuffer(int nameID, GraphicsBuffer value) { Set(nameID, value); }
        public void SetConstantBuffer(int nameID, GraphicsBuffer value, int offset, int size) { Set(nameID, value); }
        public void SetVectorArray(int nameID, Vector4[] values) { Set(nameID, (Vector4[])values.Clone()); }

        public float GetFloat(string name) { return Get<float>(ID(name)); }
        public Color GetColor(string name) { return Get<Color>(ID(name)); }
        public Texture GetTexture(string name) { return Get<Texture>(ID(name)); }
    }

    public sealed class MaterialPropertyBlock
    {
        readonly PropertyValues m_p = new PropertyValues();

        public void Clear() { lock (m_p.m_values) m_p.m_values.Clear(); }

        public void SetFloat(string name, float value) { m_p.SetFloat(name, value); }
        public void SetFloat(int nameID, float value) { m_p.SetFloat(nameID, value); }
        public void SetInt(int nameID, int value) { m_p.SetInt(nameID, value); }
        public void SetColor(string name, Color value) { m_p.SetColor(name, value); }
        public void SetColor(int nameID, Color value) { m_p.SetColor(nameID, value); }
        public void SetVector(string name, Vector4 value) { m_p.SetVector(name, value); }
        public void SetMatrix(string name, Matrix4x4 value) { m_p.SetMatrix(name, value); }
        public void SetTexture(string name, Texture value) { m_p.SetTexture(name, value); }
        public void SetTexture(int nameID, Texture value) { m_p.SetTexture(nameID, value); }
        public void SetBuffer(string name, ComputeBuffer value) { m_p.SetBuffer(name, value); }
        public void SetBuffer(int nameID, ComputeBuffer value) { m_p.SetBuffer(nameID, value); }
        public void SetConstantBuffer(int nameID, GraphicsBuffer value, int offset, int size) { m_p.SetConstantBuffer(nameID, value, offset, size); }
        public void SetVectorArray(int nameID, Vector4[] values) { m_p.SetVectorArray(nameID, values); }
        /// <summary>Stand-in only: the compute buffer set under that name (for the start's `screen`).</summary>
        public ComputeBuffer GetComputeBuffer(int nameID) { return m_p.Get<ComputeBuffer>(nameID); }

        internal void CopyTo(Dictionary<int, object> target) { lock (m_p.m_values) foreach (var kv in m_p.m_values) target[kv.Key] = kv.Value; }
        internal void CopyFrom(MaterialPropertyBlock other) { Clear(); if (other != null) other.CopyTo(m_p.m_values); }
    }

    public class Material : Object
    {
        readonly PropertyValues m_p = new PropertyValues();
        readonly HashSet<string> m_keywords = new HashSet<string>();
        Shader m_shader;
        int m_renderQueue = -1;

        Material() : this((Shader)null) { }
        public Material(Shader shader) { m_shader = shader; name = ""; }
        public Material(Material source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            m_shader = source.m_shader;
            name = source.name;
            CopyPropertiesFromMaterial(source);
        }

        public Shader shader { get { return m_shader; } set { m_shader = value; } }
        public int renderQueue { get { return m_renderQueue >= 0 ? m_renderQueue : m_shader != null ? m_shader.renderQueue : 2000; } set { m_renderQueue = value; } }
        public int passCount { get { return m_shader != null ? m_shader.passCount : 0; } }
        public bool enableInstancing { get; set; }

        public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }
        public Texture mainTexture { get { return GetTexture("_MainTex"); } set { SetTexture("_MainTex", value); } }

        public string[] shaderKeywords
        {
            get { lock (m_keywords) return m_keywords.ToArray(); }
            set { lock (m_keywords) { m_keywords.Clear(); foreach (var k in value ?? new string[0]) m_keywords.Add(k); } }
        }

        // a property exists when the shader declares it or a value was set
        public bool HasProperty(string name) { return HasProperty(Shader.PropertyToID(name)); }
        /// <summary>
        /// Setting any value makes HasProperty true, even for a name the shader does not declare.
        /// In Unity only the shader's declared properties count.
        /// </summary>
        public bool HasProperty(int nameID) { return m_p.Has(nameID) || (m_shader != null && m_shader.DeclaresProperty(Shader.IDToName(nameID))); }

        public void CopyPropertiesFromMaterial(Material mat)
        {
            lock (m_p.m_values)
            {
                m_p.m_values.Clear();
                lock (mat.m_p.m_values) foreach (var kv in mat.m_p.m_values) m_p.m_values[kv.Key] = kv.Value;
            }
            shaderKeywords = mat.shaderKeywords;
            m_renderQueue = mat.m_renderQueue;
        }

        public int FindPass(string passName) { return m_shader != null ? m_shader.FindPass(passName) : -1; }
        /// <summary>
        /// This only checks that the index is below passCount and activates nothing. Unity's
        /// SetPass activates that pass for the immediate drawing that follows it.
        /// </summary>
        public bool SetPass(int pass) { return pass >= 0 && pass < passCount; }

        public void SetFloat(string name, float value) { m_p.SetFloat(name, value); }
        public void SetFloat(int nameID, float value) { m_p.SetFloat(nameID, value); }
        public void SetColor(string name, Color value) { m_p.SetColor(name, value); }
        public void SetColor(int nameID, Color value) { m_p.SetColor(nameID, value); }
        public void SetVector(string name, Vector4 value) { m_p.SetVector(name, value); }
        public void SetVector(int nameID, Vector4 value) { m_p.SetVector(nameID, value); }
        public void SetTexture(string name, Texture value) { m_p.SetTexture(name, value); }
        public void SetTexture(int nameID, Texture value) { m_p.SetTexture(nameID, value); }

        public float GetFloat(string name) { return m_p.GetFloat(name); }
        /// <summary>
        /// An unset name, or one stored as another type, reads as that type's default:
        /// Color(0,0,0,0) for a color, 0 for a float and null for a texture, because there are no
        /// shader defaults. In Unity a material's values start at the shader's declared defaults.
        /// </summary>
        public Color GetColor(string name) { return m_p.GetColor(name); }
        public Texture GetTexture(string name) { return m_p.GetTexture(name); }
    }
}
