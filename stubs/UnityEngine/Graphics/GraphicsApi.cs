// Stand-in for UnityEngine.Graphics, GL, ComputeBuffer, GraphicsBuffer, ComputeShader and Rendering.CommandBuffer:
// buffers hold the bytes given to SetData (GetData reads them back); draw calls, dispatches and GL immediate-mode
// calls draw nothing (the meshes of DrawMesh/DrawMeshInstanced and of command-buffer DrawMesh calls are noted for the
// start's `screen`); texture copies (Blit without material, CopyTexture, GL.Clear of the active render texture)
// copy pixels.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum ComputeBufferType { Default = 0, IndirectArguments = 256 }
    public enum ComputeBufferMode { Immutable = 0 }

    // the bytes of a GPU buffer, kept in memory
    internal sealed class BufferBytes
    {
        internal readonly int count, stride;
        internal byte[] data;
        internal BufferBytes(int count, int stride)
        {
            if (count <= 0) throw new ArgumentException("Attempting to create a zero length compute buffer", nameof(count));
            if (stride <= 0) throw new ArgumentException("Stride must be positive", nameof(stride));
            this.count = count; this.stride = stride;
            data = new byte[(long)count * stride];
        }
        internal void Set<T>(T[] src, int srcStart, int dstStart, int n) where T : struct
        {
            Check();
            var bytes = MemoryMarshal.AsBytes(src.AsSpan(srcStart, n));
            int off = dstStart * Marshal.SizeOf<T>();
            if (off + bytes.Length > data.Length) throw new ArgumentException("SetData: data out of the buffer's bounds");
            bytes.CopyTo(data.AsSpan(off));
        }
        internal void Get<T>(T[] dst, int dstStart, int srcStart, int n) where T : struct
        {
            Check();
            var bytes = MemoryMarshal.AsBytes(dst.AsSpan(dstStart, n));
            int off = srcStart * Marshal.SizeOf<T>();
            data.AsSpan(off, Math.Min(bytes.Length, data.Length - off)).CopyTo(bytes);
        }
        internal void Check() { if (data == null) throw new ObjectDisposedException("buffer", "The buffer was released"); }
    }

    public sealed class ComputeBuffer : IDisposable
    {
        readonly BufferBytes m_b;
        public ComputeBuffer(int count, int stride) : this(count, stride, ComputeBufferType.Default) { }
        public ComputeBuffer(int count, int stride, ComputeBufferType type) : this(count, stride, type, ComputeBufferMode.Immutable) { }
        public ComputeBuffer(int count, int stride, ComputeBufferType type, ComputeBufferMode usage) { m_b = new BufferBytes(count, stride); bufferType = type; }

        public int count { get { return m_b.count; } }
        public ComputeBufferType bufferType { get; }
        public void Release() { m_b.data = null; }
        public void Dispose() { Release(); }
        public void SetData<T>(T[] data) where T : struct { m_b.Set(data, 0, 0, data.Length); }
        public void SetData<T>(T[] data, int managedBufferStartIndex, int computeBufferStartIndex, int count) where T : struct { m_b.Set(data, managedBufferStartIndex, computeBufferStartIndex, count); }
        public void SetData<T>(List<T> data, int managedBufferStartIndex, int computeBufferStartIndex, int count) where T : struct { m_b.Set(data.ToArray(), managedBufferStartIndex, computeBufferStartIndex, count); }
        public void GetData<T>(T[] data) where T : struct { m_b.Get(data, 0, 0, data.Length); }
    }

    public sealed class GraphicsBuffer : IDisposable
    {
        [Flags]
        public enum Target { Index = 2, Structured = 16, IndirectArguments = 256, Constant = 512 }

        readonly BufferBytes m_b;
        public GraphicsBuffer(Target target, int count, int stride) { m_b = new BufferBytes(count, stride); this.target = target; }

        public Target target { get; }
        public void Release() { m_b.data = null; }
        public void Dispose() { Release(); }
        public void SetData<T>(T[] data) where T : struct { m_b.Set(data, 0, 0, data.Length); }
        public void SetData<T>(T[] data, int managedBufferStartIndex, int graphicsBufferStartIndex, int count) where T : struct { m_b.Set(data, managedBufferStartIndex, graphicsBufferStartIndex, count); }
        public void GetData<T>(T[] data) where T : struct { m_b.Get(data, 0, 0, data.Length); }
    }

    // a compute shader asset: its kernel names (declared by the start, or added as asked) and bound values; Dispatch runs nothing
    public sealed class ComputeShader : Object
    {
        readonly List<string> m_kernels;
        readonly uint m_gx, m_gy, m_gz;
        readonly PropertyValues m_p = new PropertyValues();
        readonly HashSet<string> m_keywords = new HashSet<string>();

        ComputeShader() : this("") { }
        public ComputeShader(string name, string[] kernels = null, uint threadGroupSizeX = 64, uint threadGroupSizeY = 1, uint threadGroupSizeZ = 1)
        {
            this.name = name;
            m_kernels = new List<string>(kernels ?? new string[0]);
            m_gx = threadGroupSizeX; m_gy = threadGroupSizeY; m_gz = threadGroupSizeZ;
        }

        public int FindKernel(string name)
        {
            int i = m_kernels.IndexOf(name);
            // An unknown name is appended as a new kernel and its index is returned: with kernels
            // {"A"}, FindKernel("B") gives 1. Unity's FindKernel throws an ArgumentException for a
            // kernel the shader lacks.
            if (i < 0) { m_kernels.Add(name); i = m_kernels.Count - 1; }
            return i;
        }
        public void GetKernelThreadGroupSizes(int kernelIndex, out uint x, out uint y, out uint z)
        {
            if (kernelIndex < 0 || kernelIndex >= m_kernels.Count) throw new ArgumentException("Kernel index (" + kernelIndex + ") out of range");
            // Every kernel reports the sizes given to the constructor (64, 1, 1 by default). Unity
            // reads each kernel's own numthreads.
            x = m_gx; y = m_gy; z = m_gz;
        }
        public void Dispatch(int kernelIndex, int threadGroupsX, int threadGroupsY, int threadGroupsZ)
        {
            if (kernelIndex < 0 || kernelIndex >= m_kernels.Count) throw new ArgumentException("Kernel index (" + kernelIndex + ") out of range");
        }

        public void SetInt(string name, int val) { m_p.SetInt(name, val); }
        public void SetInt(int nameID, int val) { m_p.SetInt(nameID, val); }
        public void SetVector(int nameID, Vector4 val) { m_p.SetVector(nameID, val); }
        /// <summary>
        /// The kernel index is ignored, so all kernels share one table of bound values. Unity binds
        /// the buffer to the given kernel only.
        /// </summary>
        public void SetBuffer(int kernelIndex, string name, ComputeBuffer buffer) { m_p.SetBuffer(name, buffer); }
        public void SetBuffer(int kernelIndex, int nameID, ComputeBuffer buffer) { m_p.SetBuffer(nameID, buffer); }
        public void SetBuffer(int kernelIndex, int nameID, GraphicsBuffer buffer) { m_p.SetBuffer(nameID, buffer); }
    }


    public static class Graphics
    {
        // Stand-in-only: the meshes drawn by DrawMesh/DrawMeshInstanced during the frame being run (or the last one run,
        // between frames), each with its material and number of copies; the start's `screen` lists them.
        public static List<(Mesh mesh, Material material, int count)> FrameDraws
        {
            get { lock (s_draws) { Roll(); return new List<(Mesh, Material, int)>(s_draws); } }
        }
        static readonly List<(Mesh, Material, int)> s_draws = new List<(Mesh, Material, int)>();
        static int s_drawFrame = -1;
        /// <summary>
        /// The list is emptied lazily: the first Record or FrameDraws read that sees a new
        /// Time.frameCount clears it, so the last frame's draws stay readable between frames.
        /// </summary>
        static void Roll()
        {
            if (s_drawFrame == Time.frameCount) return;
            s_draws.Clear();
            s_drawFrame = Time.frameCount;
        }
        static void Record(Mesh mesh, Material material, int count)
        {
            if (mesh == null || count <= 0) return;
            lock (s_draws) { Roll(); s_draws.Add((mesh, material, count)); }
        }

        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera = null, int submeshIndex = 0, MaterialPropertyBlock properties = null, bool castShadows = true, bool receiveShadows = true, bool useLightProbes = true) { Record(mesh, material, 1); }
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex, MaterialPropertyBlock properties, ShadowCastingMode castShadows, bool receiveShadows = true, Transform probeAnchor = null, bool useLightProbes = true) { Record(mesh, material, 1); }
        public static void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, Matrix4x4[] matrices, int count = -1, MaterialPropertyBlock properties = null, ShadowCastingMode castShadows = ShadowCastingMode.On, bool receiveShadows = true, int layer = 0, Camera camera = null, LightProbeUsage lightProbeUsage = LightProbeUsage.BlendProbes)
        {
            if (count > 1023) throw new ArgumentOutOfRangeException(nameof(count), "Count must be in the range of 0 to 1023.");
            Record(mesh, material, count < 0 ? matrices.Length : count);
        }
        public static void DrawMeshInstancedIndirect(Mesh mesh, int submeshIndex, Material material, Bounds bounds, ComputeBuffer bufferWithArgs, int argsOffset = 0, MaterialPropertyBlock properties = null, ShadowCastingMode castShadows = ShadowCastingMode.On, bool receiveShadows = true, int layer = 0, Camera camera = null, LightProbeUsage lightProbeUsage = LightProbeUsage.BlendProbes) { }
        /// <summary>
        /// Nothing in the buffer runs, so its SetGlobal* commands never reach Shader's global
        /// values. Unity executes the commands at once.
        /// </summary>
        public static void ExecuteCommandBuffer(CommandBuffer buffer) { }

        // the copies are real; a material's shader pass is not run
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (source != null && dest != null) Texture.CopyScaled(source, dest);
        }
        public static void CopyTexture(Texture src, int srcElement, int srcMip, int srcX, int srcY, int srcWidth, int srcHeight, Texture dst, int dstElement, int dstMip, int dstX, int dstY)
        {
            // Only mip 0 to mip 0 is copied and the element arguments are ignored, so other mips,
            // array slices and cubemap faces are silently skipped. Unity copies the region for
            // whichever element and mip are named.
            if (srcMip == 0 && dstMip == 0) Texture.CopyRegion(src, srcX, srcY, srcWidth, srcHeight, dst, dstX, dstY);
        }
    }

    public static class GL
    {
        public const int LINES = 1;
        public static bool sRGBWrite { get; set; }

        public static void PushMatrix() { }
        public static void PopMatrix() { }
        public static void LoadOrtho() { }
        public static void Begin(int mode) { }
        public static void End() { }
        public static void Color(Color c) { }
        public static void Vertex(Vector3 v) { }
        public static void Vertex3(float x, float y, float z) { }

        // clearing the active render texture fills its pixels
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor, float depth = 1f)
        {
            // Depth is never cleared, and with no active render texture nothing happens. Unity
            // clears the active target, which is the screen when none is set, and clears depth too
            // when clearDepth is true.
            var rt = RenderTexture.active;
            if (clearColor && rt != null)
            {
                Color32 c = backgroundColor;
                Array.Fill(rt.Pixels, c);
                rt.updateCount++;
            }
        }
    }
}

