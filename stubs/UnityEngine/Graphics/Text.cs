// Stand-in for UnityEngine's text engine and canvas: Font, CharacterInfo, TextGenerator, TextGenerationSettings, the
// text enums, and Canvas. Fonts are engine assets that are not here, so glyph metrics follow one plain
// fixed rule (an advance of 0.5 em, 0.7 em for wide letters, line height 1.15 em); the generator measures and wraps
// text with those metrics. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum FontStyle { Normal = 0, Bold = 1, BoldAndItalic = 3 }
    public enum TextAnchor { UpperLeft = 0, UpperRight = 2, MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5 }
    public enum TextAlignment { Left = 0, Right = 2 }
    public enum HorizontalWrapMode { Wrap = 0 }
    public enum VerticalWrapMode { Truncate = 0 }

    public struct CharacterInfo
    {
        public int index;
        public int size;
        public FontStyle style;
        public int advance { get; set; }
        public int glyphWidth { get; set; }
        public int glyphHeight { get; set; }
        public int minX { get; set; }
        public int maxX { get; set; }
        public int minY { get; set; }
        public int maxY { get; set; }
    }

    public sealed class Font : Object
    {
        public Font() { name = ""; }

        /// <summary>
        /// This is always true here, whatever the font. In Unity it is true only for fonts imported
        /// as dynamic.
        /// </summary>
        public bool dynamic { get { return true; } }
        public int fontSize { get { return 0; } }
        public int ascent { get { return (int)Math.Round(DefaultSize * 0.9); } }
        public int lineHeight { get { return LineHeight(DefaultSize); } }
        internal const int DefaultSize = 16;

        internal static int Advance(char c, int size, FontStyle style)
        {
            if (c == '\n' || c == '\r') return 0;
            double em = "mwMW@".IndexOf(c) >= 0 || char.IsUpper(c) ? 0.7 : c == ' ' || "il.,;:!|'".IndexOf(c) >= 0 ? 0.3 : 0.5;
            if (style == FontStyle.Bold || style == FontStyle.BoldAndItalic) em *= 1.1;
            return (int)Math.Round(em * size);
        }
        internal static int LineHeight(int size) { return (int)Math.Round(size * 1.15); }

        /// <summary>
        /// Every non-control character, plus the newline, counts as present in this stub. Unity
        /// answers from the characters the font file actually contains.
        /// </summary>
        public bool HasCharacter(char c) { return !char.IsControl(c) || c == '\n'; }
        public void RequestCharactersInTexture(string characters, int size) { RequestCharactersInTexture(characters, size, FontStyle.Normal); }
        /// <summary>
        /// The body is empty, so nothing is rasterized, and GetCharacterInfo below answers without
        /// it. In Unity a dynamic font's GetCharacterInfo returns false for a character that was
        /// not first requested at that size and style.
        /// </summary>
        public void RequestCharactersInTexture(string characters, int size, FontStyle style) { }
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
    }

    public struct UILineInfo { public int startCharIdx; public int height; public float topY; public float leading; }
    public struct UICharInfo { public Vector2 cursorPos; public float charWidth; }

    // lays text out in lines with the font rule above; sizes in pixels times the settings' scale factor
    public sealed class TextGenerator : IDisposable
    {
        readonly List<UILineInfo> m_lines = new List<UILineInfo>();
        readonly List<UICharInfo> m_chars = new List<UICharInfo>();

        public TextGenerator() { }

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
    }

    public sealed class Canvas : Behaviour
    {
        [SerializeField] Camera m_worldCamera;

        public float scaleFactor { get; set; } = 1f;
        public float referencePixelsPerUnit { get; set; } = 100f;

        static Material s_default;
    }
}
