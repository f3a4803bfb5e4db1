/*
 * Translates between the HTML that protocols deliver and WPF flow content. HtmlToXamlInlines scans
 * tags with TagPattern, keeps a stack of open formatting tags, and writes XAML for runs, spans,
 * hyperlinks, line breaks and images. ConvertHTMLToXAML wraps that XAML in PARAGRAPHFORMAT and
 * parses it, falling back to the stripped text when parsing fails. The reverse direction loads
 * saved FlowDocument XAML as XML and walks each Paragraph, turning inline elements and their
 * formatting into a, b, i, u, s and font tags. Images keep their source HTML in a Tag attribute,
 * which AppendInlines copies back unchanged, so inserted items survive the round trip.
 */
namespace DefaultUI
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Net;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Documents;
    using System.Windows.Markup;
    using System.Xml;

    /// <summary>
    /// Converts the HTML the protocols deliver into FlowDocument content (through XAML), and the
    /// XAML of an edited FlowDocument back into HTML.  The string work needs no WPF type; only
    /// the XamlReader.Parse of the result does.
    /// </summary>
    public class HTMLConverter
    {
        /// <summary>
        /// {0} receives the generated inlines. The root carries the WPF presentation namespace, so
        /// unprefixed Run, Span and Hyperlink elements resolve, and it also carries
        /// DefaultUISet.IMAGEANIMREF.
        /// </summary>
        private const string PARAGRAPHFORMAT = "<Paragraph xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" "
            + DefaultUISet.IMAGEANIMREF + " Margin=\"0\">{0}</Paragraph>";

        /// <summary>
        /// Group 1 is the slash of a closing tag, group 2 the tag name, group 3 the attribute text;
        /// quoted values may contain '&gt;'. For example, &lt;font color="#f00"&gt; gives "font"
        /// and ' color="#f00"'. A tag name must start with a letter, so comments and doctypes do
        /// not match and stay in the text.
        /// </summary>
        private static readonly Regex TagPattern = new Regex("<(/?)([a-zA-Z][a-zA-Z0-9]*)((?:[^>\"']|\"[^\"]*\"|'[^']*')*)>");
        /// <summary>
        /// The value is in group 2 (double-quoted), 3 (single-quoted) or 4 (unquoted). An attribute
        /// without "=" is not matched at all.
        /// </summary>
        private static readonly Regex AttributePattern = new Regex("([a-zA-Z-]+)\\s*=\\s*(?:\"([^\"]*)\"|'([^']*)'|([^\\s>]+))");
        /// <summary>
        /// Accepts #RGB, #RRGGBB or a bare word; anything else, such as rgb(...), is dropped by
        /// AppendColor.
        /// </summary>
        private static readonly Regex ColorPattern = new Regex("^(#[0-9a-fA-F]{3}|#[0-9a-fA-F]{6}|[a-zA-Z]+)$");
        /// <summary>
        /// Six hex digits without '#' get a '#' prefixed, so "ff0000" becomes "#ff0000".
        /// </summary>
        private static readonly Regex HexColorPattern = new Regex("^[0-9a-fA-F]{6}$");

        // HTML font sizes 1 to 7, relative to the normal size 3
        private static readonly double[] FontSizes = { 0.63, 0.82, 1.0, 1.13, 1.5, 2.0, 3.0 };

        /// <summary>
        /// Converts a conversation line (the sender's intro and the message) to a paragraph.
        /// </summary>
        public Paragraph ConvertHTMLToXAML(string intro, string message, int fontSize, bool animate)
        {
            // The intro and the message are joined without a separator, so the intro supplies its
            // own spacing or markup.
            return this.ConvertHTMLToXAML(intro + message, fontSize, animate);
        }

        /// <summary>
        /// Converts HTML to a paragraph; images become animated images where <paramref name="animate"/> is set.
        /// HTML that WPF can't take (e.g. an unknown colour name) is shown as plain text.
        /// </summary>
        public Paragraph ConvertHTMLToXAML(string html, int fontSize, bool animate)
        {
            try
            {
                // Parse throws XamlParseException for values WPF rejects, such as an unknown
                // colour word that passed ColorPattern.
                return (Paragraph)XamlReader.Parse(string.Format(CultureInfo.InvariantCulture, PARAGRAPHFORMAT, HtmlToXamlInlines(html, fontSize, animate)));
            }
            catch (XamlParseException)
            {
                // The fallback Run gets its text directly, not through XAML, so no markup in the
                // message can make it fail.
                Paragraph plain = new Paragraph(new Run(StripML(html)));
                plain.Margin = new Thickness(0);
                return plain;
            }
        }

        /// <summary>
        /// Converts one inserted item (usually an image) to an element a button or an editor can hold;
        /// its Tag keeps the HTML, which <see cref="ConvertXAMLtoHTML"/> writes back.
        /// </summary>
        public object ConvertSingleHTMLElementToXAML(string html, int fontSize, bool animate)
        {
            Paragraph paragraph = this.ConvertHTMLToXAML(html, fontSize, animate);
            InlineUIContainer container = paragraph.Inlines.FirstInline as InlineUIContainer;
            // Only a paragraph made of exactly one InlineUIContainer counts as a single element.
            if (paragraph.Inlines.Count == 1 && container != null)
            {
                System.Windows.UIElement child = container.Child;
                // A UIElement can have only one logical parent, so the child is detached before
                // being returned for use in a button or an editor.
                container.Child = null;
                return child;
            }

            // Anything else becomes plain text. When this TextBlock later sits in an
            // InlineUIContainer, AppendInlines writes its Tag (the original HTML) back.
            TextBlock text = new TextBlock();
            text.Text = StripML(html);
            text.Tag = html;
            return text;
        }

        /// <summary>
        /// Converts the XAML of a FlowDocument (as XamlWriter saves it) to HTML; paragraphs are joined by line breaks.
        /// </summary>
        public string ConvertXAMLtoHTML(string xaml, int fontSize)
        {
            XmlDocument doc = new XmlDocument();
            // Throws XmlException on malformed XAML; nothing here catches it.
            doc.LoadXml(xaml);

            List<string> paragraphs = new List<string>();
            // GetElementsByTagName finds every descendant Paragraph in document order, nested ones
            // included; each becomes one line.
            foreach (XmlElement paragraph in doc.DocumentElement.GetElementsByTagName("Paragraph", doc.DocumentElement.NamespaceURI))
            {
                StringBuilder html = new StringBuilder();
                AppendInlines(html, paragraph, fontSize);
                paragraphs.Add(html.ToString());
            }

            // Only trailing empty paragraphs are dropped. For example, "hi", "", "" gives "hi",
            // while an empty paragraph in the middle still yields "<br><br>".
            while (paragraphs.Count > 0 && paragraphs[paragraphs.Count - 1].Length == 0)
            {
                paragraphs.RemoveAt(paragraphs.Count - 1);
            }

            return string.Join("<br>", paragraphs.ToArray());
        }

        /// <summary>
        /// The text of HTML: tags dropped (line breaks kept as new lines), entities decoded.
        /// </summary>
        public static string StripML(string html)
        {
            if (string.IsNullOrEmpty(html))
            {
                // Null and empty both give "".
                return "";
            }

            // Line breaks are turned into newlines before the other tags are removed. For example,
            // "a<br/>b" gives "a\nb".
            string text = Regex.Replace(html, "<br\\s*/?>", "\n", RegexOptions.IgnoreCase);
            // Entities are decoded after tags are stripped, so "&lt;b&gt;" survives as the literal
            // text "<b>".
            return WebUtility.HtmlDecode(TagPattern.Replace(text, ""));
        }

        /// <summary>
        /// The XAML inlines (Run, Span, LineBreak, Hyperlink, InlineUIContainer) for HTML.
        /// </summary>
        internal static string HtmlToXamlInlines(string html, int fontSize, bool animate)
        {
            html = html ?? "";
            StringBuilder xaml = new StringBuilder();
            // Holds the lowercased names of the tags that produced a Span or a Hyperlink. Only
            // these get closing elements, which keeps the XAML balanced.
            Stack<string> open = new Stack<string>();
            int position = 0;

            foreach (Match tag in TagPattern.Matches(html))
            {
                // The text between the previous tag and this one goes out as runs; position then
                // moves past the tag.
                AppendText(xaml, html.Substring(position, tag.Index - position));
                position = tag.Index + tag.Length;

                // Names are lowercased, so <B> and <b> are treated alike.
                string name = tag.Groups[2].Value.ToLowerInvariant();
                if (tag.Groups[1].Value == "/")
                {
                    // Close everything opened since the matching tag; a close tag without one is dropped
                    if (open.Contains(name))
                    {
                        string top;
                        do
                        {
                            top = open.Pop();
                            xaml.Append(top == "a" ? "</Hyperlink>" : "</Span>");
                        }
                        while (top != name);
                    }

                    continue;
                }

                Dictionary<string, string> attributes = ReadAttributes(tag.Groups[3].Value);
                string value;
                if (name == "br")
                {
                    xaml.Append("<LineBreak/>");
                }
                else if (name == "img")
                {
                    // The whole tag text is passed along and becomes the image's Tag, for the way
                    // back to HTML.
                    AppendImage(xaml, tag.Value, attributes, animate);
                }
                else if (name == "a")
                {
                    // Only an absolute, well-formed href opens a Hyperlink. Otherwise nothing is
                    // pushed, so the matching </a> is dropped.
                    if (attributes.TryGetValue("href", out value) && Uri.IsWellFormedUriString(value, UriKind.Absolute))
                    {
                        xaml.Append("<Hyperlink NavigateUri=\"").Append(Escape(value)).Append("\">");
                        open.Push(name);
                    }
                }
                else
                {
                    // Tags SpanStyle does not know (p, div and so on) produce nothing, but their
                    // text is kept.
                    string style = SpanStyle(name, attributes, fontSize);
                    // A self-closing form such as <b/> is not pushed, because no closing tag would
                    // pop it.
                    if (style != null && !tag.Groups[3].Value.EndsWith("/", StringComparison.Ordinal))
                    {
                        // An empty style still opens a Span, so that the tag's closing tag has
                        // something to close.
                        xaml.Append("<Span").Append(style).Append(">");
                        open.Push(name);
                    }
                }
            }

            AppendText(xaml, html.Substring(position));
            // Tags left open are closed at the end, so the XAML stays well-formed.
            while (open.Count > 0)
            {
                xaml.Append(open.Pop() == "a" ? "</Hyperlink>" : "</Span>");
            }

            return xaml.ToString();
        }

        private static Dictionary<string, string> ReadAttributes(string text)
        {
            Dictionary<string, string> attributes = new Dictionary<string, string>();
            foreach (Match attribute in AttributePattern.Matches(text))
            {
                string value = attribute.Groups[2].Success ? attribute.Groups[2].Value
                    : attribute.Groups[3].Success ? attribute.Groups[3].Value : attribute.Groups[4].Value;
                // Names are lowercased and a repeated attribute keeps its last value. Values are
                // entity-decoded here and escaped again by Escape when written out.
                attributes[attribute.Groups[1].Value.ToLowerInvariant()] = WebUtility.HtmlDecode(value);
            }

            return attributes;
        }

        // The XAML attributes of a formatting tag, or null for a tag that formats nothing
        private static string SpanStyle(string name, Dictionary<string, string> attributes, int fontSize)
        {
            StringBuilder style = new StringBuilder();
            string value;
            switch (name)
            {
                case "b":
                case "strong":
                    return " FontWeight=\"Bold\"";
                case "i":
                case "em":
                    return " FontStyle=\"Italic\"";
                case "u":
                    return " TextDecorations=\"Underline\"";
                case "s":
                case "strike":
                case "del":
                    return " TextDecorations=\"Strikethrough\"";
                // Unusable colour, face or size values are just left out; a font tag with none of
                // them still returns "".
                case "font":
                    if (attributes.TryGetValue("color", out value))
                    {
                        AppendColor(style, value);
                    }

                    if (attributes.TryGetValue("face", out value) && value.Trim().Length > 0)
                    {
                        style.Append(" FontFamily=\"").Append(Escape(value)).Append("\"");
                    }

                    if (attributes.TryGetValue("size", out value))
                    {
                        int size;
                        if (int.TryParse(value.Trim(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out size))
                        {
                            // A signed size is relative to the normal size 3, and the result is
                            // clamped to 1–7. With fontSize 12: "+2" gives 5, so 12 × 1.5 = 18.
                            // "9" gives 7, so 36. "-5" gives -2, clamped to 1, so "7.56".
                            size = value.Trim().StartsWith("+", StringComparison.Ordinal) || value.Trim().StartsWith("-", StringComparison.Ordinal) ? 3 + size : size;
                            size = Math.Max(1, Math.Min(7, size));
                            style.Append(" FontSize=\"").Append((fontSize * FontSizes[size - 1]).ToString("0.##", CultureInfo.InvariantCulture)).Append("\"");
                        }
                    }

                    return style.ToString();
                case "span":
                    if (attributes.TryGetValue("style", out value))
                    {
                        // Only color and the bold, italic and underline values are read; other
                        // declarations are ignored. Splitting at the first ':' only keeps values
                        // that contain colons whole.
                        foreach (string declaration in value.Split(';'))
                        {
                            string[] pair = declaration.Split(new char[] { ':' }, 2);
                            if (pair.Length < 2)
                            {
                                continue;
                            }

                            string property = pair[0].Trim().ToLowerInvariant(), setting = pair[1].Trim();
                            if (property == "color")
                            {
                                AppendColor(style, setting);
                            }
                            else if (property == "font-weight" && setting.ToLowerInvariant() == "bold")
                            {
                                style.Append(" FontWeight=\"Bold\"");
                            }
                            else if (property == "font-style" && setting.ToLowerInvariant() == "italic")
                            {
                                style.Append(" FontStyle=\"Italic\"");
                            }
                            else if (property == "text-decoration" && setting.ToLowerInvariant() == "underline")
                            {
                                style.Append(" TextDecorations=\"Underline\"");
                            }
                        }
                    }

                    return style.ToString();
                default:
                    // Null tells HtmlToXamlInlines that this tag is not a formatting tag.
                    return null;
            }
        }

        private static void AppendColor(StringBuilder style, string color)
        {
            color = color.Trim();
            if (HexColorPattern.IsMatch(color))
            {
                color = "#" + color;
            }

            // A value that fits none of the forms is dropped rather than written into the XAML.
            if (ColorPattern.IsMatch(color))
            {
                style.Append(" Foreground=\"").Append(color).Append("\"");
            }
        }

        // An image of a local file or a web address; anything else (a file on a network share too) shows as its alt text
        private static void AppendImage(StringBuilder xaml, string tag, Dictionary<string, string> attributes, bool animate)
        {
            string src, alt;
            attributes.TryGetValue("alt", out alt);
            Uri uri = null;
            if (attributes.TryGetValue("src", out src))
            {
                Uri.TryCreate(src, UriKind.Absolute, out uri);
            }

            // A file address must be local (not UNC) and must exist. Otherwise only http and https
            // are accepted. A relative src fails TryCreate and counts as unusable.
            bool usable = uri != null && (uri.IsFile ? !uri.IsUnc && File.Exists(uri.LocalPath) : (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps));
            if (!usable)
            {
                // An unusable image shows its alt text, or nothing at all.
                AppendText(xaml, alt ?? "");
                return;
            }

            string element = animate ? "rs:ImageAnim" : "Image";
            xaml.Append("<InlineUIContainer BaselineAlignment=\"Center\"><").Append(element).Append(" Stretch=\"Uniform\"");
            foreach (string dimension in new string[] { "width", "height" })
            {
                string value;
                int pixels;
                // NumberStyles.None accepts plain digits only, so "100" is used while "100px" or
                // "50%" is ignored.
                if (attributes.TryGetValue(dimension, out value) && int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out pixels))
                {
                    xaml.Append(dimension == "width" ? " Width=\"" : " Height=\"").Append(pixels).Append("\"");
                }
            }

            if (!string.IsNullOrEmpty(alt))
            {
                xaml.Append(" ToolTip=\"").Append(Escape(alt)).Append("\"");
            }

            // Tag holds the escaped original <img> tag. The image source is set through a
            // BitmapImage property element using the absolute address.
            xaml.Append(" Tag=\"").Append(Escape(tag)).Append("\"><").Append(element).Append(".Source><BitmapImage UriSource=\"")
                .Append(Escape(uri.AbsoluteUri)).Append("\"/></").Append(element).Append(".Source></").Append(element).Append("></InlineUIContainer>");
        }

        // Text as runs; new lines become line breaks
        private static void AppendText(StringBuilder xaml, string html)
        {
            // Entities are decoded and carriage returns dropped before splitting, so "a\r\nb"
            // becomes Run a, LineBreak, Run b. Empty pieces make no Run but keep their line
            // breaks, so "\n\n" gives two LineBreaks.
            string[] lines = WebUtility.HtmlDecode(html).Replace("\r", "").Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                if (i > 0)
                {
                    xaml.Append("<LineBreak/>");
                }

                if (lines[i].Length > 0)
                {
                    xaml.Append("<Run Text=\"").Append(Escape(lines[i])).Append("\"/>");
                }
            }
        }

        // A value for a XAML attribute: XML-escaped, and not taken for a markup extension
        private static string Escape(string value)
        {
            // '&' is replaced first so that the entities added after it are not escaped a second
            // time.
            string escaped = value.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("\t", "&#9;");
            // A leading "{}" makes XAML read a value starting with '{' literally rather than as a
            // markup extension.
            return escaped.StartsWith("{", StringComparison.Ordinal) ? "{}" + escaped : escaped;
        }

        private static string Encode(string text)
        {
            // Escapes text content only; callers that put the result in a quoted attribute also
            // replace '"'.
            return text.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
        }

        // The HTML of the inlines of a paragraph or span
        private static void AppendInlines(StringBuilder html, XmlElement parent, int fontSize)
        {
            foreach (XmlNode node in parent.ChildNodes)
            {
                if (node is XmlText || node is XmlWhitespace || node is XmlSignificantWhitespace)
                {
                    html.Append(Encode(node.Value));
                    continue;
                }

                XmlElement element = node as XmlElement;
                // Property elements such as Run.TextDecorations have a dot in their name. They are
                // skipped here because FormattingTags reads them.
                if (element == null || element.LocalName.Contains("."))
                {
                    continue;
                }

                switch (element.LocalName)
                {
                    case "LineBreak":
                        html.Append("<br>");
                        break;
                    case "InlineUIContainer":
                        XmlElement child = element.FirstChild as XmlElement;
                        // The child's Tag holds the HTML it came from and is written out verbatim.
                        // A child without a Tag is dropped.
                        if (child != null && child.HasAttribute("Tag"))
                        {
                            html.Append(child.GetAttribute("Tag"));
                        }

                        break;
                    case "Run":
                    case "Span":
                    case "Bold":
                    case "Italic":
                    case "Underline":
                    case "Hyperlink":
                        List<string> tags = FormattingTags(element, fontSize);
                        foreach (string tag in tags)
                        {
                            html.Append(tag);
                        }

                        // A Run may hold its text in a Text attribute or as child text; the
                        // recursion covers the child-text case.
                        if (element.LocalName == "Run" && element.HasAttribute("Text"))
                        {
                            html.Append(Encode(element.GetAttribute("Text")));
                        }
                        else
                        {
                            AppendInlines(html, element, fontSize);
                        }

                        for (int i = tags.Count - 1; i >= 0; i--)
                        {
                            // Each closing tag is the opening tag's name, cut at the first space
                            // or '>'. For example, "<font color=...>" closes as </font> and "<b>"
                            // as </b>. Reverse order keeps the nesting right.
                            html.Append("</").Append(tags[i].Substring(1, tags[i].IndexOfAny(new char[] { ' ', '>' }) - 1)).Append(">");
                        }

                        break;
                }
            }
        }

        // The HTML opening tags for the formatting of an inline element
        private static List<string> FormattingTags(XmlElement element, int fontSize)
        {
            // Tags are added in the order a, b, i, u, s, font, and AppendInlines closes them in
            // reverse.
            List<string> tags = new List<string>();
            string name = element.LocalName;
            if (name == "Hyperlink" && element.HasAttribute("NavigateUri"))
            {
                tags.Add("<a href=\"" + Encode(element.GetAttribute("NavigateUri")).Replace("\"", "&quot;") + "\">");
            }

            // Any FontWeight value containing "Bold", such as SemiBold, counts as bold.
            if (name == "Bold" || element.GetAttribute("FontWeight").Contains("Bold"))
            {
                tags.Add("<b>");
            }

            if (name == "Italic" || element.GetAttribute("FontStyle") == "Italic")
            {
                tags.Add("<i>");
            }

            string decorations = element.GetAttribute("TextDecorations");
            // GetElementsByTagName searches all descendants. The parent checks keep only
            // decorations under this element's own property element, not those of nested inlines.
            foreach (XmlElement decoration in element.GetElementsByTagName("TextDecoration", element.NamespaceURI))
            {
                if (decoration.ParentNode.LocalName == name + ".TextDecorations" && decoration.ParentNode.ParentNode == element)
                {
                    decorations += " " + decoration.GetAttribute("Location");
                }
            }

            if (name == "Underline" || decorations.Contains("Underline"))
            {
                tags.Add("<u>");
            }

            if (decorations.Contains("Strikethrough"))
            {
                tags.Add("<s>");
            }

            StringBuilder font = new StringBuilder();
            string color = element.GetAttribute("Foreground");
            // An #AARRGGBB value loses its alpha: "#FFFF0000" becomes color="#FF0000". Named
            // colours are not written back.
            if (Regex.IsMatch(color, "^#[0-9a-fA-F]{8}$"))
            {
                font.Append(" color=\"#").Append(color.Substring(3)).Append("\"");
            }
            else if (Regex.IsMatch(color, "^#[0-9a-fA-F]{6}$"))
            {
                font.Append(" color=\"").Append(color).Append("\"");
            }

            if (element.HasAttribute("FontFamily"))
            {
                font.Append(" face=\"").Append(Encode(element.GetAttribute("FontFamily")).Replace("\"", "&quot;")).Append("\"");
            }

            double size;
            // Picks the HTML size whose scaled value lies nearest the FontSize. With fontSize 12
            // and FontSize 18, the scaled values are 7.56, 9.84, 12, 13.56, 18, 24 and 36, so
            // index 4 wins and size="5" is written. Because the comparison is strict, a tie keeps
            // the smaller size.
            if (fontSize > 0 && double.TryParse(element.GetAttribute("FontSize"), NumberStyles.Float, CultureInfo.InvariantCulture, out size))
            {
                int nearest = 0;
                for (int i = 1; i < FontSizes.Length; i++)
                {
                    if (Math.Abs(FontSizes[i] * fontSize - size) < Math.Abs(FontSizes[nearest] * fontSize - size))
                    {
                        nearest = i;
                    }
                }

                // Index 2 is the normal size 3, which needs no attribute.
                if (nearest != 2)
                {
                    font.Append(" size=\"").Append(nearest + 1).Append("\"");
                }
            }

            // The font tag is written only when at least one attribute was found.
            if (font.Length > 0)
            {
                tags.Add("<font" + font + ">");
            }

            return tags;
        }
    }
}
