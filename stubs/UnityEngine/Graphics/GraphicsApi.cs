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
    public enum ComputeBufferType { Default = 0, Raw = 1, Append = 2, Counter = 4, Constant = 8, Structured = 16, DrawIndirect = 256, IndirectArguments = 256 }
    public enum ComputeBufferMode { Immutable = 0, Dynamic = 1, SubUpdates = 3 }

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
        public int stride { get { return m_b.stride; } }
        public string name { get; set; }
        public ComputeBufferType bufferType { get; }
        public bool IsValid() { return m_b.data != null; }
        public void Release() { m_b.data = null; }
        public void Dispose() { Release(); }
        public void SetData<T>(T[] data) where T : struct { m_b.Set(data, 0, 0, data.Length); }
        public void SetData<T>(List<T> data) where T : struct { m_b.Set(data.ToArray(), 0, 0, data.Count); }
        public void SetData<T>(T[] data, int managedBufferStartIndex, int computeBufferStartIndex, int count) where T : struct { m_b.Set(data, managedBufferStartIndex, computeBufferStartIndex, count); }
        public void SetData<T>(List<T> data, int managedBufferStartIndex, int computeBufferStartIndex, int count) where T : struct { m_b.Set(data.ToArray(), managedBufferStartIndex, computeBufferStartIndex, count); }
        public void GetData<T>(T[] data) where T : struct { m_b.Get(data, 0, 0, data.Length); }
        public void GetData<T>(T[] data, int managedBufferStartIndex, int computeBufferStartIndex, int count) where T : struct { m_b.Get(data, managedBufferStartIndex, computeBufferStartIndex, count); }
        public void SetCounterValue(uint counterValue) { }
        public static void CopyCount(ComputeBuffer src, ComputeBuffer dst, int dstOffsetBytes) { }
        public IntPtr GetNativeBufferPtr() { return IntPtr.Zero; }
    }

    public sealed class GraphicsBuffer : IDisposable
    {
        [Flags]
        public enum Target { Vertex = 1, Index = 2, CopySource = 4, CopyDestination = 8, Structured = 16, Raw = 32, Append = 64, Counter = 128, IndirectArguments = 256, Constant = 512 }
        [Flags]
        public enum UsageFlags { None = 0, LockBufferForWrite = 1 }

        readonly BufferBytes m_b;
        public GraphicsBuffer(Target target, int count, int stride) { m_b = new BufferBytes(count, stride); this.target = target; }
        public GraphicsBuffer(Target target, UsageFlags usageFlags, int count, int stride) : this(target, count, stride) { }

        public Target target { get; }
        public int count { get { return m_b.count; } }
        public int stride { get { return m_b.stride; } }
        public string name { get; set; }
        public bool IsValid() { return m_b.data != null; }
        public void Release() { m_b.data = null; }
        public void Dispose() { Release(); }
        public void SetData<T>(T[] data) where T : struct { m_b.Set(data, 0, 0, data.Length); }
        public void SetData<T>(List<T> data) where T : struct { m_b.Set(data.ToArray(), 0, 0, data.Count); }
        public void SetData<T>(T[] data, int managedBufferStartIndex, int graphicsBufferStartIndex, int count) where T : struct { m_b.Set(data, managedBufferStartIndex, graphicsBufferStartIndex, count); }
        public void SetData<T>(List<T> data, int managedBufferStartIndex, int graphicsBufferStartIndex, int count) where T : struct { m_b.Set(data.ToArray(), managedBufferStartIndex, graphicsBufferStartIndex, count); }
        public void GetData<T>(T[] data) where T : struct { m_b.Get(data, 0, 0, data.Length); }
        public void GetData<T>(T[] data, int managedBufferStartIndex, int computeBufferStartIndex, int count) where T : struct { m_b.Get(data, managedBufferStartIndex, computeBufferStartIndex, count); }
        public void SetCounterValue(uint counterValue) { }
        public IntPtr GetNativeBufferPtr() { return IntPtr.Zero; }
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
            if (i < 0) { m_kernels.Add(name); i = m_kernels.Count - 1; }
            return i;
        }
        public bool HasKernel(string name) { return m_kernels.Contains(name); }
        public void GetKernelThreadGroupSizes(int kernelIndex, out uint x, out uint y, out uint z)
        {
            if (kernelIndex < 0 || kernelIndex >= m_kernels.Count) throw new ArgumentException("Kernel index (" + kernelIndex + ") out of range");
            x = m_gx; y = m_gy; z = m_gz;
        }
        public void Dispatch(int kernelIndex, int threadGroupsX, int threadGroupsY, int threadGroupsZ)
        {
            if (kernelIndex < 0 || kernelIndex >= m_kernels.Count) throw new ArgumentException("Kernel index (" + kernelIndex + ") out of range");
        }
        public void DispatchIndirect(int kernelIndex, ComputeBuffer argsBuffer, uint argsOffset = 0) { }
        public void DispatchIndirect(int kernelIndex, GraphicsBuffer argsBuffer, uint argsOffset = 0) { }

        public void SetInt(string name, int val) { m_p.SetInt(name, val); }
        public void SetInt(int nameID, int val) { m_p.SetInt(nameID, val); }
        public void SetInts(string name, params int[] values) { m_p.Set(Shader.PropertyToID(name), values.Clone()); }
        public void SetBool(string name, bool val) { m_p.SetInt(name, val ? 1 : 0); }
        public void SetBool(int nameID, bool val) { m_p.SetInt(nameID, val ? 1 : 0); }
        public void SetFloat(string name, float val) { m_p.SetFloat(name, val); }
        public void SetFloat(int nameID, float val) { m_p.SetFloat(nameID, val); }
        public void SetFloats(string name, params float[] values) { m_p.SetFloatArray(name, values); }
        public void SetVector(string name, Vector4 val) { m_p.SetVector(name, val); }
        public void SetVector(int nameID, Vector4 val) { m_p.SetVector(nameID, val); }
        public void SetVectorArray(string name, Vector4[] values) { m_p.SetVectorArray(name, values); }
        public void SetMatrix(string name, Matrix4x4 val) { m_p.SetMatrix(name, val); }
        public void SetMatrix(int nameID, Matrix4x4 val) { m_p.SetMatrix(nameID, val); }
        public void SetTexture(int kernelIndex, string name, Texture texture) { m_p.SetTexture(name, texture); }
        public void SetTexture(int kernelIndex, int nameID, Texture texture) { m_p.SetTexture(nameID, texture); }
        public void SetBuffer(int kernelIndex, string name, ComputeBuffer buffer) { m_p.SetBuffer(name, buffer); }
        public void SetBuffer(int kernelIndex, int nameID, ComputeBuffer buffer) { m_p.SetBuffer(nameID, buffer); }
        public void SetBuffer(int kernelIndex, string name, GraphicsBuffer buffer) { m_p.SetBuffer(name, buffer); }
        public void SetBuffer(int kernelIndex, int nameID, GraphicsBuffer buffer) { m_p.SetBuffer(nameID, buffer); }
        public void SetConstantBuffer(int nameID, ComputeBuffer buffer, int offset, int size) { m_p.SetConstantBuffer(nameID, buffer, offset, size); }
        public void SetConstantBuffer(int nameID, GraphicsBuffer buffer, int offset, int size) { m_p.SetConstantBuffer(nameID, buffer, offset, size); }
        public void EnableKeyword(string keyword) { m_keywords.Add(keyword); }
        public void DisableKeyword(string keyword) { m_keywords.Remove(keyword); }
        public bool IsKeywordEnabled(string keyword) { return m_keywords.Contains(keyword); }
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

        public static void DrawMesh(Mesh mesh, Vector3 position, Quaternion rotation, Material material, int layer, Camera camera = null, int submeshIndex = 0, MaterialPropertyBlock properties = null, bool castShadows = true, bool receiveShadows = true, bool useLightProbes = true) { Record(mesh, material, 1); }
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera = null, int submeshIndex = 0, MaterialPropertyBlock properties = null, bool castShadows = true, bool receiveShadows = true, bool useLightProbes = true) { Record(mesh, material, 1); }
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex, MaterialPropertyBlock properties, ShadowCastingMode castShadows, bool receiveShadows = true, Transform probeAnchor = null, bool useLightProbes = true) { Record(mesh, material, 1); }
        public static void DrawMesh(Mesh mesh, Vector3 position, Quaternion rotation, Material material, int layer, Camera camera, int submeshIndex, MaterialPropertyBlock properties, ShadowCastingMode castShadows, bool receiveShadows = true, Transform probeAnchor = null, bool useLightProbes = true) { Record(mesh, material, 1); }
        public static void DrawMeshNow(Mesh mesh, Matrix4x4 matrix, int materialIndex = -1) { }
        public static void DrawMeshNow(Mesh mesh, Vector3 position, Quaternion rotation, int materialIndex = -1) { }
        public static void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, Matrix4x4[] matrices, int count = -1, MaterialPropertyBlock properties = null, ShadowCastingMode castShadows = ShadowCastingMode.On, bool receiveShadows = true, int layer = 0, Camera camera = null, LightProbeUsage lightProbeUsage = LightProbeUsage.BlendProbes)
        {
            if (count > 1023) throw new ArgumentOutOfRangeException(nameof(count), "Count must be in the range of 0 to 1023.");
            Record(mesh, material, count < 0 ? matrices.Length : count);
        }
        public static void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, List<Matrix4x4> matrices, MaterialPropertyBlock properties = null, ShadowCastingMode castShadows = ShadowCastingMode.On, bool receiveShadows = true, int layer = 0, Camera camera = null, LightProbeUsage lightProbeUsage = LightProbeUsage.BlendProbes) { Record(mesh, material, matrices.Count); }
        public static void DrawMeshInstancedIndirect(Mesh mesh, int submeshIndex, Material material, Bounds bounds, ComputeBuffer bufferWithArgs, int argsOffset = 0, MaterialPropertyBlock properties = null, ShadowCastingMode castShadows = ShadowCastingMode.On, bool receiveShadows = true, int layer = 0, Camera camera = null, LightProbeUsage lightProbeUsage = LightProbeUsage.BlendProbes) { }
        public static void DrawMeshInstancedIndirect(Mesh mesh, int submeshIndex, Material material, Bounds bounds, GraphicsBuffer bufferWithArgs, int argsOffset = 0, MaterialPropertyBlock properties = null, ShadowCastingMode castShadows = ShadowCastingMode.On, bool receiveShadows = true, int layer = 0, Camera camera = null, LightProbeUsage lightProbeUsage = LightProbeUsage.BlendProbes) { }
        public static void DrawProcedural(Material material, Bounds bounds, MeshTopology topology, int vertexCount, int instanceCount = 1, Camera camera = null, MaterialPropertyBlock properties = null, ShadowCastingMode castShadows = ShadowCastingMode.On, bool receiveShadows = true, int layer = 0) { }
        public static void DrawProceduralIndirect(Material material, Bounds bounds, MeshTopology topology, ComputeBuffer bufferWithArgs, int argsOffset = 0, Camera camera = null, MaterialPropertyBlock properties = null, ShadowCastingMode castShadows = ShadowCastingMode.On, bool receiveShadows = true, int layer = 0) { }
        public static void DrawProceduralNow(MeshTopology topology, int vertexCount, int instanceCount = 1) { }
        public static void DrawTexture(Rect screenRect, Texture texture, Material mat = null, int pass = -1) { }
        public static void ExecuteCommandBuffer(CommandBuffer buffer) { }
        public static void ClearRandomWriteTargets() { }
        public static void SetRandomWriteTarget(int index, ComputeBuffer uav, bool preserveCounterValue = false) { }
        public static void SetRenderTarget(RenderTexture rt) { RenderTexture.active = rt; }

        // the copies are real; a material's shader pass is not run
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (source != null && dest != null) Texture.CopyScaled(source, dest);
        }
        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass = -1) { }
        public static void Blit(Texture source, Material mat, int pass = -1) { }
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset) { Blit(source, dest); }
        public static void CopyTexture(Texture src, Texture dst)
        {
            if (src.m_width != dst.m_width || src.m_height != dst.m_height) throw new ArgumentException("CopyTexture: source and destination sizes differ");
            Texture.CopyRegion(src, 0, 0, src.m_width, src.m_height, dst, 0, 0);
        }
        public static void CopyTexture(Texture src, int srcElement, int srcMip, Texture dst, int dstElement, int dstMip)
        {
            if (srcMip == 0 && dstMip == 0) CopyTexture(src, dst);
        }
        public static void CopyTexture(Texture src, int srcElement, int srcMip, int srcX, int srcY, int srcWidth, int srcHeight, Texture dst, int dstElement, int dstMip, int dstX, int dstY)
        {
            if (srcMip == 0 && dstMip == 0) Texture.CopyRegion(src, srcX, srcY, srcWidth, srcHeight, dst, dstX, dstY);
        }
    }

    public static class GL
    {
        public const int TRIANGLES = 4, TRIANGLE_STRIP = 5, QUADS = 7, LINES = 1, LINE_STRIP = 2;
        public static bool sRGBWrite { get; set; }
        public static bool invertCulling { get; set; }
        public static bool wireframe { get; set; }
        public static Matrix4x4 modelview { get; set; } = Matrix4x4.identity;

        public static void PushMatrix() { }
        public static void PopMatrix() { }
        public static void LoadOrtho() { }
        public static void LoadPixelMatrix() { }
        public static void LoadIdentity() { }
        public static void LoadProjectionMatrix(Matrix4x4 mat) { }
        public static void MultMatrix(Matrix4x4 m) { }
        public static void Begin(int mode) { }
        public static void End() { }
        public static void Color(Color c) { }
        public static void Vertex(Vector3 v) { }
        public static void Vertex3(float x, float y, float z) { }
        public static void TexCoord(Vector3 v) { }
        public static void TexCoord2(float x, float y) { }
        public static void TexCoord3(float x, float y, float z) { }
        public static void MultiTexCoord2(int unit, float x, float y) { }
        public static void Viewport(Rect pixelRect) { }
        public static void Flush() { }
        public static void InvalidateState() { }
        public static void IssuePluginEvent(IntPtr callback, int eventID) { }
        public static Matrix4x4 GetGPUProjectionMatrix(Matrix4x4 proj, bool renderIntoTexture) { return proj; }

        // clearing the active render texture fills its pixels
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor, float depth = 1f)
        {
            var rt = RenderTexture.active;
            if (clearColor && rt != null)
            {
                Color32 c = backgroundColor;
                Array.Fill(rt.Pixels, c);
                rt.updateCount++;
            }
        }
        public static void ClearWithSkybox(bool clearDepth, Camera camera) { }
    }
}

