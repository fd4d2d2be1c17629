/*
 * Converts multi-line text between a WPF FlowDocument and the paragraph, line and segment model of
 * RichTextInfo. ConvertToRichTextInfo parses the XAML and walks each Paragraph's inlines through
 * AddInlines. GetAttributeKey gives each Run a style key, and runs with equal styles share one
 * TextAttribute. ConvertToFlowDocument goes the other way: it prefers the stored XAML and
 * otherwise rebuilds paragraphs from the model with ToRun. ToHex and ToBrush map between brushes
 * and colour strings, and fully transparent is the fallback for non-solid brushes and empty
 * strings.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;
using Brireria.Base.Log;
using Brireria.Base.Utils.Helper;
using Brireria.Core.Program.Helper;
using Brireria.Core.Program.Models.Enums;
using Brireria.Core.Program.Models.JsonModel;
using Brireria.Core.Program.Models.JsonModel.RichText;
using Paragraph = System.Windows.Documents.Paragraph;
using ModelParagraph = Brireria.Core.Program.Models.JsonModel.RichText.Paragraph;
using ModelLine = Brireria.Core.Program.Models.JsonModel.RichText.Line;

namespace Brireria.UI.Program.Helper;

/// <summary>
/// 多行文字的两种形式互转：编辑器的 FlowDocument（XAML 文本存于 RichTextInfo.RichText）与下发用的结构
/// （段落 → 行 → 同样式文字段，样式去重后存于 TextAttributes，段以 AttributeKey 引用）。
/// </summary>
public class RichTextInfoAndFlowDocConverter
{
    /// <summary>
    /// Fallback colour for non-solid or null brushes and for empty colour strings, so every colour
    /// field gets a value.
    /// </summary>
    private const string Transparent = "#00000000";

    /// <summary>
    /// 由 FlowDocument 的 XAML 重建 info 的段落与样式，并把 XAML 存入 RichText。段落内的换行分成多行；
    /// 单行文字的全部内容合为一段一行。垂直对齐沿用原第一段的（没有时居中）。
    /// </summary>
    public void ConvertToRichTextInfo(string xaml, RichTextInfo info, bool isSingleLine = false)
    {
        // Null info or blank XAML leaves info completely untouched, including its stored RichText.
        if (info == null || string.IsNullOrWhiteSpace(xaml))
        {
            return;
        }

        FlowDocument document;
        try
        {
            // XAML that parses to something other than a FlowDocument becomes null through as, and
            // is dropped below like a parse failure.
            document = XamlReader.Parse(xaml) as FlowDocument;
        }
        catch (Exception ex)
        {
            NLogHelper.LogError("RichTextInfoAndFlowDocConverter: XAML is not a flow document", ex);
            return;
        }
        if (document == null)
        {
            return;
        }

        info.Content ??= new RichTextContent();
        // This is read before the paragraph list is replaced, because the old first paragraph is
        // the only source of vertical alignment; a stored BOTTOM survives a re-edit.
        var verticalAlignment = info.Content.Paragraphs.FirstOrDefault()?.VerticalAlignment ?? "CENTER";
        var attributes = new List<TextAttribute>();
        var paragraphs = new ObservableCollection<ModelParagraph>();
        // Only top-level Paragraph blocks are read; other block types, such as lists or sections,
        // are skipped together with their text.
        foreach (var block in document.Blocks.OfType<Paragraph>())
        {
            // In single-line mode, every paragraph after the first is appended to the first
            // paragraph's line, so the result is one paragraph with one line.
            if (isSingleLine && paragraphs.Count > 0)
            {
                AddInlines(block.Inlines, paragraphs[0], attributes, info.LetterSpacing, isSingleLine);
                continue;
            }
            var paragraph = new ModelParagraph
            {
                BackgroundColor = ToHex(block.Background),
                HorizontalAlignment = block.TextAlignment switch
                {
                    TextAlignment.Center => "CENTER",
                    TextAlignment.Right => "RIGHT",
                    _ => "LEFT"
                },
                VerticalAlignment = verticalAlignment,
                LetterSpacing = info.LetterSpacing,
                LineSpacing = info.LineSpacing
            };
            // Each paragraph starts with one empty line, because AddInlines always appends
            // segments to Lines[^1].
            paragraph.Lines.Add(new ModelLine());
            AddInlines(block.Inlines, paragraph, attributes, info.LetterSpacing, isSingleLine);
            paragraphs.Add(paragraph);
        }

        // The XAML and the rebuilt model are assigned together, and only after a successful parse,
        // so both describe the same text.
        info.RichText = xaml;
        // Key values equal list positions, because GetAttributeKey only appends and sets Key to
        // the count before adding.
        info.Content.TextAttributes = new ObservableCollection<TextAttribute>(attributes);
        info.Content.Paragraphs = paragraphs;
    }

    /// <summary>
    /// 由 info 建 FlowDocument：有 RichText 时解析它，否则按段落结构生成。文档级的字体、字号、前景色沿用 current。
    /// 都没有内容时返回 null。
    /// </summary>
    public FlowDocument ConvertToFlowDocument(RichTextInfo info, FlowDocument current)
    {
        FlowDocument document = null;
        // Stored XAML takes priority; if it fails to parse, the error is logged and the model is
        // used instead.
        if (!string.IsNullOrWhiteSpace(info?.RichText))
        {
            try
            {
                document = XamlReader.Parse(info.RichText) as FlowDocument;
            }
            catch (Exception ex)
            {
                NLogHelper.LogError("RichTextInfoAndFlowDocConverter: stored XAML is not a flow document", ex);
            }
        }
        // The property pattern matches only a non-null list with at least one paragraph; otherwise
        // the result stays null.
        if (document == null && info?.Content?.Paragraphs is { Count: > 0 } modelParagraphs)
        {
            document = new FlowDocument();
            foreach (var modelParagraph in modelParagraphs)
            {
                var paragraph = new Paragraph
                {
                    TextAlignment = modelParagraph.HorizontalAlignment switch
                    {
                        "CENTER" => TextAlignment.Center,
                        "RIGHT" => TextAlignment.Right,
                        _ => TextAlignment.Left
                    },
                    Background = ToBrush(modelParagraph.BackgroundColor)
                };
                // Each line after the first is preceded by a LineBreak, which mirrors how
                // AddInlines splits lines on LineBreak.
                for (var i = 0; i < modelParagraph.Lines.Count; i++)
                {
                    if (i > 0)
                    {
                        paragraph.Inlines.Add(new LineBreak());
                    }
                    foreach (var seg in modelParagraph.Lines[i].Segs)
                    {
                        // A segment whose AttributeKey matches no attribute gets a null TextInfo
                        // and becomes an unstyled Run.
                        paragraph.Inlines.Add(ToRun(seg, info.Content.TextAttributes.FirstOrDefault(a => a.Key == seg.AttributeKey)?.TextInfo));
                    }
                }
                document.Blocks.Add(paragraph);
            }
        }
        // Both the parsed and the rebuilt document take their document-level font settings from
        // current; values set locally on a Run still override them.
        if (document != null && current != null)
        {
            document.FontFamily = current.FontFamily;
            document.FontSize = current.FontSize;
            document.Foreground = current.Foreground;
        }
        return document;
    }

    /// <summary>
    /// Walks the inlines in order and appends each Run as a segment of the paragraph's last line.
    /// Spans, including Bold, Italic, Underline and Hyperlink, which derive from Span, are walked
    /// recursively, so their runs keep document order.
    /// </summary>
    private static void AddInlines(InlineCollection inlines, ModelParagraph paragraph, List<TextAttribute> attributes,
        int letterSpacing, bool isSingleLine)
    {
        foreach (var inline in inlines)
        {
            switch (inline)
            {
                case Run run:
                    paragraph.Lines[^1].Segs.Add(new Seg
                    {
                        AttributeKey = GetAttributeKey(run, attributes, letterSpacing),
                        Content = run.Text
                    });
                    break;
                // In single-line mode a LineBreak matches no case and is dropped, which joins the
                // text on both sides. Any other inline kind, such as an embedded UI element, also
                // adds nothing.
                case LineBreak when !isSingleLine:
                    paragraph.Lines.Add(new ModelLine());
                    break;
                case Span span:
                    AddInlines(span.Inlines, paragraph, attributes, letterSpacing, isSingleLine);
                    break;
            }
        }
    }

    /// <summary>
    /// 文字段的样式（字体、字号、粗斜体、下划线、颜色、背景色）在 attributes 中的 Key；新样式追加，Key 为其序号。
    /// </summary>
    private static int GetAttributeKey(Run run, List<TextAttribute> attributes, int letterSpacing)
    {
        // Any weight above Normal (400), for example SemiBold at 600, counts as bold, since the
        // model only knows bold or not bold.
        var bold = run.FontWeight.ToOpenTypeWeight() > FontWeights.Normal.ToOpenTypeWeight();
        // Only Normal is excluded, so Oblique also counts as italic.
        var italic = run.FontStyle != FontStyles.Normal;
        // The size is rounded to a whole number, for example 14.6 becomes 15, so runs that differ
        // only by a fractional size share one key.
        var textInfo = new TextInfo
        {
            Font = new CustomFont
            {
                Family = new ObservableCollection<string> { WpfFontFamilyLoader.ToProtocolName(run.FontFamily?.Source ?? CustomFontManager.DefaultFontName) },
                Size = (int)Math.Round(run.FontSize),
                Style = bold && italic ? CustomFontStyle.BOLD_ITALIC : bold ? CustomFontStyle.BOLD : italic ? CustomFontStyle.ITALIC : CustomFontStyle.NORMAL,
                IsUnderline = HasUnderline(run)
            },
            TextColor = ToHex(run.Foreground),
            BackgroundColor = ToHex(run.Background),
            LetterSpacing = letterSpacing
        };
        // Letter spacing is not compared because all runs in one conversion receive the same
        // value; the first equal entry is reused.
        var existing = attributes.FirstOrDefault(a =>
            a.TextInfo.Font.Family[0] == textInfo.Font.Family[0] && a.TextInfo.Font.Size == textInfo.Font.Size &&
            a.TextInfo.Font.Style == textInfo.Font.Style && a.TextInfo.Font.IsUnderline == textInfo.Font.IsUnderline &&
            a.TextInfo.TextColor == textInfo.TextColor && a.TextInfo.BackgroundColor == textInfo.BackgroundColor);
        if (existing != null)
        {
            return existing.Key;
        }
        // The first new style gets Key 0 and the third distinct style gets Key 2.
        attributes.Add(new TextAttribute { Key = attributes.Count, TextInfo = textInfo });
        return attributes.Count - 1;
    }

    /// <summary>
    /// 文字段或其所在的 Span/段落带下划线
    /// </summary>
    private static bool HasUnderline(Run run)
    {
        // Climbs from the run through its parent Spans and Paragraph; the loop stops at the first
        // parent that is not a TextElement, such as the FlowDocument.
        for (DependencyObject element = run; element is TextElement textElement; element = textElement.Parent)
        {
            // A parent that is neither an Inline nor a Paragraph, such as a Section or ListItem,
            // yields null, and the climb continues past it.
            var decorations = element is Inline inline ? inline.TextDecorations : (element as Paragraph)?.TextDecorations;
            if (decorations != null && decorations.Any(d => d.Location == TextDecorationLocation.Underline))
            {
                return true;
            }
        }
        return false;
    }

    private static Run ToRun(Seg seg, TextInfo textInfo)
    {
        // Null content becomes an empty Run rather than being skipped, so the number of segments
        // is kept.
        var run = new Run(seg.Content ?? string.Empty);
        if (textInfo == null)
        {
            return run;
        }
        var family = textInfo.Font?.Family?.FirstOrDefault();
        if (!string.IsNullOrEmpty(family))
        {
            // A registered custom font supplies its loaded FontFamily; otherwise the name is
            // passed to WPF as a family name.
            run.FontFamily = CustomFontManager.Instance.TryGetRegisteredFont(family, out var font) && font.FontFamily != null
                ? font.FontFamily
                : new FontFamily(family);
        }
        if (textInfo.Font?.Size > 0)
        {
            run.FontSize = textInfo.Font.Size;
        }
        var style = textInfo.Font?.Style ?? CustomFontStyle.NORMAL;
        // Weight and style are always set, so an unstyled segment is explicitly normal rather than
        // inheriting bold or italic.
        run.FontWeight = style is CustomFontStyle.BOLD or CustomFontStyle.BOLD_ITALIC ? FontWeights.Bold : FontWeights.Normal;
        run.FontStyle = style is CustomFontStyle.ITALIC or CustomFontStyle.BOLD_ITALIC ? FontStyles.Italic : FontStyles.Normal;
        if (textInfo.Font?.IsUnderline == true)
        {
            run.TextDecorations = TextDecorations.Underline;
        }
        // An empty text colour leaves Foreground unset, so the document-level foreground taken
        // from current applies. The background, by contrast, always gets a brush, which is
        // transparent when the string is empty.
        if (!string.IsNullOrEmpty(textInfo.TextColor))
        {
            run.Foreground = ToBrush(textInfo.TextColor);
        }
        run.Background = ToBrush(textInfo.BackgroundColor);
        return run;
    }

    private static string ToHex(Brush brush)
    {
        // Gradient, image and null brushes all map to transparent.
        return brush is SolidColorBrush solid ? ColorHelper.ColorToHex(solid.Color) : Transparent;
    }

    private static SolidColorBrush ToBrush(string hex)
    {
        return new SolidColorBrush(ColorHelper.HexToColor(string.IsNullOrEmpty(hex) ? Transparent : hex));
    }
}