namespace UnityEngine.Rendering
{
    // commands would only draw: nothing is run; the DrawMesh calls are kept (stand-in-only `meshDraws`, until Clear,
    // with their property blocks) so that the start's `screen` can list the meshes a camera would draw
    public class CommandBuffer : IDisposable
    {
        public string name { get; set; } = "Unnamed command buffer";
        public int sizeInBytes { get; private set; }
        readonly List<(Mesh mesh, Material material, Matrix4x4 matrix, MaterialPropertyBlock properties)> m_meshDraws = new List<(Mesh, Material, Matrix4x4, MaterialPropertyBlock)>();
        public List<(Mesh mesh, Material material, Matrix4x4 matrix, MaterialPropertyBlock properties)> meshDraws { get { return new List<(Mesh, Material, Matrix4x4, MaterialPropertyBlock)>(m_meshDraws); } }

        /// <summary>
        /// Each recorded command adds a flat 16, so sizeInBytes only counts commands since Clear
        /// (three calls give 48). It is not the encoded size Unity reports.
        /// </summary>
        void Add() { sizeInBytes += 16; }
        public void Clear() { sizeInBytes = 0; m_meshDraws.Clear(); }
        public void Release() { Clear(); }
        public void Dispose() { Release(); }

        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex = 0, int shaderPass = -1, MaterialPropertyBlock properties = null) { Add(); if (mesh != null) m_meshDraws.Add((mesh, material, matrix, properties)); }
        public void DrawProceduralIndirect(GraphicsBuffer indexBuffer, Matrix4x4 matrix, Material material, int shaderPass, MeshTopology topology, GraphicsBuffer bufferWithArgs, int argsOffset = 0, MaterialPropertyBlock properties = null) { Add(); }

        public void GetTemporaryRT(int nameID, RenderTextureDescriptor desc) { Add(); }
        public void SetRenderTarget(RenderTargetBinding binding) { Add(); }

        public void SetKeyword(ref GlobalKeyword keyword, bool value) { Add(); }
        public void SetGlobalFloat(string name, float value) { Add(); }
        public void SetGlobalFloat(int nameID, float value) { Add(); }
        public void SetGlobalVector(string name, Vector4 value) { Add(); }
        public void SetGlobalVector(int nameID, Vector4 value) { Add(); }
        public void SetGlobalColor(int nameID, Color value) { Add(); }
        public void SetGlobalConstantBuffer(GraphicsBuffer buffer, int nameID, int offset, int size) { Add(); }
    }
}
