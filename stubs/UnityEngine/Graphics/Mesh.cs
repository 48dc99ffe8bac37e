// Stand-in for UnityEngine.Mesh (and MeshTopology, MeshUpdateFlags, BoneWeight): a mesh that holds its data
// (positions, normals, uv channels, colors, tangents, one index buffer split into sub-meshes, raw vertex buffer data)
// so the app's code and the `screen` listing can read it back; nothing is uploaded or drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

    [Flags]
    public enum MeshUpdateFlags { Default = 0, DontRecalculateBounds = 8 }

    public struct BoneWeight
    {
        public float weight0, weight1, weight2, weight3;
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
    }

    public sealed class Mesh : Object
    {
        Vector3[] m_vertices = new Vector3[0];
        Vector3[] m_normals = new Vector3[0];
        Vector4[] m_tangents = new Vector4[0];
        Color[] m_colors = new Color[0];
        Vector4[][] m_uvs = new Vector4[8][];
        int[] m_indices = new int[0];
        List<SubMeshDescriptor> m_submeshes = new List<SubMeshDescriptor> { new SubMeshDescriptor(0, 0) };
        byte[] m_vertexData = new byte[0];
        VertexAttributeDescriptor[] m_layout = new VertexAttributeDescriptor[0];
        int m_vertexCount;
        Bounds m_bounds;

        public Mesh() { name = ""; }

        internal Vector3[] VerticesRef { get { return m_vertices; } }
        internal Mesh Copy() { var m = new Mesh(); CopyInto(m); m.name = name; return m; }
        internal void CopyInto(Mesh m)
        {
            m.m_vertices = (Vector3[])m_vertices.Clone(); m.m_normals = (Vector3[])m_normals.Clone();
            m.m_tangents = (Vector4[])m_tangents.Clone(); m.m_colors = (Color[])m_colors.Clone();
            m.m_uvs = (Vector4[][])m_uvs.Clone(); m.m_indices = (int[])m_indices.Clone();
            m.m_submeshes = new List<SubMeshDescriptor>(m_submeshes); m.m_vertexData = (byte[])m_vertexData.Clone();
            m.m_layout = (VertexAttributeDescriptor[])m_layout.Clone(); m.m_vertexCount = m_vertexCount; m.m_bounds = m_bounds;
            m.indexFormat = indexFormat; m.boneWeights = (BoneWeight[])boneWeights.Clone(); m.bindposes = (Matrix4x4[])bindposes.Clone();
        }

        public IndexFormat indexFormat { get; set; }
        public GraphicsBuffer.Target indexBufferTarget { get; set; } = GraphicsBuffer.Target.Index;
        public bool isReadable { get; private set; } = true;
        public BoneWeight[] boneWeights { get; set; } = new BoneWeight[0];
        public Matrix4x4[] bindposes { get; set; } = new Matrix4x4[0];
        public Bounds bounds { get { return m_bounds; } set { m_bounds = value; } }
        public int vertexCount { get { return m_vertexCount; } }

        // ---- vertex attributes ----
        public Vector3[] vertices
        {
            get { return (Vector3[])m_vertices.Clone(); }
            set { m_vertices = (Vector3[])(value ?? new Vector3[0]).Clone(); m_vertexCount = m_vertices.Length; RecalculateBounds(); }
        }
        /// <summary>
        /// Normals of any length are stored here, while Unity rejects an array whose size differs
        /// from the vertex count.
        /// </summary>
        public Vector3[] normals { get { return (Vector3[])m_normals.Clone(); } set { m_normals = (Vector3[])(value ?? new Vector3[0]).Clone(); } }
        public Vector2[] uv { get { return GetUV2(0); } set { SetUVs(0, value); } }

        Vector2[] GetUV2(int channel) { return (m_uvs[channel] ?? new Vector4[0]).Select(v => new Vector2(v.x, v.y)).ToArray(); }

        public void SetVertices(List<Vector3> inVertices) { vertices = inVertices?.ToArray(); }
        public void SetNormals(List<Vector3> inNormals) { normals = inNormals?.ToArray(); }

        public void SetUVs(int channel, Vector2[] uvs) { m_uvs[channel] = uvs?.Select(v => new Vector4(v.x, v.y, 0f, 0f)).ToArray(); }
        public void SetUVs(int channel, List<Vector2> uvs) { SetUVs(channel, uvs?.ToArray()); }
        public void SetUVs(int channel, Vector3[] uvs) { m_uvs[channel] = uvs?.Select(v => new Vector4(v.x, v.y, v.z, 0f)).ToArray(); }

        // ---- sub-meshes and indices ----
        public int subMeshCount
        {
            get { return m_submeshes.Count; }
            set
            {
                if (value < m_submeshes.Count)
                {
                    m_submeshes.RemoveRange(value, m_submeshes.Count - value);
                    int end = m_submeshes.Count == 0 ? 0 : m_submeshes.Max(s => s.indexStart + s.indexCount);
                    if (end < m_indices.Length) Array.Resize(ref m_indices, end);
                }
                while (m_submeshes.Count < value)
                    m_submeshes.Add(new SubMeshDescriptor(m_indices.Length, 0));
            }
        }

        public int[] triangles
        {
            get { return Enumerable.Range(0, subMeshCount).Where(i => GetTopology(i) == MeshTopology.Triangles).SelectMany(i => GetIndices(i)).ToArray(); }
            set { subMeshCount = 1; SetIndices(value, MeshTopology.Triangles, 0, true); }
        }

        public MeshTopology GetTopology(int submesh) { CheckSubmesh(submesh); return m_submeshes[submesh].topology; }
        public uint GetIndexCount(int submesh) { CheckSubmesh(submesh); return (uint)m_submeshes[submesh].indexCount; }
        public SubMeshDescriptor GetSubMesh(int index) { CheckSubmesh(index); return m_submeshes[index]; }

        public int[] GetIndices(int submesh) { return GetIndices(submesh, true); }
        public int[] GetIndices(int submesh, bool applyBaseVertex)
        {
            CheckSubmesh(submesh);
            var d = m_submeshes[submesh];
            int bv = applyBaseVertex ? d.baseVertex : 0;
            var r = new int[d.indexCount];
            for (int i = 0; i < r.Length; i++) r[i] = m_indices[d.indexStart + i] + bv;
            return r;
        }
        public int[] GetTriangles(int submesh) { return GetTopology(submesh) == MeshTopology.Triangles ? GetIndices(submesh) : new int[0]; }

        public void SetTriangles(int[] triangles, int submesh) { SetIndices(triangles, MeshTopology.Triangles, submesh, true, 0); }
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds) { SetIndices(triangles, MeshTopology.Triangles, submesh, calculateBounds, 0); }
        public void SetTriangles(List<int> triangles, int submesh) { SetIndices(triangles.ToArray(), MeshTopology.Triangles, submesh, true, 0); }
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds) { SetIndices(triangles.ToArray(), MeshTopology.Triangles, submesh, calculateBounds, 0); }
        public void SetIndices(int[] indices, MeshTopology topology, int submesh) { SetIndices(indices, topology, submesh, true, 0); }
        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds) { SetIndices(indices, topology, submesh, calculateBounds, 0); }
        public void SetIndices(List<int> indices, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0) { SetIndices(indices.ToArray(), topology, submesh, calculateBounds, baseVertex); }

        // replaces one sub-mesh's part of the index buffer; the other sub-meshes keep theirs (packed one after the other)
        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds, int baseVertex)
        {
            // A sub-mesh index at or past subMeshCount grows the count here instead of failing as
            // in Unity. Indices are also not checked against the vertex count, while Unity rejects
            // indices that reference vertices out of range.
            if (submesh < 0) throw new IndexOutOfRangeException("submesh");
            if (submesh >= m_submeshes.Count) subMeshCount = submesh + 1;
            indices = indices ?? new int[0];
            var parts = new List<int[]>();
            for (int i = 0; i < m_submeshes.Count; i++)
                parts.Add(i == submesh ? indices : GetIndices(i, false));
            var all = new List<int>();
            for (int i = 0; i < parts.Count; i++)
            {
                var d = m_submeshes[i];
                d.indexStart = all.Count;
                d.indexCount = parts[i].Length;
                if (i == submesh) { d.topology = topology; d.baseVertex = baseVertex; }
                if (parts[i].Length > 0)
                {
                    int mn = int.MaxValue, mx = int.MinValue;
                    foreach (int k in parts[i]) { mn = Math.Min(mn, k); mx = Math.Max(mx, k); }
                    d.firstVertex = mn + d.baseVertex;
                    d.vertexCount = mx - mn + 1;
                }
                else { d.firstVertex = 0; d.vertexCount = 0; }
                m_submeshes[i] = d;
                all.AddRange(parts[i]);
            }
            m_indices = all.ToArray();
            if (calculateBounds) RecalculateBounds();
        }

        /// <summary>
        /// Unless DontRecalculateBounds is passed, Unity fills in the descriptor's bounds,
        /// firstVertex and vertexCount. This stub stores the descriptor as given and recalculates
        /// only the whole-mesh bounds. It also grows subMeshCount for an index past the end, where
        /// Unity throws.
        /// </summary>
        public void SetSubMesh(int index, SubMeshDescriptor desc, MeshUpdateFlags flags = MeshUpdateFlags.Default)
        {
            if (index < 0) throw new IndexOutOfRangeException("index");
            if (index >= m_submeshes.Count) subMeshCount = index + 1;
            if (desc.indexStart + desc.indexCount > m_indices.Length)
                throw new ArgumentException("SubMesh indices out of bounds of the index buffer");
            m_submeshes[index] = desc;
            if ((flags & MeshUpdateFlags.DontRecalculateBounds) == 0) RecalculateBounds();
        }

        void CheckSubmesh(int submesh)
        {
            if (submesh < 0 || submesh >= m_submeshes.Count)
                throw new IndexOutOfRangeException("Specified sub mesh is out of range. Must be greater or equal to 0 and less than subMeshCount.");
        }

        // ---- the advanced (raw buffer) API ----
        public void SetIndexBufferParams(int indexCount, IndexFormat format)
        {
            indexFormat = format;
            Array.Resize(ref m_indices, indexCount);
        }
        public void SetIndexBufferData<T>(T[] data, int dataStart, int meshBufferStart, int count, MeshUpdateFlags flags = MeshUpdateFlags.Default) where T : struct
        {
            var src = MemoryMarshal.Cast<T, byte>(data.AsSpan(dataStart, count));
            int isize = indexFormat == IndexFormat.UInt16 ? 2 : 4;
            int n = src.Length / isize, start = meshBufferStart * Marshal.SizeOf<T>() / isize;
            if (start + n > m_indices.Length) throw new ArgumentException("SetIndexBufferData: out of bounds of the index buffer");
            for (int i = 0; i < n; i++)
                m_indices[start + i] = isize == 2 ? BitConverter.ToUInt16(src.Slice(i * 2, 2)) : BitConverter.ToInt32(src.Slice(i * 4, 4));
        }

        public void SetVertexBufferParams(int vertexCount, params VertexAttributeDescriptor[] attributes)
        {
            m_layout = (VertexAttributeDescriptor[])(attributes ?? new VertexAttributeDescriptor[0]).Clone();
            m_vertexCount = vertexCount;
            // Only stream 0's stride sizes the byte array, and every stream writes into that same
            // array, while Unity keeps a separate buffer per stream.
            m_vertexData = new byte[vertexCount * VertexStride(0)];
            Array.Resize(ref m_vertices, vertexCount);
        }

        public void SetVertexBufferData<T>(T[] data, int dataStart, int meshBufferStart, int count, int stream = 0, MeshUpdateFlags flags = MeshUpdateFlags.Default) where T : struct
        {
            var src = MemoryMarshal.Cast<T, byte>(data.AsSpan(dataStart, count));
            int offset = meshBufferStart * Marshal.SizeOf<T>();
            if (offset + src.Length > m_vertexData.Length) throw new ArgumentException("SetVertexBufferData: out of bounds of the vertex buffer");
            src.CopyTo(m_vertexData.AsSpan(offset));
            // keep positions readable when the layout starts with a float3 position
            int stride = VertexStride(stream);
            // Only positions are decoded back. Normals, uvs and other attributes written as raw
            // data stay invisible to the normals and uv getters, which in Unity read them from the
            // vertex buffer.
            if (stride > 0 && m_layout.Length > 0 && m_layout[0].attribute == VertexAttribute.Position
                && m_layout[0].format == VertexAttributeFormat.Float32 && m_layout[0].dimension >= 3)
            {
                int v0 = offset / stride, v1 = Math.Min(m_vertexCount, (offset + src.Length) / stride);
                for (int v = v0; v < v1; v++)
                {
                    var p = MemoryMarshal.Cast<byte, float>(m_vertexData.AsSpan(v * stride, 12));
                    m_vertices[v] = new Vector3(p[0], p[1], p[2]);
                }
            }
        }

        int VertexStride(int stream)
        {
            int s = 0;
            foreach (var a in m_layout)
                if (a.stream == stream) s += a.dimension * VertexAttributeDescriptor.FormatSize(a.format);
            return s;
        }

        // the index buffer as a graphics buffer (a copy of the current indices)
        public GraphicsBuffer GetIndexBuffer()
        {
            int isize = indexFormat == IndexFormat.UInt16 ? 2 : 4;
            // Unity returns a buffer that shares the mesh's index data, so writing to it changes
            // the mesh. Writes to this one do not reach m_indices.
            var gb = new GraphicsBuffer(indexBufferTarget, Math.Max(m_indices.Length, 1), isize);
            if (isize == 4) gb.SetData(m_indices);
            else gb.SetData(m_indices.Select(i => (ushort)i).ToArray());
            return gb;
        }

        // ---- whole-mesh operations ----
        public void Clear() { Clear(true); }
        public void Clear(bool keepVertexLayout)
        {
            m_vertices = new Vector3[0]; m_normals = new Vector3[0]; m_tangents = new Vector4[0]; m_colors = new Color[0];
            for (int i = 0; i < m_uvs.Length; i++) m_uvs[i] = null;
            m_indices = new int[0];
            m_submeshes = new List<SubMeshDescriptor> { new SubMeshDescriptor(0, 0) };
            m_vertexData = new byte[0];
            m_vertexCount = 0;
            if (!keepVertexLayout) m_layout = new VertexAttributeDescriptor[0];
            boneWeights = new BoneWeight[0];
            m_bounds = new Bounds();
        }

        public void RecalculateBounds() { RecalculateBounds(MeshUpdateFlags.Default); }
        public void RecalculateBounds(MeshUpdateFlags flags)
        {
            if (m_vertices.Length == 0) { m_bounds = new Bounds(); return; }
            Vector3 mn = m_vertices[0], mx = m_vertices[0];
            foreach (var v in m_vertices) { mn = Vector3.Min(mn, v); mx = Vector3.Max(mx, v); }
            var b = new Bounds();
            b.SetMinMax(mn, mx);
            m_bounds = b;
        }

        // area-weighted vertex normals of the triangle sub-meshes
        public void RecalculateNormals() { RecalculateNormals(MeshUpdateFlags.Default); }
        public void RecalculateNormals(MeshUpdateFlags flags)
        {
            var n = new Vector3[m_vertices.Length];
            for (int s = 0; s < m_submeshes.Count; s++)
            {
                if (m_submeshes[s].topology != MeshTopology.Triangles) continue;
                var ix = GetIndices(s);
                for (int t = 0; t + 2 < ix.Length; t += 3)
                {
                    var c = Vector3.Cross(m_vertices[ix[t + 1]] - m_vertices[ix[t]], m_vertices[ix[t + 2]] - m_vertices[ix[t]]);
                    n[ix[t]] += c; n[ix[t + 1]] += c; n[ix[t + 2]] += c;
                }
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            m_normals = n;
        }

        /// <summary>
        /// When markNoLongerReadable is true, Unity drops the CPU copy, so later reads of vertices
        /// or indices fail. Here the data stays and only isReadable changes.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable) { if (markNoLongerReadable) isReadable = false; }
    }
}
