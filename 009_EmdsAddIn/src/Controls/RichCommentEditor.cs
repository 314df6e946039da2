using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace Emds.AddIn.Controls;

/// <summary>
/// Comment editor over a WPF <see cref="RichTextBox"/>. The comment is held in three forms:
/// its plain text, its HTML (the current stored form) and legacy RTF (older records). Each
/// setter loads the editor from that form; <see cref="Flush"/> writes the edited document back
/// into all three, so callers flush before reading.
/// </summary>
public sealed class RichCommentEditor : UserControl
{
    private static readonly Regex HtmlToken = new(@"<(/?)([a-zA-Z0-9]+)[^>]*?(/?)>|<!--.*?-->|[^<]+", RegexOptions.Singleline);

    private readonly RichTextBox _box;
    private string _plainText = string.Empty;
    private string _html = string.Empty;
    private string _legacyRtf = string.Empty;

    public RichCommentEditor()
    {
        _box = new RichTextBox
        {
            AcceptsReturn = true,
            AcceptsTab = true,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Document = new FlowDocument(),
        };
        Content = _box;
    }

    /// <summary>
    /// The text without formatting. Setting it replaces the document only when its text differs
    /// from the document's, so text already loaded from RTF or HTML keeps its formatting.
    /// </summary>
    public string PlainText
    {
        get => _plainText;
        set
        {
            var text = value ?? string.Empty;
            if (!string.Equals(DocumentText().Trim(), text.Trim(), StringComparison.Ordinal))
            {
                LoadPlain(text);
            }

            Flush();
        }
    }

    /// <summary>The comment as simple HTML (p, br, b, i, u). A blank value leaves the document as it is.</summary>
    public string Html
    {
        get => _html;
        set
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                _box.Document = FromHtml(value);
            }