namespace UnityEngine.Rendering
{
    // commands would only draw: nothing is run; the DrawMesh calls are kept (stand-in-only `meshDraws`, until Clear)
    // so that the start's `screen` can list the meshes a camera would draw
    public class CommandBuffer : IDisposable
    {
        public string name { get; set; } = "Unnamed command buffer";
        public int sizeInBytes { get; private set; }
        readonly List<(Mesh mesh, Material material, Matrix4x4 matrix)> m_meshDraws = new List<(Mesh, Material, Matrix4x4)>();
        public List<(Mesh mesh, Material material, Matrix4x4 matrix)> meshDraws { get { return new List<(Mesh, Material, Matrix4x4)>(m_meshDraws); } }

        void Add() { sizeInBytes += 16; }
        public void Clear() { sizeInBytes = 0; m_meshDraws.Clear(); }
        public void Release() { Clear(); }
        public void Dispose() { Release(); }

        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex = 0, int shaderPass = -1, MaterialPropertyBlock properties = null) { Add(); if (mesh != null) m_meshDraws.Add((mesh, material, matrix)); }
        public void DrawRenderer(Renderer renderer, Material material, int submeshIndex = 0, int shaderPass = -1) { Add(); }
        public void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, int shaderPass, Matrix4x4[] matrices, int count = -1, MaterialPropertyBlock properties = null) { Add(); }
        public void DrawMeshInstancedIndirect(Mesh mesh, int submeshIndex, Material material, int shaderPass, ComputeBuffer bufferWithArgs, int argsOffset = 0, MaterialPropertyBlock properties = null) { Add(); }
        public void DrawMeshInstancedIndirect(Mesh mesh, int submeshIndex, Material material, int shaderPass, GraphicsBuffer bufferWithArgs, int argsOffset = 0, MaterialPropertyBlock properties = null) { Add(); }
        public void DrawProcedural(Matrix4x4 matrix, Material material, int shaderPass, MeshTopology topology, int vertexCount, int instanceCount = 1, MaterialPropertyBlock properties = null) { Add(); }
        public void DrawProcedural(GraphicsBuffer indexBuffer, Matrix4x4 matrix, Material material, int shaderPass, MeshTopology topology, int indexCount, int instanceCount = 1, MaterialPropertyBlock properties = null) { Add(); }
        public void DrawProceduralIndirect(Matrix4x4 matrix, Material material, int shaderPass, MeshTopology topology, ComputeBuffer bufferWithArgs, int argsOffset = 0, MaterialPropertyBlock properties = null) { Add(); }
        public void DrawProceduralIndirect(Matrix4x4 matrix, Material material, int shaderPass, MeshTopology topology, GraphicsBuffer bufferWithArgs, int argsOffset = 0, MaterialPropertyBlock properties = null) { Add(); }
        public void DrawProceduralIndirect(GraphicsBuffer indexBuffer, Matrix4x4 matrix, Material material, int shaderPass, MeshTopology topology, GraphicsBuffer bufferWithArgs, int argsOffset = 0, MaterialPropertyBlock properties = null) { Add(); }
        public void DrawProceduralIndirect(GraphicsBuffer indexBuffer, Matrix4x4 matrix, Material material, int shaderPass, MeshTopology topology, ComputeBuffer bufferWithArgs, int argsOffset = 0, MaterialPropertyBlock properties = null) { Add(); }
        public void DispatchCompute(ComputeShader computeShader, int kernelIndex, int threadGroupsX, int threadGroupsY, int threadGroupsZ) { Add(); }
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest) { Add(); }
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest, Material mat, int pass = -1) { Add(); }
        public void Blit(Texture source, RenderTargetIdentifier dest) { Add(); }
        public void Blit(Texture source, RenderTargetIdentifier dest, Material mat, int pass = -1) { Add(); }
        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor, float depth = 1f) { Add(); }

        public void GetTemporaryRT(int nameID, RenderTextureDescriptor desc) { Add(); }
        public void GetTemporaryRT(int nameID, RenderTextureDescriptor desc, FilterMode filter) { Add(); }
        public void GetTemporaryRT(int nameID, int width, int height, int depthBuffer = 0, FilterMode filter = FilterMode.Point, RenderTextureFormat format = RenderTextureFormat.Default) { Add(); }
        public void ReleaseTemporaryRT(int nameID) { Add(); }
        public void SetRenderTarget(RenderTargetIdentifier rt) { Add(); }
        public void SetRenderTarget(RenderTargetIdentifier rt, RenderBufferLoadAction loadAction, RenderBufferStoreAction storeAction) { Add(); }
        public void SetRenderTarget(RenderTargetIdentifier color, RenderTargetIdentifier depth) { Add(); }
        public void SetRenderTarget(RenderTargetIdentifier[] colors, RenderTargetIdentifier depth) { Add(); }
        public void SetRenderTarget(RenderTargetBinding binding) { Add(); }
        public void SetViewProjectionMatrices(Matrix4x4 view, Matrix4x4 proj) { Add(); }
        public void SetViewMatrix(Matrix4x4 view) { Add(); }
        public void SetProjectionMatrix(Matrix4x4 proj) { Add(); }

        public void EnableShaderKeyword(string keyword) { Add(); }
        public void DisableShaderKeyword(string keyword) { Add(); }
        public void EnableKeyword(in GlobalKeyword keyword) { Add(); }
        public void DisableKeyword(in GlobalKeyword keyword) { Add(); }
        public void SetKeyword(ref GlobalKeyword keyword, bool value) { Add(); }
        public void SetGlobalFloat(string name, float value) { Add(); }
        public void SetGlobalFloat(int nameID, float value) { Add(); }
        public void SetGlobalInt(string name, int value) { Add(); }
        public void SetGlobalInt(int nameID, int value) { Add(); }
        public void SetGlobalInteger(int nameID, int value) { Add(); }
        public void SetGlobalVector(string name, Vector4 value) { Add(); }
        public void SetGlobalVector(int nameID, Vector4 value) { Add(); }
        public void SetGlobalColor(string name, Color value) { Add(); }
        public void SetGlobalColor(int nameID, Color value) { Add(); }
        public void SetGlobalMatrix(string name, Matrix4x4 value) { Add(); }
        public void SetGlobalMatrix(int nameID, Matrix4x4 value) { Add(); }
        public void SetGlobalTexture(string name, RenderTargetIdentifier value) { Add(); }
        public void SetGlobalTexture(int nameID, RenderTargetIdentifier value) { Add(); }
        public void SetGlobalBuffer(string name, ComputeBuffer value) { Add(); }
        public void SetGlobalBuffer(int nameID, ComputeBuffer value) { Add(); }
        public void SetGlobalBuffer(int nameID, GraphicsBuffer value) { Add(); }
        public void SetGlobalVectorArray(int nameID, Vector4[] values) { Add(); }
        public void SetGlobalFloatArray(int nameID, float[] values) { Add(); }
        public void SetGlobalConstantBuffer(ComputeBuffer buffer, int nameID, int offset, int size) { Add(); }
        public void SetGlobalConstantBuffer(GraphicsBuffer buffer, int nameID, int offset, int size) { Add(); }
        public void SetGlobalConstantBuffer(GraphicsBuffer buffer, string name, int offset, int size) { Add(); }
        public void SetComputeBufferParam(ComputeShader computeShader, int kernelIndex, int nameID, ComputeBuffer buffer) { Add(); }
        public void SetComputeIntParam(ComputeShader computeShader, int nameID, int val) { Add(); }
        public void SetComputeFloatParam(ComputeShader computeShader, int nameID, float val) { Add(); }
    }
}
