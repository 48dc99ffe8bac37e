// Stand-in for RhinoCommon's Rhino.Render: RenderMaterial (a material's render content, with its child textures by
// slot), RenderTexture (here: a bitmap texture holding its pixels) and its TextureEvaluator, and
// Rhino.Runtime.InteropWrappers.SimpleArrayByte, with RhinoCommon's documented semantics.
using System;
using System.Collections.Generic;
using Rhino.Runtime.InteropWrappers;

namespace Rhino.Render
{
    public abstract class RenderContent
    {
        readonly Dictionary<string, RenderContent> children = new Dictionary<string, RenderContent>();

        public bool SetChild(RenderContent renderContent, string childSlotName)
        {
            children[childSlotName] = renderContent;
            return true;
        }

        public RenderContent FindChild(string childSlotName) => children.TryGetValue(childSlotName, out var c) ? c : null;
    }

    public class RenderMaterial : RenderContent
    {
        public enum StandardChildSlots { None = 0, Diffuse = 1, Transparency = 2, Bump = 3, Environment = 4 }

        /// <summary>The child slot name of a standard slot: Rhino's basic material keeps its diffuse texture in "bitmap-texture".</summary>
        public string TextureChildSlotName(StandardChildSlots slot)
        {
            switch (slot)
            {
                case StandardChildSlots.Diffuse: return "bitmap-texture";
                case StandardChildSlots.Transparency: return "transparency-texture";
                case StandardChildSlots.Bump: return "bump-texture";
                case StandardChildSlots.Environment: return "environment-texture";
                default: return "";
            }
        }

        public RenderTexture GetTextureFromUsage(StandardChildSlots slot) => FindChild(TextureChildSlotName(slot)) as RenderTexture;
    }

    public class RenderTexture : RenderContent
    {
        [Flags]
        public enum TextureEvaluatorFlags { Normal = 0, DisableFiltering = 1, DisableLocalMapping = 2, DisableAdjustment = 4, DisableProjectionChange = 8 }

        internal readonly int width, height;
        internal readonly byte[] rgba;

        /// <summary>Stands in for a bitmap texture: 'rgba' is width x height pixels of 4 bytes (R, G, B, A), top row first.</summary>
        public RenderTexture(int width, int height, byte[] rgba)
        {
            if (width <= 0 || height <= 0 || rgba.Length != width * height * 4)
                throw new ArgumentException($"{rgba.Length} bytes for a {width}x{height} RGBA image");
            this.width = width;
            this.height = height;
            this.rgba = rgba;
        }

        /// <summary>The texture's size in pixels; w is 1 for a flat image.</summary>
        public void PixelSize(out int u, out int v, out int w)
        {
            u = width;
            v = height;
            w = 1;
        }

        public TextureEvaluator CreateEvaluator(TextureEvaluatorFlags evaluatorFlags) => new TextureEvaluator(this);
    }

    public class TextureEvaluator : IDisposable
    {
        readonly RenderTexture texture;
        internal TextureEvaluator(RenderTexture texture) { this.texture = texture; }

        /// <summary>
        /// The texture sampled (nearest pixel) at width x height points covering (u, v) in [0, 1]: RGBA bytes,
        /// bottom row (v = 0) first.
        /// </summary>
        public SimpleArrayByte WriteToByteArray(int width, int height)
        {
            var result = new byte[width * height * 4];
            for (int y = 0; y < height; y++)
            {
                int src_row = texture.height - 1 - Math.Min((int)((y + 0.5) * texture.height / height), texture.height - 1);
                for (int x = 0; x < width; x++)
                {
                    int src_col = Math.Min((int)((x + 0.5) * texture.width / width), texture.width - 1);
                    Buffer.BlockCopy(texture.rgba, (src_row * texture.width + src_col) * 4, result, (y * width + x) * 4, 4);
                }
            }
            return new SimpleArrayByte(result);
        }

        public void Dispose() { }
    }
}

namespace Rhino.Runtime.InteropWrappers
{
    /// <summary>A byte array handed out by Rhino; ToArray copies it out, Dispose releases it.</summary>
    public class SimpleArrayByte : IDisposable
    {
        byte[] data;
        public SimpleArrayByte(IEnumerable<byte> values) { data = new List<byte>(values).ToArray(); }
        public byte[] ToArray() => (byte[])data.Clone();
        public void Dispose() { data = Array.Empty<byte>(); }
    }
}
