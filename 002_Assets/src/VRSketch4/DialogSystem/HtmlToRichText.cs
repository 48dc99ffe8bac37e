/*
 * Walks an HtmlAgilityPack tree recursively and appends Unity rich text to a single StringBuilder.
 * Convert dispatches on node type and tag name, Children visits the child nodes in order, and Wrap
 * puts opening and closing tags around them. One Context object carries the list indent, the block
 * spacing, and whether the walk is inside a table cell or a pre block; the cell and pre flags are
 * set on entry and restored on exit. Block tags add line breaks through NewLine, and the finished
 * text is cleaned up once at the end.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using HtmlAgilityPack;

namespace VRSketch4
{
    /* Turns the HTML found in SketchUp attributes (dynamic component name/summary/description, alerts) into the
     * rich text of UnityEngine.UI.Text: <b>, <i>, <color=...>, <size=...>, line breaks, bullets and indentation. */
    public static class HtmlToRichText
    {
        /* pixel sizes of the HTML font sizes 1..7, for a normal size (3) of 16 */
        static readonly int[] HTML_SIZES = { 10, 13, 16, 18, 24, 32, 48 };

        /* text shown as it is: rich text tags in it are broken by a zero-width space */
        public static string Escape(string text)
        {
            return text == null ? "" : text.Replace("<", "<\u200B");
        }

        public static string ConvertHtmlToRichText(string html, int listIndent, bool inBodyBlock, bool inTd,
                                                   int divVspacePx)
        {
            var doc = new HtmlDocument();
            // A null input is parsed as empty, which gives an empty result.
            doc.LoadHtml(html ?? "");
            var sb = new StringBuilder();
            var ctx = new Context { list_indent = listIndent, in_td = inTd, div_vspace = divVspacePx };
            Convert(doc.DocumentNode, sb, ctx, 0, inBodyBlock);
            // Runs of three or more newlines shrink to one blank line, and leading and trailing
            // newlines and spaces are cut.
            string result = Regex.Replace(sb.ToString(), "\n{3,}", "\n\n");
            return result.Trim('\n', ' ');
        }

        /* the HTML converted, in the HTML font size 'html_size' (1..7, 3 is 'base_size' pixels), optionally bold;
         * replace_bullets: the "□" markers become filled squares */
        public static string HtmlWithForcedDefaults(string html, int html_size, bool replace_bullets, bool bold,
                                                    float base_size)
        {
            // Two spaces per list level, block spacing only once a body element is reached, not
            // inside a cell, and a 16-pixel gap between paragraphs.
            string rich = ConvertHtmlToRichText(html, 2, false, false, 16);
            return AddForcedDefaults(rich, html_size, replace_bullets, bold, base_size);
        }

        /* the same for text that is already rich text */
        public static string AddForcedDefaults(string richtext, int html_size, bool replace_bullets, bool bold,
                                               float base_size)
        {
            if (replace_bullets)
                richtext = richtext.Replace("□", "■");
            if (bold)
                richtext = "<b>" + richtext + "</b>";
            return "<size=" + PixelSize(html_size, base_size) + ">" + richtext + "</size>";
        }

        static int PixelSize(int html_size, float base_size)
        {
            // The size is clamped to 1..7 and then scaled: size 3 with base_size 20 gives 16 * 20
            // / 16 = 20 pixels, and size 9 is read as 7, giving 48 * 20 / 16 = 60.
            int index = Math.Max(1, Math.Min(7, html_size)) - 1;
            return (int)Math.Round(HTML_SIZES[index] * base_size / 16f);
        }

        /// <summary>
        /// One instance is shared by reference across the whole walk, so a flag changed by one case
        /// is seen by every nested call until it is restored.
        /// </summary>
        class Context
        {
            internal int list_indent, div_vspace;
            internal bool in_td, in_pre;
        }

        static void NewLine(StringBuilder sb)
        {
            // Adds a newline only after text that doesn't already end a line, so a block at the
            // very start or right after another block adds no blank line.
            if (sb.Length > 0 && sb[sb.Length - 1] != '\n')
                sb.Append('\n');
        }

        static void Children(HtmlNode node, StringBuilder sb, Context ctx, int depth, bool block)
        {
            int number = 0;
            foreach (var child in node.ChildNodes)
            {
                // Ordered-list items get their 1-based position stored as an attribute on the
                // parsed node, which the li case reads back; other children don't advance the
                // count.
                if (child.Name == "li" && node.Name == "ol")
                    child.SetAttributeValue("data-number", (++number).ToString());
                Convert(child, sb, ctx, depth, block);
            }
        }

        static void Convert(HtmlNode node, StringBuilder sb, Context ctx, int depth, bool block)
        {
            switch (node.NodeType)
            {
                case HtmlNodeType.Comment:
                    return;
                case HtmlNodeType.Text:
                    string text = HtmlEntity.DeEntitize(((HtmlTextNode)node).Text);
                    // Outside pre, whitespace runs collapse to one space, and leading space is
                    // dropped at the start of the buffer, of a line, or after a space.
                    if (!ctx.in_pre)
                    {
                        text = Regex.Replace(text, @"\s+", " ");
                        if (sb.Length == 0 || sb[sb.Length - 1] == '\n' || sb[sb.Length - 1] == ' ')
                            text = text.TrimStart();
                    }
                    // Escaping keeps a literal '<' in the HTML from opening a rich text tag.
                    sb.Append(Escape(text));
                    return;
                case HtmlNodeType.Document:
                    Children(node, sb, ctx, depth, block);
                    return;
            }

            // Tag names are lowercased here, so the cases below match tags in any letter case.
            string name = node.Name.ToLowerInvariant();
            switch (name)
            {
                case "script": case "style": case "head": case "title":
                    return;
                case "br":
                    sb.Append('\n');
                    return;
                case "b": case "strong":
                    Wrap(node, sb, ctx, depth, block, "<b>", "</b>");
                    return;
                case "i": case "em":
                    Wrap(node, sb, ctx, depth, block, "<i>", "</i>");
                    return;
                case "a":
                    Wrap(node, sb, ctx, depth, block, "<color=#4060ff>", "</color>");
                    return;
                case "font":
                    string open = "", close = "";
                    string color = node.GetAttributeValue("color", null);
                    if (color != null)
                    {
                        open += "<color=" + color + ">";
                        close = "</color>" + close;
                    }
                    if (int.TryParse(node.GetAttributeValue("size", ""), out int size))
                    {
                        open += "<size=" + PixelSize(size, 16) + ">";
                        close = "</size>" + close;
                    }
                    Wrap(node, sb, ctx, depth, block, open, close);
                    return;
                case "h1": case "h2": case "h3": case "h4": case "h5": case "h6":
                    NewLine(sb);
                    // Heading sizes run backwards: h1 gives PixelSize(7) = 48, h2 gives 32, and h6
                    // gives PixelSize(2) = 13.
                    Wrap(node, sb, ctx, depth, block, "<b><size=" + PixelSize(7 - (name[1] - '1'), 16) + ">", "</size></b>");
                    NewLine(sb);
                    return;
                case "ul": case "ol":
                    // Inside a table cell, lists add no line breaks, so the cell stays on its row.
                    if (!ctx.in_td) NewLine(sb);
                    Children(node, sb, ctx, depth + 1, block);
                    if (!ctx.in_td) NewLine(sb);
                    return;
                case "li":
                    if (!ctx.in_td) NewLine(sb);
                    string number = node.GetAttributeValue("data-number", null);
                    // The indent is list_indent spaces per nesting level, at least one level: with
                    // list_indent 2 a top-level item gets 2 spaces and a nested one gets 4.
                    sb.Append(' ', ctx.list_indent * Math.Max(1, depth));
                    sb.Append(number != null ? number + ". " : "• ");
                    Children(node, sb, ctx, depth, block);
                    return;
                case "p": case "div": case "blockquote": case "table": case "tr": case "center":
                    // Inside a cell, block tags add no line breaks so the cell stays on one line,
                    // but tr still does, so each row starts a new line.
                    if (ctx.in_td && name != "tr")
                    {
                        Children(node, sb, ctx, depth, block);
                        return;
                    }
                    NewLine(sb);
                    // A small empty line of div_vspace pixels separates paragraphs, only inside a
                    // block and not while the buffer is still empty.
                    if ((name == "p" || name == "div") && block && sb.Length > 0 && ctx.div_vspace > 0)
                        sb.Append("<size=" + ctx.div_vspace + ">\n</size>");
                    Children(node, sb, ctx, depth, true);
                    NewLine(sb);
                    return;
                case "td": case "th":
                    bool was_in_td = ctx.in_td;
                    ctx.in_td = true;
                    Children(node, sb, ctx, depth, block);
                    ctx.in_td = was_in_td;
                    // A tab follows each cell, separating the columns of a row.
                    sb.Append('\t');
                    return;
                case "pre":
                    bool was_pre = ctx.in_pre;
                    ctx.in_pre = true;
                    NewLine(sb);
                    Children(node, sb, ctx, depth, block);
                    ctx.in_pre = was_pre;
                    NewLine(sb);
                    return;
                // Reaching a body element turns block spacing on for everything inside it.
                default:        /* html, body, span, ... */
                    Children(node, sb, ctx, depth, block || name == "body");
                    return;
            }
        }

        static void Wrap(HtmlNode node, StringBuilder sb, Context ctx, int depth, bool block, string open, string close)
        {
            sb.Append(open);
            Children(node, sb, ctx, depth, block);
            sb.Append(close);
        }
    }
}
