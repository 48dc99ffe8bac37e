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

        public int renderQueue { get; set; } = 2000;
        public int passCount { get { return m_passes.Count; } }
        public bool isSupported { get { return true; } }
        public int maximumLOD { get; set; } = -1;
        public static int globalMaximumLOD { get; set; } = int.MaxValue;

        internal int FindPass(string passName) { return m_passes.IndexOf(passName); }
        internal bool DeclaresProperty(string propertyName) { return m_properties.Contains(propertyName); }
        public string GetPassName(int index) { return m_passes[index]; }
        public int GetPropertyCount() { return m_properties.Count; }
        public string GetPropertyName(int index) { return m_properties.ElementAt(index); }
        public int FindPropertyIndex(string propertyName) { return m_properties.ToList().IndexOf(propertyName); }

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
        public static bool IsKeywordEnabled(string keyword) { lock (s_globalKeywords) return s_globalKeywords.Contains(keyword); }
        public static void EnableKeyword(in GlobalKeyword keyword) { EnableKeyword(keyword.name); }
        public static void DisableKeyword(in GlobalKeyword keyword) { DisableKeyword(keyword.name); }
        public static void SetKeyword(in GlobalKeyword keyword, bool value) { if (value) EnableKeyword(keyword.name); else DisableKeyword(keyword.name); }
        public static bool IsKeywordEnabled(in GlobalKeyword keyword) { return IsKeywordEnabled(keyword.name); }
        public static void WarmupAllShaders() { }

        static void SetG(int id, object v) { lock (s_globals) s_globals[id] = v; }
        static T GetG<T>(int id) { lock (s_globals) return s_globals.TryGetValue(id, out var v) && v is T t ? t : default; }
        public static void SetGlobalFloat(string name, float value) { SetG(PropertyToID(name), value); }
        public static void SetGlobalFloat(int nameID, float value) { SetG(nameID, value); }
        public static void SetGlobalInt(string name, int value) { SetG(PropertyToID(name), (float)value); }
        public static void SetGlobalInt(int nameID, int value) { SetG(nameID, (float)value); }
        public static void SetGlobalInteger(int nameID, int value) { SetG(nameID, (float)value); }
        public static void SetGlobalVector(string name, Vector4 value) { SetG(PropertyToID(name), value); }
        public static void SetGlobalVector(int nameID, Vector4 value) { SetG(nameID, value); }
        public static void SetGlobalColor(string name, Color value) { SetG(PropertyToID(name), value); }
        public static void SetGlobalColor(int nameID, Color value) { SetG(nameID, value); }
        public static void SetGlobalMatrix(string name, Matrix4x4 value) { SetG(PropertyToID(name), value); }
        public static void SetGlobalMatrix(int nameID, Matrix4x4 value) { SetG(nameID, value); }
        public static void SetGlobalTexture(string name, Texture value) { SetG(PropertyToID(name), value); }
        public static void SetGlobalTexture(int nameID, Texture value) { SetG(nameID, value); }
        public static void SetGlobalBuffer(string name, ComputeBuffer value) { SetG(PropertyToID(name), value); }
        public static void SetGlobalBuffer(int nameID, ComputeBuffer value) { SetG(nameID, value); }
        public static void SetGlobalBuffer(int nameID, GraphicsBuffer value) { SetG(nameID, value); }
        public static void SetGlobalFloatArray(int nameID, float[] values) { SetG(nameID, (float[])values.Clone()); }
        public static void SetGlobalVectorArray(int nameID, Vector4[] values) { SetG(nameID, (Vector4[])values.Clone()); }
        public static float GetGlobalFloat(string name) { return GetG<float>(PropertyToID(name)); }
        public static float GetGlobalFloat(int nameID) { return GetG<float>(nameID); }
        public static int GetGlobalInt(int nameID) { return (int)GetG<float>(nameID); }
        public static Vector4 GetGlobalVector(string name) { return GetG<Vector4>(PropertyToID(name)); }
        public static Vector4 GetGlobalVector(int nameID) { return GetG<Vector4>(nameID); }
        public static Color GetGlobalColor(int nameID) { return GetG<Color>(nameID); }
        public static Texture GetGlobalTexture(int nameID) { return GetG<Texture>(nameID); }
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
        public void SetInteger(string name, int value) { Set(ID(name), (float)value); }
        public void SetInteger(int nameID, int value) { Set(nameID, (float)value); }
        public void SetColor(string name, Color value) { Set(ID(name), value); }
        public void SetColor(int nameID, Color value) { Set(nameID, value); }
        public void SetVector(string name, Vector4 value) { Set(ID(name), value); }
        public void SetVector(int nameID, Vector4 value) { Set(nameID, value); }
        public void SetMatrix(string name, Matrix4x4 value) { Set(ID(name), value); }
        public void SetMatrix(int nameID, Matrix4x4 value) { Set(nameID, value); }
        public void SetTexture(string name, Texture value) { Set(ID(name), value); }
        public void SetTexture(int nameID, Texture value) { Set(nameID, value); }
        public void SetBuffer(string name, ComputeBuffer value) { Set(ID(name), value); }
        public void SetBuffer(int nameID, ComputeBuffer value) { Set(nameID, value); }
        public void SetBuffer(string name, GraphicsBuffer value) { Set(ID(name), value); }
        public void SetBuffer(int nameID, GraphicsBuffer value) { Set(nameID, value); }
        public void SetConstantBuffer(string name, ComputeBuffer value, int offset, int size) { Set(ID(name), value); }
        public void SetConstantBuffer(int nameID, ComputeBuffer value, int offset, int size) { Set(nameID, value); }
        public void SetConstantBuffer(string name, GraphicsBuffer value, int offset, int size) { Set(ID(name), value); }
        public void SetConstantBuffer(int nameID, GraphicsBuffer value, int offset, int size) { Set(nameID, value); }
        public void SetFloatArray(string name, float[] values) { Set(ID(name), (float[])values.Clone()); }
        public void SetFloatArray(int nameID, float[] values) { Set(nameID, (float[])values.Clone()); }
        public void SetFloatArray(int nameID, List<float> values) { Set(nameID, values.ToArray()); }
        public void SetVectorArray(string name, Vector4[] values) { Set(ID(name), (Vector4[])values.Clone()); }
        public void SetVectorArray(int nameID, Vector4[] values) { Set(nameID, (Vector4[])values.Clone()); }
        public void SetVectorArray(int nameID, List<Vector4> values) { Set(nameID, values.ToArray()); }
        public void SetMatrixArray(int nameID, Matrix4x4[] values) { Set(nameID, (Matrix4x4[])values.Clone()); }

        public float GetFloat(string name) { return Get<float>(ID(name)); }
        public float GetFloat(int nameID) { return Get<float>(nameID); }
        public int GetInt(string name) { return (int)Get<float>(ID(name)); }
        public int GetInt(int nameID) { return (int)Get<float>(nameID); }
        public int GetInteger(int nameID) { return (int)Get<float>(nameID); }
        public Color GetColor(string name) { return Get<Color>(ID(name)); }
        public Color GetColor(int nameID) { return Get<Color>(nameID); }
        public Vector4 GetVector(string name) { var v = Get<object>(ID(name)); return v is Color c ? new Vector4(c.r, c.g, c.b, c.a) : v is Vector4 w ? w : default; }
        public Vector4 GetVector(int nameID) { var v = Get<object>(nameID); return v is Color c ? new Vector4(c.r, c.g, c.b, c.a) : v is Vector4 w ? w : default; }
        public Matrix4x4 GetMatrix(string name) { return Get<Matrix4x4>(ID(name)); }
        public Matrix4x4 GetMatrix(int nameID) { return Get<Matrix4x4>(nameID); }
        public Texture GetTexture(string name) { return Get<Texture>(ID(name)); }
        public Texture GetTexture(int nameID) { return Get<Texture>(nameID); }
        public float[] GetFloatArray(int nameID) { return Get<float[]>(nameID); }
        public Vector4[] GetVectorArray(int nameID) { return Get<Vector4[]>(nameID); }
    }

    public sealed class MaterialPropertyBlock
    {
        readonly PropertyValues m_p = new PropertyValues();

        public bool isEmpty { get { lock (m_p.m_values) return m_p.m_values.Count == 0; } }
        public void Clear() { lock (m_p.m_values) m_p.m_values.Clear(); }
        public bool HasProperty(string name) { return m_p.Has(Shader.PropertyToID(name)); }
        public bool HasProperty(int nameID) { return m_p.Has(nameID); }

        public void SetFloat(string name, float value) { m_p.SetFloat(name, value); }
        public void SetFloat(int nameID, float value) { m_p.SetFloat(nameID, value); }
        public void SetInt(string name, int value) { m_p.SetInt(name, value); }
        public void SetInt(int nameID, int value) { m_p.SetInt(nameID, value); }
        public void SetInteger(int nameID, int value) { m_p.SetInteger(nameID, value); }
        public void SetColor(string name, Color value) { m_p.SetColor(name, value); }
        public void SetColor(int nameID, Color value) { m_p.SetColor(nameID, value); }
        public void SetVector(string name, Vector4 value) { m_p.SetVector(name, value); }
        public void SetVector(int nameID, Vector4 value) { m_p.SetVector(nameID, value); }
        public void SetMatrix(string name, Matrix4x4 value) { m_p.SetMatrix(name, value); }
        public void SetMatrix(int nameID, Matrix4x4 value) { m_p.SetMatrix(nameID, value); }
        public void SetTexture(string name, Texture value) { m_p.SetTexture(name, value); }
        public void SetTexture(int nameID, Texture value) { m_p.SetTexture(nameID, value); }
        public void SetBuffer(string name, ComputeBuffer value) { m_p.SetBuffer(name, value); }
        public void SetBuffer(int nameID, ComputeBuffer value) { m_p.SetBuffer(nameID, value); }
        public void SetBuffer(string name, GraphicsBuffer value) { m_p.SetBuffer(name, value); }
        public void SetBuffer(int nameID, GraphicsBuffer value) { m_p.SetBuffer(nameID, value); }
        public void SetConstantBuffer(int nameID, ComputeBuffer value, int offset, int size) { m_p.SetConstantBuffer(nameID, value, offset, size); }
        public void SetConstantBuffer(int nameID, GraphicsBuffer value, int offset, int size) { m_p.SetConstantBuffer(nameID, value, offset, size); }
        public void SetFloatArray(int nameID, float[] values) { m_p.SetFloatArray(nameID, values); }
        public void SetFloatArray(string name, float[] values) { m_p.SetFloatArray(name, values); }
        public void SetVectorArray(int nameID, Vector4[] values) { m_p.SetVectorArray(nameID, values); }
        public void SetVectorArray(string name, Vector4[] values) { m_p.SetVectorArray(name, values); }
        public void SetVectorArray(int nameID, List<Vector4> values) { m_p.SetVectorArray(nameID, values); }
        public void SetMatrixArray(int nameID, Matrix4x4[] values) { m_p.SetMatrixArray(nameID, values); }

        public float GetFloat(string name) { return m_p.GetFloat(name); }
        public float GetFloat(int nameID) { return m_p.GetFloat(nameID); }
        public int GetInt(int nameID) { return m_p.GetInt(nameID); }
        public Color GetColor(string name) { return m_p.GetColor(name); }
        public Color GetColor(int nameID) { return m_p.GetColor(nameID); }
        public Vector4 GetVector(string name) { return m_p.GetVector(name); }
        public Vector4 GetVector(int nameID) { return m_p.GetVector(nameID); }
        public Matrix4x4 GetMatrix(int nameID) { return m_p.GetMatrix(nameID); }
        public Texture GetTexture(string name) { return m_p.GetTexture(name); }
        public Texture GetTexture(int nameID) { return m_p.GetTexture(nameID); }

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
        public int rawRenderQueue { get { return m_renderQueue; } }
        public int passCount { get { return m_shader != null ? m_shader.passCount : 0; } }
        public bool enableInstancing { get; set; }
        public bool doubleSidedGI { get; set; }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; }

        public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }
        public Texture mainTexture { get { return GetTexture("_MainTex"); } set { SetTexture("_MainTex", value); } }
        public Vector2 mainTextureOffset { get { return GetTextureOffset("_MainTex"); } set { SetTextureOffset("_MainTex", value); } }
        public Vector2 mainTextureScale { get { return GetTextureScale("_MainTex"); } set { SetTextureScale("_MainTex", value); } }

        public string[] shaderKeywords
        {
            get { lock (m_keywords) return m_keywords.ToArray(); }
            set { lock (m_keywords) { m_keywords.Clear(); foreach (var k in value ?? new string[0]) m_keywords.Add(k); } }
        }
        public void EnableKeyword(string keyword) { lock (m_keywords) m_keywords.Add(keyword); }
        public void DisableKeyword(string keyword) { lock (m_keywords) m_keywords.Remove(keyword); }
        public bool IsKeywordEnabled(string keyword) { lock (m_keywords) return m_keywords.Contains(keyword); }

        // a property exists when the shader declares it or a value was set
        public bool HasProperty(string name) { return HasProperty(Shader.PropertyToID(name)); }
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
        public string GetPassName(int pass) { return m_shader?.GetPassName(pass); }
        public bool SetPass(int pass) { return pass >= 0 && pass < passCount; }
        public void SetShaderPassEnabled(string passName, bool enabled) { }
        public string GetTag(string tag, bool searchFallbacks, string defaultValue = "") { return defaultValue; }
        public void SetOverrideTag(string tag, string val) { }

        public void SetFloat(string name, float value) { m_p.SetFloat(name, value); }
        public void SetFloat(int nameID, float value) { m_p.SetFloat(nameID, value); }
        public void SetInt(string name, int value) { m_p.SetInt(name, value); }
        public void SetInt(int nameID, int value) { m_p.SetInt(nameID, value); }
        public void SetInteger(string name, int value) { m_p.SetInteger(name, value); }
        public void SetInteger(int nameID, int value) { m_p.SetInteger(nameID, value); }
        public void SetColor(string name, Color value) { m_p.SetColor(name, value); }
        public void SetColor(int nameID, Color value) { m_p.SetColor(nameID, value); }
        public void SetVector(string name, Vector4 value) { m_p.SetVector(name, value); }
        public void SetVector(int nameID, Vector4 value) { m_p.SetVector(nameID, value); }
        public void SetMatrix(string name, Matrix4x4 value) { m_p.SetMatrix(name, value); }
        public void SetMatrix(int nameID, Matrix4x4 value) { m_p.SetMatrix(nameID, value); }
        public void SetTexture(string name, Texture value) { m_p.SetTexture(name, value); }
        public void SetTexture(int nameID, Texture value) { m_p.SetTexture(nameID, value); }
        public void SetBuffer(string name, ComputeBuffer value) { m_p.SetBuffer(name, value); }
        public void SetBuffer(int nameID, ComputeBuffer value) { m_p.SetBuffer(nameID, value); }
        public void SetBuffer(string name, GraphicsBuffer value) { m_p.SetBuffer(name, value); }
        public void SetBuffer(int nameID, GraphicsBuffer value) { m_p.SetBuffer(nameID, value); }
        public void SetConstantBuffer(int nameID, ComputeBuffer value, int offset, int size) { m_p.SetConstantBuffer(nameID, value, offset, size); }
        public void SetConstantBuffer(int nameID, GraphicsBuffer value, int offset, int size) { m_p.SetConstantBuffer(nameID, value, offset, size); }
        public void SetFloatArray(string name, float[] values) { m_p.SetFloatArray(name, values); }
        public void SetFloatArray(int nameID, float[] values) { m_p.SetFloatArray(nameID, values); }
        public void SetVectorArray(string name, Vector4[] values) { m_p.SetVectorArray(name, values); }
        public void SetVectorArray(int nameID, Vector4[] values) { m_p.SetVectorArray(nameID, values); }
        public void SetMatrixArray(int nameID, Matrix4x4[] values) { m_p.SetMatrixArray(nameID, values); }
        public void SetTextureOffset(string name, Vector2 value) { m_p.Set(Shader.PropertyToID(name + "_ST.offset"), value); }
        public void SetTextureScale(string name, Vector2 value) { m_p.Set(Shader.PropertyToID(name + "_ST.scale"), value); }
        public Vector2 GetTextureOffset(string name) { return m_p.Get<Vector2>(Shader.PropertyToID(name + "_ST.offset")); }
        public Vector2 GetTextureScale(string name) { int id = Shader.PropertyToID(name + "_ST.scale"); return m_p.Has(id) ? m_p.Get<Vector2>(id) : Vector2.one; }

        public float GetFloat(string name) { return m_p.GetFloat(name); }
        public float GetFloat(int nameID) { return m_p.GetFloat(nameID); }
        public int GetInt(string name) { return m_p.GetInt(name); }
        public int GetInt(int nameID) { return m_p.GetInt(nameID); }
        public int GetInteger(int nameID) { return m_p.GetInteger(nameID); }
        public Color GetColor(string name) { return m_p.GetColor(name); }
        public Color GetColor(int nameID) { return m_p.GetColor(nameID); }
        public Vector4 GetVector(string name) { return m_p.GetVector(name); }
        public Vector4 GetVector(int nameID) { return m_p.GetVector(nameID); }
        public Matrix4x4 GetMatrix(string name) { return m_p.GetMatrix(name); }
        public Matrix4x4 GetMatrix(int nameID) { return m_p.GetMatrix(nameID); }
        public Texture GetTexture(string name) { return m_p.GetTexture(name); }
        public Texture GetTexture(int nameID) { return m_p.GetTexture(nameID); }
        public float[] GetFloatArray(int nameID) { return m_p.GetFloatArray(nameID); }
        public Vector4[] GetVectorArray(int nameID) { return m_p.GetVectorArray(nameID); }
        public int[] GetTexturePropertyNameIDs() { lock (m_p.m_values) return m_p.m_values.Where(kv => kv.Value is Texture).Select(kv => kv.Key).ToArray(); }
    }

    [Flags]
    public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, EmissiveIsBlack = 4, AnyEmissive = 3 }
}
