// Stand-in for UnityEngine.UI.Text: the text and its font settings; preferred size measured by the font's
// TextGenerator (as Unity's layout does). Nothing is drawn.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Text : MaskableGraphic, ILayoutElement
    {
        [SerializeField] Font m_Font;
        [SerializeField] protected string m_Text = string.Empty;
        [SerializeField] int m_FontSize = 14;
        [SerializeField] FontStyle m_FontStyle = FontStyle.Normal;
        [SerializeField] bool m_BestFit;
        [SerializeField] int m_MinSize = 10;
        [SerializeField] int m_MaxSize = 40;
        [SerializeField] TextAnchor m_Alignment = TextAnchor.UpperLeft;
        [SerializeField] bool m_AlignByGeometry;
        [SerializeField] bool m_RichText = true;
        [SerializeField] HorizontalWrapMode m_HorizontalOverflow = HorizontalWrapMode.Wrap;
        [SerializeField] VerticalWrapMode m_VerticalOverflow = VerticalWrapMode.Truncate;
        [SerializeField] float m_LineSpacing = 1f;
        [System.NonSerialized] TextGenerator m_TextCache, m_TextCacheForLayout;

        public TextGenerator cachedTextGeneratorForLayout { get { return m_TextCacheForLayout ?? (m_TextCacheForLayout = new TextGenerator()); } }

        public virtual string text
        {
            get { return m_Text; }
            set
            {
                if (string.IsNullOrEmpty(value))
                {
                    if (string.IsNullOrEmpty(m_Text)) return;
                    m_Text = "";
                    SetVerticesDirty();
                }
                else if (m_Text != value)
                {
                    m_Text = value;
                    SetVerticesDirty();
                    SetLayoutDirty();
                }
            }
        }

        /// <summary>
        /// Unity also registers the text with its font-rebuild tracker here, so a rebuild of a
        /// dynamic font's atlas re-dirties it, but this stub does not.
        /// </summary>
        public Font font { get { return m_Font; } set { if (m_Font == value) return; m_Font = value; SetAllDirty(); } }
        public int fontSize { get { return m_FontSize; } set { if (m_FontSize == value) return; m_FontSize = value; SetVerticesDirty(); SetLayoutDirty(); } }
        /// <summary>
        /// These two setters mark vertices and layout dirty even when the value is unchanged, while
        /// Unity's return early on an equal value.
        /// </summary>
        public TextAnchor alignment { get { return m_Alignment; } set { m_Alignment = value; SetVerticesDirty(); SetLayoutDirty(); } }
        public bool supportRichText { get { return m_RichText; } set { m_RichText = value; SetVerticesDirty(); SetLayoutDirty(); } }

        public float pixelsPerUnit
        {
            get
            {
                var c = canvas;
                if (c == null) return 1f;
                if (m_Font == null || m_Font.dynamic) return c.scaleFactor;
                if (m_FontSize <= 0 || m_Font.fontSize <= 0) return 1f;
                return m_Font.fontSize / (float)m_FontSize;
            }
        }

        public TextGenerationSettings GetGenerationSettings(Vector2 extents)
        {
            var s = new TextGenerationSettings();
            s.generationExtents = extents;
            if (m_Font != null && m_Font.dynamic)
            {
                s.fontSize = m_FontSize;
                s.resizeTextMinSize = m_MinSize;
                s.resizeTextMaxSize = m_MaxSize;
            }
            s.textAnchor = m_Alignment;
            s.alignByGeometry = m_AlignByGeometry;
            s.scaleFactor = pixelsPerUnit;
            s.color = color;
            s.font = m_Font;
            var rt = rectTransform;
            s.pivot = rt != null ? rt.pivot : new Vector2(0.5f, 0.5f);
            s.richText = m_RichText;
            s.lineSpacing = m_LineSpacing;
            s.fontStyle = m_FontStyle;
            s.resizeTextForBestFit = m_BestFit;
            s.updateBounds = false;
            s.horizontalOverflow = m_HorizontalOverflow;
            s.verticalOverflow = m_VerticalOverflow;
            return s;
        }

        public virtual float minWidth { get { return 0; } }
        public virtual float preferredWidth
        {
            get { return cachedTextGeneratorForLayout.GetPreferredWidth(m_Text, GetGenerationSettings(Vector2.zero)) / pixelsPerUnit; }
        }
        public virtual float minHeight { get { return 0; } }
        public virtual float preferredHeight
        {
            get
            {
                var rt = rectTransform;
                float width = rt != null ? rt.rect.size.x : 0f;
                return cachedTextGeneratorForLayout.GetPreferredHeight(m_Text, GetGenerationSettings(new Vector2(width, 0f))) / pixelsPerUnit;
            }
        }
        public virtual int layoutPriority { get { return 0; } }
    }
}