            Flush();
        }
    }

    /// <summary>The comment as RTF, the form older records hold. A blank or unreadable value leaves the document as it is.</summary>
    public string LegacyRtf
    {
        get => _legacyRtf;
        set
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                LoadRtf(value);
            }

            Flush();
        }
    }

    /// <summary>Writes the document as it stands into <see cref="PlainText"/>, <see cref="Html"/> and <see cref="LegacyRtf"/>.</summary>
    public void Flush()
    {
        _plainText = DocumentText();
        _html = string.IsNullOrWhiteSpace(_plainText) ? string.Empty : ToHtml(_box.Document);
        var range = new TextRange(_box.Document.ContentStart, _box.Document.ContentEnd);
        using var stream = new MemoryStream();
        range.Save(stream, DataFormats.Rtf);
        _legacyRtf = string.IsNullOrWhiteSpace(_plainText) ? string.Empty : Encoding.ASCII.GetString(stream.ToArray());
    }

    private string DocumentText() =>
        // A TextRange over the whole document ends with the last paragraph's line break.
        new TextRange(_box.Document.ContentStart, _box.Document.ContentEnd).Text.TrimEnd('\r', '\n');

    private void LoadPlain(string text)
    {
        var document = new FlowDocument();
        foreach (var line in text.Replace("\r\n", "\n").Split('\n'))
        {
            document.Blocks.Add(new Paragraph(new Run(line)));
        }

        _box.Document = document;
    }

    private void LoadRtf(string rtf)
    {
        var document = new FlowDocument();
        try
        {
            using var stream = new MemoryStream(Encoding.UTF8.GetBytes(rtf));
            new TextRange(document.ContentStart, document.ContentEnd).Load(stream, DataFormats.Rtf);
            _box.Document = document;
        }
        catch (ArgumentException)
        {
            // Not RTF that WPF can read: the document keeps what it had.
        }
    }

    private static string ToHtml(FlowDocument document)
    {
        var html = new StringBuilder();
        foreach (var paragraph in Paragraphs(document.Blocks))
        {
            html.Append("<p>");
            AppendInlines(html, paragraph.Inlines, false);
            html.Append("</p>");
        }

        return html.ToString();
    }

    /// <summary>Paragraphs in reading order, including those inside lists, tables and sections.</summary>
    private static IEnumerable<Paragraph> Paragraphs(IEnumerable<Block> blocks)
    {
        foreach (var block in blocks)
        {
            switch (block)
            {
                case Paragraph paragraph:
                    yield return paragraph;
                    break;
                case Section section:
                    foreach (var inner in Paragraphs(section.Blocks)) yield return inner;
                    break;
                case List list:
                    foreach (var inner in list.ListItems.SelectMany(item => Paragraphs(item.Blocks))) yield return inner;
                    break;
                case Table table:
                    foreach (var inner in table.RowGroups.SelectMany(g => g.Rows).SelectMany(r => r.Cells)
                                 .SelectMany(c => Paragraphs(c.Blocks))) yield return inner;
                    break;
            }
        }
    }

    private static void AppendInlines(StringBuilder html, InlineCollection inlines, bool underlined)
    {
        foreach (var inline in inlines)
        {
            var underline = underlined || (inline.TextDecorations?.Any(d => d.Location == TextDecorationLocation.Underline) ?? false);
            switch (inline)
            {
                case Run run when run.Text.Length > 0:
                    var text = WebUtility.HtmlEncode(run.Text);
                    if (underline) text = "<u>" + text + "</u>";
                    if (run.FontStyle == FontStyles.Italic) text = "<i>" + text + "</i>";
                    if (run.FontWeight.ToOpenTypeWeight() >= FontWeights.Bold.ToOpenTypeWeight()) text = "<b>" + text + "</b>";
                    html.Append(text);
                    break;
                case LineBreak:
                    html.Append("<br/>");
                    break;
                case Span span:
                    AppendInlines(html, span.Inlines, underline);
                    break;
            }
        }
    }

    /// <summary>
    /// Reads the simple HTML that <see cref="ToHtml"/> writes, and the same tags from elsewhere:
    /// p/div/li/h1-h6 start paragraphs, br breaks a line, b/strong, i/em and u format text; other
    /// tags are dropped, and script/style content is skipped.
    /// </summary>
    private static FlowDocument FromHtml(string html)
    {
        var document = new FlowDocument();
        Paragraph? paragraph = null;
        int bold = 0, italic = 0, underline = 0, skip = 0;
        foreach (Match token in HtmlToken.Matches(html))
        {
            if (token.Value.StartsWith("<!--", StringComparison.Ordinal)) continue;
            if (token.Groups[2].Success)
            {
                var closing = token.Groups[1].Value == "/";
                var step = closing ? -1 : 1;
                switch (token.Groups[2].Value.ToLowerInvariant())
                {
                    case "p": case "div": case "li": case "h1": case "h2": case "h3": case "h4": case "h5": case "h6": case "tr":
                        paragraph = null;
                        break;
                    case "br":
                        paragraph ??= AddParagraph(document);
                        paragraph.Inlines.Add(new LineBreak());
                        break;
                    case "b": case "strong":
                        bold = Math.Max(0, bold + step);
                        break;
                    case "i": case "em":
                        italic = Math.Max(0, italic + step);
                        break;
                    case "u":
                        underline = Math.Max(0, underline + step);
                        break;
                    case "script": case "style": case "head": case "title":
                        if (token.Groups[3].Value != "/") skip = Math.Max(0, skip + step);
                        break;
                }

                continue;
            }

            if (skip > 0) continue;
            // HTML collapses runs of white space; white space between block tags is no text.
            var text = Regex.Replace(WebUtility.HtmlDecode(token.Value), @"\s+", " ");
            if (paragraph is null && string.IsNullOrWhiteSpace(text)) continue;
            paragraph ??= AddParagraph(document);
            var run = new Run(paragraph.Inlines.Count == 0 || paragraph.Inlines.LastInline is LineBreak ? text.TrimStart() : text);
            if (bold > 0) run.FontWeight = FontWeights.Bold;
            if (italic > 0) run.FontStyle = FontStyles.Italic;
            if (underline > 0) run.TextDecorations = TextDecorations.Underline;
            paragraph.Inlines.Add(run);
        }

        return document;
    }

    private static Paragraph AddParagraph(FlowDocument document)
    {
        var paragraph = new Paragraph();
        document.Blocks.Add(paragraph);
        return paragraph;
    }
}
