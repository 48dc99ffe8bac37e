// Stand-in for UnityEngine.Rendering's plain types: enums, SubMeshDescriptor, VertexAttributeDescriptor,
// RenderTargetIdentifier, RenderTargetBinding, GlobalKeyword, SphericalHarmonicsL2 (nine RGB coefficients, real data).
using System;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
    public enum CameraEvent
    {
        BeforeDepthTexture, AfterDepthTexture, BeforeDepthNormalsTexture, AfterDepthNormalsTexture, BeforeGBuffer, AfterGBuffer,
        BeforeLighting, AfterLighting, BeforeFinalPass, AfterFinalPass, BeforeForwardOpaque, AfterForwardOpaque,
        BeforeImageEffectsOpaque, AfterImageEffectsOpaque, BeforeSkybox, AfterSkybox, BeforeForwardAlpha, AfterForwardAlpha,
        BeforeImageEffects, AfterImageEffects, AfterEverything, BeforeReflections, AfterReflections, BeforeHaloAndLensFlares, AfterHaloAndLensFlares,
    }
    public enum LightEvent { BeforeShadowMap }
    public enum RenderBufferLoadAction { Load = 0, DontCare = 2 }
    public enum RenderBufferStoreAction { Store = 0, Resolve = 1 }
    public enum ShadowCastingMode { Off = 0, On = 1 }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1 }
    public enum ReflectionProbeUsage { Off, BlendProbes }
    public enum BuiltinRenderTextureType
    {
        PropertyName = -4, None = 0, CameraTarget = 2
    }
    public enum VertexAttribute { Position }
    public enum VertexAttributeFormat { Float32, Float16, UNorm8, SNorm8, UNorm16, SNorm16, UInt8, SInt8, UInt16, SInt16, UInt32, SInt32 }

    public struct SubMeshDescriptor
    {
        public SubMeshDescriptor(int indexStart, int indexCount, MeshTopology topology = MeshTopology.Triangles)
        {
            this.indexStart = indexStart; this.indexCount = indexCount; this.topology = topology;
            baseVertex = 0; firstVertex = 0; vertexCount = 0; bounds = new Bounds();
        }
        public Bounds bounds { get; set; }
        public MeshTopology topology { get; set; }
        public int indexStart { get; set; }
        public int indexCount { get; set; }
        public int baseVertex { get; set; }
        public int firstVertex { get; set; }
        public int vertexCount { get; set; }
    }

    public struct VertexAttributeDescriptor
    {
        public VertexAttributeDescriptor(VertexAttribute attribute = VertexAttribute.Position, VertexAttributeFormat format = VertexAttributeFormat.Float32, int dimension = 3, int stream = 0)
        {
            this.attribute = attribute; this.format = format; this.dimension = dimension; this.stream = stream;
        }
        public VertexAttribute attribute { get; set; }
        public VertexAttributeFormat format { get; set; }
        public int dimension { get; set; }
        public int stream { get; set; }

        internal static int FormatSize(VertexAttributeFormat f)
        {
            switch (f)
            {
                case VertexAttributeFormat.Float32: case VertexAttributeFormat.UInt32: case VertexAttributeFormat.SInt32: return 4;
                case VertexAttributeFormat.UNorm8: case VertexAttributeFormat.SNorm8: case VertexAttributeFormat.UInt8: case VertexAttributeFormat.SInt8: return 1;
                default: return 2;
            }
        }
    }

    public struct RenderTargetIdentifier
    {
        public readonly BuiltinRenderTextureType type;
        public readonly int nameID;
        public readonly Texture texture;

        public RenderTargetIdentifier(BuiltinRenderTextureType type) { this.type = type; nameID = -1; texture = null; }
        public RenderTargetIdentifier(int nameID) { type = BuiltinRenderTextureType.PropertyName; this.nameID = nameID; texture = null; }

        public static implicit operator RenderTargetIdentifier(BuiltinRenderTextureType type) { return new RenderTargetIdentifier(type); }
        public static implicit operator RenderTargetIdentifier(int nameID) { return new RenderTargetIdentifier(nameID); }
    }

    public struct GlobalKeyword
    {
        public readonly string name;
        public GlobalKeyword(string name) { this.name = name; }
        public static GlobalKeyword Create(string name) { return new GlobalKeyword(name); }
        public override string ToString() { return name; }
    }

    // nine RGB spherical-harmonics coefficients, indexed [rgb, coefficient]
    public struct SphericalHarmonicsL2 : IEquatable<SphericalHarmonicsL2>
    {
        float[] m_c;
        float[] C { get { return m_c ?? (m_c = new float[27]); } }

        /// <summary>
        /// This stub does no range check. With no data set, any index reads 0. Otherwise an
        /// out-of-range coefficient lands in another colour's slot: rgb 0 with coefficient 10 reads
        /// rgb 1, coefficient 1, since 0*9+10 = 1*9+1. Unity throws IndexOutOfRangeException for
        /// rgb outside 0–2 or coefficient outside 0–8.
        /// </summary>
        public float this[int rgb, int coefficient]
        {
            get { return m_c == null ? 0f : m_c[rgb * 9 + coefficient]; }
            set { var c = (float[])C.Clone(); c[rgb * 9 + coefficient] = value; m_c = c; }
        }
        public static SphericalHarmonicsL2 operator *(SphericalHarmonicsL2 lhs, float rhs)
        {
            var r = new SphericalHarmonicsL2();
            for (int i = 0; i < 27; i++) r.C[i] = lhs.m_c == null ? 0f : lhs.m_c[i] * rhs;
            return r;
        }
        public bool Equals(SphericalHarmonicsL2 other)
        {
            for (int i = 0; i < 27; i++) if (this[i / 9, i % 9] != other[i / 9, i % 9]) return false;
            return true;
        }
        public override bool Equals(object obj) { return obj is SphericalHarmonicsL2 o && Equals(o); }
        /// <summary>
        /// Every value hashes to 0 in this stub, so equal values still hash alike. Unity hashes the
        /// coefficients.
        /// </summary>
        public override int GetHashCode() { return 0; }
    }
}

namespace UnityEngine
{
    using UnityEngine.Rendering;

    public struct RenderTargetBinding
    {
        public RenderTargetIdentifier[] colorRenderTargets { get; set; }
        public RenderTargetIdentifier depthRenderTarget { get; set; }
        public RenderBufferLoadAction[] colorLoadActions { get; set; }
        public RenderBufferStoreAction[] colorStoreActions { get; set; }
        public RenderBufferLoadAction depthLoadAction { get; set; }
        public RenderBufferStoreAction depthStoreAction { get; set; }

        public RenderTargetBinding(RenderTargetIdentifier[] colorRenderTargets, RenderBufferLoadAction[] colorLoadActions,
            RenderBufferStoreAction[] colorStoreActions, RenderTargetIdentifier depthRenderTarget,
            RenderBufferLoadAction depthLoadAction, RenderBufferStoreAction depthStoreAction)
        {
            this.colorRenderTargets = colorRenderTargets; this.colorLoadActions = colorLoadActions; this.colorStoreActions = colorStoreActions;
            this.depthRenderTarget = depthRenderTarget; this.depthLoadAction = depthLoadAction; this.depthStoreAction = depthStoreAction;
        }
    }
}
