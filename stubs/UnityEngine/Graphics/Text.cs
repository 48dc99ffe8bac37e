// Stand-in for UnityEngine's text engine and canvas: Font, CharacterInfo, TextGenerator, TextGenerationSettings, the
// text enums, and Canvas (+RenderMode). Fonts are engine assets that are not here, so glyph metrics follow one plain
// fixed rule (an advance of 0.5 em, 0.7 em for wide letters, line height 1.15 em); the generator measures and wraps
// text with those metrics. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum FontStyle { Normal = 0, Bold = 1, Italic = 2, BoldAndItalic = 3 }
    public enum TextAnchor { UpperLeft = 0, UpperCenter = 1, UpperRight = 2, MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5, LowerLeft = 6, LowerCenter = 7, LowerRight = 8 }
    public enum TextAlignment { Left = 0, Center = 1, Right = 2 }
    public enum HorizontalWrapMode { Wrap = 0, Overflow = 1 }
    public enum VerticalWrapMode { Truncate = 0, Overflow = 1 }

    public struct CharacterInfo
    {
        public int index;
        public int size;
        public FontStyle style;
        public int advance { get; set; }
        public int glyphWidth { get; set; }
        public int glyphHeight { get; set; }
        public int bearing { get; set; }
        public int minX { get; set; }
        public int maxX { get; set; }
        public int minY { get; set; }
        public int maxY { get; set; }
        public Vector2 uvBottomLeft { get; set; }
        public Vector2 uvBottomRight { get; set; }
        public Vector2 uvTopLeft { get; set; }
        public Vector2 uvTopRight { get; set; }
    }

    public sealed class Font : Object
    {
        public static event Action<Font> textureRebuilt;

        public Font() { name = ""; }
        public Font(string name) { this.name = name; }

        public Material material { get; set; }
        public string[] fontNames { get; set; } = new string[0];
        public bool dynamic { get { return true; } }
        public int fontSize { get { return 0; } }
        public int ascent { get { return (int)Math.Round(DefaultSize * 0.9); } }
        public int lineHeight { get { return LineHeight(DefaultSize); } }
        public CharacterInfo[] characterInfo { get; set; } = new CharacterInfo[0];
        internal const int DefaultSize = 16;

        internal static int Advance(char c, int size, FontStyle style)
        {
            if (c == '\n' || c == '\r') return 0;
            double em = "mwMW@".IndexOf(c) >= 0 || char.IsUpper(c) ? 0.7 : c == ' ' || "il.,;:!|'".IndexOf(c) >= 0 ? 0.3 : 0.5;
            if (style == FontStyle.Bold || style == FontStyle.BoldAndItalic) em *= 1.1;
            return (int)Math.Round(em * size);
        }
        internal static int LineHeight(int size) { return (int)Math.Round(size * 1.15); }

        public bool HasCharacter(char c) { return !char.IsControl(c) || c == '\n'; }
        public void RequestCharactersInTexture(string characters) { RequestCharactersInTexture(characters, 0, FontStyle.Normal); }
        public void RequestCharactersInTexture(string characters, int size) { RequestCharactersInTexture(characters, size, FontStyle.Normal); }
        public void RequestCharactersInTexture(string characters, int size, FontStyle style) { }
        public bool GetCharacterInfo(char ch, out CharacterInfo info) { return GetCharacterInfo(ch, out info, 0, FontStyle.Normal); }
        public bool GetCharacterInfo(char ch, out CharacterInfo info, int size) { return GetCharacterInfo(ch, out info, size, FontStyle.Normal); }
        public bool GetCharacterInfo(char ch, out CharacterInfo info, int size, FontStyle style)
        {
            int s = size > 0 ? size : DefaultSize;
            int adv = Advance(ch, s, style);
            info = new CharacterInfo
            {
                index = ch, size = size, style = style, advance = adv, glyphWidth = adv, glyphHeight = s,
                minX = 0, maxX = adv, minY = -(int)Math.Round(s * 0.2), maxY = (int)Math.Round(s * 0.8),
            };
            return HasCharacter(ch);
        }

        public static Font CreateDynamicFontFromOSFont(string fontname, int size) { return new Font(fontname) { fontNames = new[] { fontname } }; }
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size) { return new Font(fontnames.FirstOrDefault() ?? "") { fontNames = fontnames }; }
        public static string[] GetOSInstalledFontNames() { return new string[0]; }
        internal static void RaiseTextureRebuilt(Font f) { textureRebuilt?.Invoke(f); }
    }

    public struct TextGenerationSettings
    {
        public Font font;
        public Color color;
        public int fontSize;
        public float lineSpacing;
        public bool richText;
        public float scaleFactor;
        public FontStyle fontStyle;
        public TextAnchor textAnchor;
        public bool alignByGeometry;
        public bool resizeTextForBestFit;
        public int resizeTextMinSize;
        public int resizeTextMaxSize;
        public bool updateBounds;
        public VerticalWrapMode verticalOverflow;
        public HorizontalWrapMode horizontalOverflow;
        public Vector2 generationExtents;
        public Vector2 pivot;
        public bool generateOutOfBounds;
    }

    public struct UILineInfo { public int startCharIdx; public int height; public float topY; public float leading; }
    public struct UICharInfo { public Vector2 cursorPos; public float charWidth; }

    // lays text out in lines with the font rule above; sizes in pixels times the settings' scale factor
    public sealed class TextGenerator : IDisposable
    {
        readonly List<UILineInfo> m_lines = new List<UILineInfo>();
        readonly List<UICharInfo> m_chars = new List<UICharInfo>();

        public TextGenerator() { }
        public TextGenerator(int initialCapacity) { }

        public int lineCount { get { return m_lines.Count; } }
        public int characterCount { get { return m_chars.Count; } }
        public int characterCountVisible { get { return m_chars.Count; } }
        public int vertexCount { get { return m_chars.Count * 4; } }
        public int fontSizeUsedForBestFit { get; private set; }
        public Rect rectExtents { get; private set; }
        public IList<UILineInfo> lines { get { return m_lines; } }
        public IList<UICharInfo> characters { get { return m_chars; } }
        public void Invalidate() { m_lines.Clear(); m_chars.Clear(); }
        public void Dispose() { }

        static string Strip(string s, bool rich)
        {
            if (!rich || s.IndexOf('<') < 0) return s;
            return System.Text.RegularExpressions.Regex.Replace(s, "</?(b|i|size|color|material|quad)(=[^>]*)?>", "");
        }

        // returns the lines' widths (pixels, unscaled) after wrapping at maxWidth (<= 0: no wrapping)
        static List<float> Layout(string text, int size, FontStyle style, float maxWidth, List<UICharInfo> chars)
        {
            var widths = new List<float>();
            foreach (var para in text.Replace("\r\n", "\n").Split('\n'))
            {
                float w = 0f, lastBreakW = -1f;
                int lineStart = chars?.Count ?? 0;
                for (int i = 0; i < para.Length; i++)
                {
                    float a = Font.Advance(para[i], size, style);
                    if (maxWidth > 0f && w + a > maxWidth && w > 0f)
                    {
                        // wrap at the last space if any, else before this character
                        widths.Add(lastBreakW >= 0f ? lastBreakW : w);
                        w = lastBreakW >= 0f ? w - lastBreakW : 0f;
                        lastBreakW = -1f;
                    }
                    chars?.Add(new UICharInfo { cursorPos = new Vector2(w, -widths.Count * Font.LineHeight(size)), charWidth = a });
                    w += a;
                    if (para[i] == ' ') lastBreakW = w;
                }
                widths.Add(w);
            }
            return widths;
        }

        static int Size(TextGenerationSettings s) { return s.fontSize > 0 ? s.fontSize : s.font != null && s.font.fontSize > 0 ? s.font.fontSize : Font.DefaultSize; }
        static float Scale(TextGenerationSettings s) { return s.scaleFactor > 0f ? s.scaleFactor : 1f; }

        public float GetPreferredWidth(string str, TextGenerationSettings settings)
        {
            float sc = Scale(settings);
            var w = Layout(Strip(str ?? "", settings.richText), (int)Math.Round(Size(settings) * sc), settings.fontStyle, 0f, null);
            return w.Count == 0 ? 0f : w.Max();
        }
        public float GetPreferredHeight(string str, TextGenerationSettings settings)
        {
            float sc = Scale(settings);
            int size = (int)Math.Round(Size(settings) * sc);
            float maxW = settings.horizontalOverflow == HorizontalWrapMode.Wrap ? settings.generationExtents.x * sc : 0f;
            int n = Layout(Strip(str ?? "", settings.richText), size, settings.fontStyle, maxW, null).Count;
            float ls = settings.lineSpacing != 0f ? settings.lineSpacing : 1f;
            return n == 0 ? 0f : Font.LineHeight(size) * (1 + (n - 1) * ls);
        }
        public bool Populate(string str, TextGenerationSettings settings)
        {
            Invalidate();
            float sc = Scale(settings);
            int size = (int)Math.Round(Size(settings) * sc);
            fontSizeUsedForBestFit = size;
            float maxW = settings.horizontalOverflow == HorizontalWrapMode.Wrap ? settings.generationExtents.x * sc : 0f;
            var widths = Layout(Strip(str ?? "", settings.richText), size, settings.fontStyle, maxW, m_chars);
            int lh = Font.LineHeight(size);
            for (int i = 0; i < widths.Count; i++) m_lines.Add(new UILineInfo { height = lh, topY = -i * lh });
            rectExtents = new Rect(0f, 0f, widths.Count == 0 ? 0f : widths.Max(), widths.Count * lh);
            return true;
        }
        public bool PopulateWithErrors(string str, TextGenerationSettings settings, GameObject context) { return Populate(str, settings); }
    }

    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }
    [Flags] public enum AdditionalCanvasShaderChannels { None = 0, TexCoord1 = 1, TexCoord2 = 2, TexCoord3 = 4, Normal = 8, Tangent = 16 }

    public sealed class Canvas : Behaviour
    {
        public delegate void WillRenderCanvases();
        public static event WillRenderCanvases willRenderCanvases;

        [SerializeField] Camera m_worldCamera;

        public RenderMode renderMode { get; set; } = RenderMode.WorldSpace;
        public Camera worldCamera { get { return m_worldCamera; } set { m_worldCamera = value; } }
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public string sortingLayerName { get; set; } = "Default";
        public bool overrideSorting { get; set; }
        public bool pixelPerfect { get; set; }
        public float scaleFactor { get; set; } = 1f;
        public float referencePixelsPerUnit { get; set; } = 100f;
        public float planeDistance { get; set; } = 100f;
        public int targetDisplay { get; set; }
        public float normalizedSortingGridSize { get; set; } = 0.1f;
        public AdditionalCanvasShaderChannels additionalShaderChannels { get; set; }
        public bool isRootCanvas
        {
            get { var p = transform.parent; return p == null || p.GetComponentInParent<Canvas>() == null; }
        }
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (var t = transform.parent; t != null; t = t.parent) { var c = t.GetComponent<Canvas>(); if (c != null) root = c; }
                return root;
            }
        }
        public int renderOrder { get { return 0; } }
        public Rect pixelRect { get { return new Rect(0f, 0f, Screen.width, Screen.height); } }

        public static void ForceUpdateCanvases() { willRenderCanvases?.Invoke(); }
        public static Material GetDefaultCanvasMaterial() { return s_default ?? (s_default = new Material(Shader.Find("UI/Default")) { name = "Default UI Material" }); }
        public static Material GetETC1SupportedCanvasMaterial() { return GetDefaultCanvasMaterial(); }
        static Material s_default;
    }
}
