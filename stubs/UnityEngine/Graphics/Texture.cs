// Stand-in for UnityEngine.Texture, Texture2D, RenderTexture (+RenderTextureDescriptor), Sprite and their enums:
// textures hold RGBA32 pixels (row 0 at the bottom, as in Unity). Texture2D decodes PNG/JPG through StbImageSharp
// and encodes through StbImageWriteSharp; a render texture's pixels stay blank unless copied into (Blit, CopyTexture,
// GL.Clear), since nothing is drawn.
using System;
using System.IO;
using System.Linq;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine
{
    public enum TextureFormat
    {
        Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, BGRA32 = 14, R8 = 63
    }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
    public enum FilterMode { Point = 0, Bilinear = 1, Anisotropic = 3 }
    public enum RenderTextureFormat
    {
        ARGB32 = 0, Default = 7, RGFloat = 12
    }
    public enum RenderTextureReadWrite { Default = 0 }
    public enum TextureDimension { None = 0, Tex2D = 2 }

    public class Texture : Object
    {
        internal int m_width, m_height;
        internal Color32[] m_pixels;          // width*height, row 0 at the bottom; null = never written (blank)

        public virtual int width { get { return m_width; } set { m_width = value; } }
        public virtual int height { get { return m_height; } set { m_height = value; } }
        public TextureWrapMode wrapMode { get { return wrapModeU; } set { wrapModeU = wrapModeV = wrapModeW = value; } }
        public TextureWrapMode wrapModeU { get; set; }
        public TextureWrapMode wrapModeV { get; set; }
        public TextureWrapMode wrapModeW { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public virtual int mipmapCount { get { return 1; } }
        public uint updateCount { get; internal set; }

        internal Color32[] Pixels { get { return m_pixels ?? (m_pixels = new Color32[Math.Max(m_width * m_height, 0)]); } }
        internal void Resize0(int w, int h) { m_width = w; m_height = h; m_pixels = null; }

        internal Color32 Sample(float u, float v)
        {
            if (m_width <= 0 || m_height <= 0) return new Color32(0, 0, 0, 0);
            int x = Math.Clamp((int)(u * m_width), 0, m_width - 1), y = Math.Clamp((int)(v * m_height), 0, m_height - 1);
            return m_pixels == null ? new Color32(0, 0, 0, 0) : m_pixels[y * m_width + x];
        }

        // nearest-pixel copy of the whole source into the whole destination
        internal static void CopyScaled(Texture src, Texture dst)
        {
            var d = dst.Pixels;
            for (int y = 0; y < dst.m_height; y++)
                for (int x = 0; x < dst.m_width; x++)
                    d[y * dst.m_width + x] = src.Sample((x + 0.5f) / dst.m_width, (y + 0.5f) / dst.m_height);
            dst.updateCount++;
        }
        internal static void CopyRegion(Texture src, int srcX, int srcY, int w, int h, Texture dst, int dstX, int dstY)
        {
            if (srcX < 0 || srcY < 0 || dstX < 0 || dstY < 0 || srcX + w > src.m_width || srcY + h > src.m_height || dstX + w > dst.m_width || dstY + h > dst.m_height)
                throw new ArgumentException("CopyTexture: region out of bounds");
            var s = src.Pixels; var d = dst.Pixels;
            var tmp = new Color32[w * h];
            for (int y = 0; y < h; y++) Array.Copy(s, (srcY + y) * src.m_width + srcX, tmp, y * w, w);
            for (int y = 0; y < h; y++) Array.Copy(tmp, y * w, d, (dstY + y) * dst.m_width + dstX, w);
            dst.updateCount++;
        }
    }

    public class Texture2D : Texture
    {
        bool m_readable = true;
        bool m_mipChain;

        Texture2D() : this(1, 1) { }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        /// <summary>
        /// linear is ignored in this stub. Unity records it as whether the texture's data is in
        /// linear or sRGB colour space.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            if (width < 0 || height < 0) throw new ArgumentException("Texture2D: width and height must be positive");
            m_width = width; m_height = height; format = textureFormat; m_mipChain = mipChain;
            name = "";
        }

        public TextureFormat format { get; private set; }
        public override int width { get { return m_width; } set { throw new NotSupportedException("Texture2D.width is read-only; use Reinitialize"); } }
        public override int height { get { return m_height; } set { throw new NotSupportedException("Texture2D.height is read-only; use Reinitialize"); } }
        public override int mipmapCount { get { return m_mipChain ? 1 + (int)Math.Floor(Math.Log(Math.Max(Math.Max(m_width, m_height), 1), 2)) : 1; } }

        static Texture2D s_white, s_black, s_gray, s_red, s_normal, s_clear;
        static Texture2D Solid(ref Texture2D cache, string name, Color32 c)
        {
            if (cache == null)
            {
                var t = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = name };
                for (int i = 0; i < 16; i++) t.Pixels[i] = c;
                t.m_readable = false;
                cache = t;
            }
            return cache;
        }
        public static Texture2D whiteTexture { get { return Solid(ref s_white, "UnityWhite", new Color32(255, 255, 255, 255)); } }
        public static Texture2D grayTexture { get { return Solid(ref s_gray, "UnityGrey", new Color32(128, 128, 128, 255)); } }

        void CheckReadable()
        {
            if (!m_readable) throw new UnityException("Texture '" + name + "' is not readable, the texture memory can not be accessed from scripts.");
        }

        // ---- pixels ----
        public Color32[] GetPixels32() { return GetPixels32(0); }
        /// <summary>
        /// Levels above 0 are rebuilt from level 0 on every call by averaging 2x2 blocks with
        /// rounding, so reds 10, 11, 12 and 13 give (46+2)/4 = 12. The result therefore follows the
        /// latest pixel writes at once. In Unity the stored mip levels change only when Apply
        /// updates mipmaps.
        /// </summary>
        public Color32[] GetPixels32(int miplevel)
        {
            CheckReadable();
            if (miplevel < 0 || miplevel >= mipmapCount) throw new ArgumentException("Invalid mip level " + miplevel);
            var p = (Color32[])Pixels.Clone();
            int w = m_width, h = m_height;
            for (int l = 0; l < miplevel; l++)
            {
                int w2 = Math.Max(w / 2, 1), h2 = Math.Max(h / 2, 1);
                var q = new Color32[w2 * h2];
                for (int y = 0; y < h2; y++)
                    for (int x = 0; x < w2; x++)
                    {
                        int x0 = Math.Min(2 * x, w - 1), x1 = Math.Min(2 * x + 1, w - 1), y0 = Math.Min(2 * y, h - 1), y1 = Math.Min(2 * y + 1, h - 1);
                        Color32 a = p[y0 * w + x0], b = p[y0 * w + x1], c = p[y1 * w + x0], d = p[y1 * w + x1];
                        q[y * w2 + x] = new Color32((byte)((a.r + b.r + c.r + d.r + 2) / 4), (byte)((a.g + b.g + c.g + d.g + 2) / 4),
                                                    (byte)((a.b + b.b + c.b + d.b + 2) / 4), (byte)((a.a + b.a + c.a + d.a + 2) / 4));
                    }
                p = q; w = w2; h = h2;
            }
            return p;
        }
        public Color GetPixel(int x, int y)
        {
            CheckReadable();
            if (m_width == 0 || m_height == 0) return new Color(0, 0, 0, 0);
            x = Wrap(x, m_width, wrapModeU); y = Wrap(y, m_height, wrapModeV);
            return Pixels[y * m_width + x];
        }
        static int Wrap(int i, int n, TextureWrapMode mode)
        {
            return mode == TextureWrapMode.Repeat ? ((i % n) + n) % n : Math.Clamp(i, 0, n - 1);
        }

        public void SetPixels32(Color32[] colors) { SetPixels32(colors, 0); }
        /// <summary>
        /// Only level 0 is written here. For any other miplevel the array is checked against the
        /// level-0 size and then dropped. Unity writes the pixels of that mip level, with the array
        /// sized to that level.
        /// </summary>
        public void SetPixels32(Color32[] colors, int miplevel)
        {
            CheckReadable();
            if (colors == null || colors.Length != m_width * m_height) throw new ArgumentException("Array size must be at least width*height");
            if (miplevel == 0) m_pixels = (Color32[])colors.Clone();
        }
        public void SetPixel(int x, int y, Color color)
        {
            CheckReadable();
            if (x < 0 || y < 0 || x >= m_width || y >= m_height) return;
            Pixels[y * m_width + x] = color;
        }

        public void Apply() { Apply(true, false); }
        /// <summary>
        /// updateMipmaps is ignored because mip levels are always derived from level 0 when read.
        /// The Set calls have already stored the pixels, so this only raises updateCount and may
        /// make the texture unreadable.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            CheckReadable();
            updateCount++;
            if (makeNoLongerReadable) m_readable = false;
        }

        public bool Reinitialize(int width, int height) { return Reinitialize(width, height, format, m_mipChain); }
        public bool Reinitialize(int width, int height, TextureFormat format, bool hasMipMap)
        {
            CheckReadable();
            this.format = format; m_mipChain = hasMipMap;
            Resize0(width, height);
            return true;
        }

        // raw bytes in the texture's format (8-bit formats only)
        public void LoadRawTextureData(byte[] data)
        {
            int n = m_width * m_height, bpp = BytesPerPixel(format);
            if (bpp == 0) throw new UnityException("LoadRawTextureData: format " + format + " is not supported by this stand-in");
            if (data == null || data.Length < n * bpp) throw new UnityException("LoadRawTextureData: not enough data provided (will result in overread).");
            var p = new Color32[n];
            for (int i = 0; i < n; i++)
            {
                int k = i * bpp;
                switch (format)
                {
                    case TextureFormat.RGB24: p[i] = new Color32(data[k], data[k + 1], data[k + 2], 255); break;
                    case TextureFormat.RGBA32: p[i] = new Color32(data[k], data[k + 1], data[k + 2], data[k + 3]); break;
                    case TextureFormat.ARGB32: p[i] = new Color32(data[k + 1], data[k + 2], data[k + 3], data[k]); break;
                    case TextureFormat.BGRA32: p[i] = new Color32(data[k + 2], data[k + 1], data[k], data[k + 3]); break;
                    case TextureFormat.Alpha8: p[i] = new Color32(255, 255, 255, data[k]); break;
                    default: p[i] = new Color32(data[k], 0, 0, 255); break;   // R8
                }
            }
            m_pixels = p;
        }
        static int BytesPerPixel(TextureFormat f)
        {
            switch (f)
            {
                case TextureFormat.RGB24: return 3;
                case TextureFormat.RGBA32: case TextureFormat.ARGB32: case TextureFormat.BGRA32: return 4;
                case TextureFormat.Alpha8: case TextureFormat.R8: return 1;
                default: return 0;
            }
        }

        // reads from RenderTexture.active (blank unless something was copied into it)
        public void ReadPixels(Rect source, int destX, int destY) { ReadPixels(source, destX, destY, true); }
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            CheckReadable();
            var src = RenderTexture.active;
            if (src == null) throw new UnityException("ReadPixels: no active render texture (the screen is not drawn by this stand-in)");
            int w = (int)source.width, h = (int)source.height;
            int sx = (int)source.x, sy = (int)source.y;
            w = Math.Min(w, Math.Min(src.m_width - sx, m_width - destX)); h = Math.Min(h, Math.Min(src.m_height - sy, m_height - destY));
            if (w > 0 && h > 0) CopyRegion(src, sx, sy, w, h, this, destX, destY);
        }

        // ---- PNG/JPG (ImageConversion) ----
        public bool LoadImage(byte[] data) { return LoadImage(data, false); }
        public bool LoadImage(byte[] data, bool markNonReadable)
        {
            if (data == null || data.Length == 0) return false;
            StbImageSharp.ImageResult img;
            try { img = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            if (img == null || img.Width <= 0 || img.Height <= 0) return false;
            m_width = img.Width; m_height = img.Height;
            format = img.SourceComp == StbImageSharp.ColorComponents.RedGreenBlue || img.SourceComp == StbImageSharp.ColorComponents.Grey
                ? TextureFormat.RGB24 : TextureFormat.RGBA32;
            var p = new Color32[m_width * m_height];
            for (int y = 0; y < m_height; y++)
                for (int x = 0; x < m_width; x++)
                {
                    int k = ((m_height - 1 - y) * m_width + x) * 4;     // files are top row first
                    p[y * m_width + x] = new Color32(img.Data[k], img.Data[k + 1], img.Data[k + 2], img.Data[k + 3]);
                }
            m_pixels = p;
            m_readable = !markNonReadable;
            updateCount++;
            return true;
        }

        byte[] TopDownBytes(bool alpha)
        {
            int c = alpha ? 4 : 3;
            var b = new byte[m_width * m_height * c];
            var px = Pixels;
            for (int y = 0; y < m_height; y++)
                for (int x = 0; x < m_width; x++)
                {
                    var p = px[(m_height - 1 - y) * m_width + x];
                    int k = (y * m_width + x) * c;
                    b[k] = p.r; b[k + 1] = p.g; b[k + 2] = p.b;
                    if (alpha) b[k + 3] = p.a;
                }
            return b;
        }

        public byte[] EncodeToJPG(int quality)
        {
            CheckReadable();
            using (var ms = new MemoryStream())
            {
                new StbImageWriteSharp.ImageWriter().WriteJpg(TopDownBytes(false), m_width, m_height,
                    StbImageWriteSharp.ColorComponents.RedGreenBlue, ms, Math.Clamp(quality, 1, 100));
                return ms.ToArray();
            }
        }
    }

    public struct RenderTextureDescriptor
    {
        public RenderTextureDescriptor(int width, int height) : this(width, height, RenderTextureFormat.Default, 0) { }
        public RenderTextureDescriptor(int width, int height, RenderTextureFormat colorFormat, int depthBufferBits) : this()
        {
            this.width = width; this.height = height; this.colorFormat = colorFormat; depthBufferBits_ = depthBufferBits;
            msaaSamples = 1; volumeDepth = 1; mipCount = -1; dimension = TextureDimension.Tex2D; sRGB = true;
        }
        public RenderTextureDescriptor(int width, int height, GraphicsFormat colorFormat, int depthBufferBits)
            : this(width, height, RenderTextureFormat.Default, depthBufferBits) { graphicsFormat = colorFormat; }

        int depthBufferBits_;
        public int width { get; set; }
        public int height { get; set; }
        public int msaaSamples { get; set; }
        public int volumeDepth { get; set; }
        public int mipCount { get; set; }
        public RenderTextureFormat colorFormat { get; set; }
        public GraphicsFormat graphicsFormat { get; set; }
        public TextureDimension dimension { get; set; }
        public bool sRGB { get; set; }
        public bool bindMS { get; set; }
    }

    public class RenderTexture : Texture
    {
        RenderTextureDescriptor m_desc;
        bool m_created;

        RenderTexture() : this(1, 1, 0) { }
        public RenderTexture(int width, int height, int depth) : this(new RenderTextureDescriptor(width, height, RenderTextureFormat.Default, depth)) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(new RenderTextureDescriptor(width, height, format, depth)) { }
        public RenderTexture(RenderTexture textureToCopy) : this(textureToCopy.descriptor) { }
        public RenderTexture(RenderTextureDescriptor desc)
        {
            m_desc = desc;
            m_width = desc.width; m_height = desc.height;
            name = "";
        }

        public override int width { get { return m_width; } set { m_width = value; m_desc.width = value; m_pixels = null; } }
        public override int height { get { return m_height; } set { m_height = value; m_desc.height = value; m_pixels = null; } }
        public RenderTextureDescriptor descriptor { get { var d = m_desc; d.width = m_width; d.height = m_height; return d; } set { m_desc = value; Resize0(value.width, value.height); } }

        public static RenderTexture active { get; set; }

        public bool Create() { m_created = true; return true; }
        public void Release() { m_created = false; m_pixels = null; }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer) { return GetTemporary(width, height, depthBuffer, RenderTextureFormat.Default); }
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) { return GetTemporary(width, height, depthBuffer, format, RenderTextureReadWrite.Default); }
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite, int antiAliasing = 1)
        {
            var d = new RenderTextureDescriptor(width, height, format, depthBuffer) { msaaSamples = antiAliasing };
            return GetTemporary(d);
        }
        /// <summary>
        /// Each call makes a new texture, and ReleaseTemporary only releases it. Unity keeps a pool
        /// and hands back a released temporary texture whose descriptor matches.
        /// </summary>
        public static RenderTexture GetTemporary(RenderTextureDescriptor desc) { var rt = new RenderTexture(desc) { name = "TempBuffer" }; rt.Create(); return rt; }
        public static void ReleaseTemporary(RenderTexture temp) { if (temp != null) temp.Release(); }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) { return Create(texture, rect, pivot, 100f); }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            return new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit, name = texture != null ? texture.name : "" };
        }
    }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat
    {
        None = 0, R32_SFloat = 49
    }
}
