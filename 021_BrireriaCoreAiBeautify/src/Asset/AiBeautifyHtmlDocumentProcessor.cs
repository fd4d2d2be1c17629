/*
 * Cleans up AI-generated poster HTML so a later capture step can open it reliably. Process strips
 * an optional Markdown fence, parses the markup with AngleSharp, and runs a fixed series of
 * rewrites on the one shared document. These rewrites swap image URLs for local paths, replace
 * font declarations, drop nowrap rules, trim text nodes, and insert charset, viewport and
 * boot-style tags. ExtractRemoteImageUrls parses the same way but only collects absolute http(s)
 * image URLs and leaves the markup alone. Elements this class inserts carry a marker attribute set
 * to ManagedValue, so running it again replaces them instead of stacking copies.
 */
using AngleSharp;
using AngleSharp.Dom;
using AngleSharp.Html.Dom;
using AngleSharp.Html.Parser;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Brireria.Core.AiBeautify.Asset;

/// <summary>
/// AI 美化 HTML 裁剪委托文本处理器。
/// </summary>
public sealed class AiBeautifyHtmlDocumentProcessor
{
    /// <summary>
    /// Value of the marker attributes on style elements this class generates; the boot-style and
    /// font cleanup match on it to find and remove their earlier output.
    /// </summary>
    private const string ManagedValue = "ai-beautify";
    // 本地化字体样式的标记属性名。
    private const string FontFaceMarker = "data-nv-font-face";
    /// <summary>
    /// Marker attribute for the generated boot style, matched together with ManagedValue.
    /// </summary>
    private const string BootStyleMarker = "data-nv-boot-style";
    private const string ViewportContent = "width=device-width, initial-scale=1.0, maximum-scale=1.0, user-scalable=no";
    private const string BootFallbackBackground = "#1C1C1C";
    /// <summary>
    /// The background placeholder in this CSS is filled in by EnsureBootStyle. Until something adds
    /// the poster-editor-ready class to html, body stays hidden while the html canvas background
    /// shows.
    /// </summary>
    private const string BootCss =
        "html,\r\n" +
        "body {\r\n" +
        "  margin: 0;\r\n" +
        "  overflow: hidden;\r\n" +
        "}\r\n" +
        "\r\n" +
        "html {\r\n" +
        "  background: __BOOT_CANVAS_BACKGROUND__;\r\n" +
        "}\r\n" +
        "\r\n" +
        "body {\r\n" +
        "  background: transparent !important;\r\n" +
        "}\r\n" +
        "\r\n" +
        "html:not(.poster-editor-ready) body {\r\n" +
        "  visibility: hidden;\r\n" +
        "}";
    /// <summary>
    /// The quote group is back-referenced, so the closing quote must match the opening one. The url
    /// group stops at quotes and ')'. For example, url( 'a.png' ) yields url a.png with quote '.
    /// The one-second timeout makes a runaway match throw instead of hanging.
    /// </summary>
    private static readonly Regex CssUrlRegex = new("url\\(\\s*(?<quote>['\"]?)(?<url>[^'\")]+)\\k<quote>\\s*\\)", RegexOptions.IgnoreCase | RegexOptions.Compiled, TimeSpan.FromSeconds(1));
    /// <summary>
    /// Matches a nowrap declaration together with its optional trailing semicolon, so removing it
    /// leaves no stray separator.
    /// </summary>
    private static readonly Regex NoWrapRegex = new("white-space\\s*:\\s*nowrap\\s*;?", RegexOptions.IgnoreCase | RegexOptions.Compiled, TimeSpan.FromSeconds(1));

    /// <summary>
    /// 处理返回 HTML，替换图片并确保可被后续 HtmlCapture 稳定打开。
    /// </summary>
    public string Process(string rawHtml, IReadOnlyDictionary<string, string> imageSrcMap, IReadOnlyCollection<AiBeautifyLocalizedFont> fonts)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(rawHtml);
        ArgumentNullException.ThrowIfNull(imageSrcMap);
        ArgumentNullException.ThrowIfNull(fonts);

        var cleanHtml = StripMarkdownHtmlFence(rawHtml);

        var document = new HtmlParser().ParseDocument(cleanHtml);
        var head = document.Head ?? throw new InvalidDataException("AI 美化 HTML 缺少 head 节点且无法自动修复。");

        // Img sources are rewritten first, so the boot background built at the end sees the local
        // paths rather than the original URLs.
        RewriteImages(document, imageSrcMap);
        RewriteFontStyles(document, head, fonts);
        RewriteCssImages(document, imageSrcMap);
        RemoveNoWrap(document);
        NormalizeTextNodes(document);
        NormalizeCharset(document, head);
        NormalizeViewport(document, head);
        EnsureBootStyle(document, head);

        var documentElement = document.DocumentElement ?? throw new InvalidDataException("AI 美化 HTML 缺少根节点。");
        // Only the root element is serialized, so any doctype in the input is dropped and replaced
        // by this fixed HTML5 doctype.
        return "<!DOCTYPE html>\n" + documentElement.OuterHtml;
    }

    internal static IReadOnlyCollection<string> ExtractRemoteImageUrls(string rawHtml)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(rawHtml);

        var cleanHtml = StripMarkdownHtmlFence(rawHtml);
        var document = new HtmlParser().ParseDocument(cleanHtml);

        var urls = new HashSet<string>(StringComparer.Ordinal);
        foreach (var style in document.QuerySelectorAll("style"))
        {
            // At-import and font-face rules are removed before scanning, so font files are not
            // collected; inline style attributes are scanned as they are.
            AddRemoteUrls(AiBeautifyCssAtRuleStripper.RemoveImportsAndFontFaces(style.TextContent ?? string.Empty), urls);
        }

        foreach (var style in document.QuerySelectorAll("[style]"))
        {
            AddRemoteUrls(style.GetAttribute("style") ?? string.Empty, urls);
        }

        foreach (var image in document.QuerySelectorAll("img[src]"))
        {
            var src = image.GetAttribute("src");
            if (src is not null && IsHttpUrl(src))
            {
                urls.Add(src);
            }
        }

        return [.. urls];
    }

    /// <summary>
    /// Unwraps a reply like "```html\n&lt;html&gt;…&lt;/html&gt;\n```". The first line must be ```
    /// or ```html, ignoring case, and the last "\n```" must be followed only by the closing fence.
    /// For that example, the text between the first line break and the closing fence is returned
    /// trimmed. With no line break, no opening fence or no closing fence, the trimmed input is
    /// returned unchanged.
    /// </summary>
    internal static string StripMarkdownHtmlFence(string value)
    {
        var trimmed = value.Trim();
        var firstBreak = trimmed.IndexOfAny(['\r', '\n']);
        if (firstBreak < 0)
        {
            return trimmed;
        }

        var firstLine = trimmed[..firstBreak].Trim();
        if (!firstLine.Equals("```", StringComparison.Ordinal)
            && !firstLine.Equals("```html", StringComparison.OrdinalIgnoreCase))
        {
            return trimmed;
        }

        // The closing fence is searched from the end, so a ``` block inside the HTML does not cut
        // the content short.
        var closingFence = trimmed.LastIndexOf("\n```", StringComparison.Ordinal);
        if (closingFence < 0 || !trimmed[(closingFence + 1)..].Trim().Equals("```", StringComparison.Ordinal))
        {
            return trimmed;
        }

        // A fence pair around nothing but whitespace is an error rather than an empty document.
        var innerHtml = trimmed[(firstBreak + 1)..closingFence].Trim();
        if (string.IsNullOrWhiteSpace(innerHtml))
        {
            throw new InvalidDataException("AI 美化返回的 HTML 围栏内容为空。");
        }

        return innerHtml;
    }

    private static void RewriteImages(IDocument document, IReadOnlyDictionary<string, string> imageSrcMap)
    {
        // Mapped paths get backslashes turned into forward slashes. Lookup is by exact ordinal
        // match against the raw src value, so a src differing in case or spacing is left alone.
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var pair in imageSrcMap)
        {
            map[pair.Key] = NormalizeWebPath(pair.Value);
        }

        foreach (var image in document.QuerySelectorAll("img[src]"))
        {
            var src = image.GetAttribute("src");
            if (src is not null && map.TryGetValue(src, out var replacement))
            {
                image.SetAttribute("src", replacement);
            }
        }
    }

    private static void RewriteCssImages(IDocument document, IReadOnlyDictionary<string, string> imageSrcMap)
    {
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var pair in imageSrcMap)
        {
            map[pair.Key] = NormalizeWebPath(pair.Value);
        }

        foreach (var style in document.QuerySelectorAll("style").ToArray())
        {
            style.TextContent = RewriteCssUrls(style.TextContent ?? string.Empty, map);
        }

        foreach (var element in document.QuerySelectorAll("[style]").ToArray())
        {
            var styleAttribute = element.GetAttribute("style");
            if (styleAttribute is not null)
            {
                element.SetAttribute("style", RewriteCssUrls(styleAttribute, map));
            }
        }
    }

    private static string RewriteCssUrls(string css, IReadOnlyDictionary<string, string> imageSrcMap)
    {
        // Only URLs that are keys of the map are replaced; every other url() is returned exactly
        // as matched.
        return CssUrlRegex.Replace(css, match =>
        {
            var originalUrl = match.Groups["url"].Value.Trim();
            if (!imageSrcMap.TryGetValue(originalUrl, out var replacement))
            {
                return match.Value;
            }

            var quote = match.Groups["quote"].Value;
            // The replacement keeps the original quote style but drops any spaces inside the
            // parentheses; the path is escaped so a quote or backslash in it cannot end the CSS
            // string early.
            return $"url({quote}{EscapeCssString(replacement)}{quote})";
        });
    }

    private static void AddRemoteUrls(string css, ISet<string> urls)
    {
        foreach (Match match in CssUrlRegex.Matches(css))
        {
            var value = match.Groups["url"].Value.Trim();
            if (IsHttpUrl(value))
            {
                urls.Add(value);
            }
        }
    }

    /// <summary>
    /// 清理资产本地化写入的 data-nv-font-face 样式，剥离其余 style 中的 @import 与 @font-face，
    /// 再把本地化字体的 @font-face 追加到 head 末尾；没有可用字体时不创建 style。
    /// </summary>
    private static void RewriteFontStyles(IDocument document, IElement head, IReadOnlyCollection<AiBeautifyLocalizedFont> fonts)
    {
        // Font styles from an earlier run are removed first, so the remaining loop strips only the
        // page's own styles.
        foreach (var fontStyle in document.QuerySelectorAll($"style[{FontFaceMarker}='{ManagedValue}']").ToArray())
        {
            fontStyle.Remove();
        }

        // Any style element left with nothing after stripping at-import and font-face rules is
        // deleted entirely.
        foreach (var style in document.QuerySelectorAll("style").ToArray())
        {
            var cleaned = AiBeautifyCssAtRuleStripper.RemoveImportsAndFontFaces(style.TextContent ?? string.Empty);
            if (string.IsNullOrWhiteSpace(cleaned))
            {
                style.Remove();
            }
            else
            {
                style.TextContent = cleaned;
            }
        }

        if (fonts.Count == 0)
        {
            return;
        }

        // Fonts with a blank family or path are skipped. If all are skipped, the builder stays
        // empty and no style element is added.
        var builder = new StringBuilder();
        foreach (var font in fonts)
        {
            if (string.IsNullOrWhiteSpace(font.Family) || string.IsNullOrWhiteSpace(font.RelativePath))
            {
                continue;
            }

            builder.AppendLine("@font-face {")
                .Append("  font-family: '").Append(EscapeCssString(font.Family)).AppendLine("';")
                .Append("  src: url('").Append(EscapeCssString(NormalizeWebPath(font.RelativePath))).AppendLine("');")
                .AppendLine("  font-display: swap;")
                .AppendLine("}");
        }

        if (builder.Length == 0)
        {
            return;
        }

        var fontStyleElement = document.CreateElement("style");
        fontStyleElement.SetAttribute(FontFaceMarker, ManagedValue);
        fontStyleElement.TextContent = builder.ToString();
        head.AppendChild(fontStyleElement);
    }

    /// <summary>
    /// An existing charset declaration is kept as it is; otherwise UTF-8 is declared as the first
    /// child of head.
    /// </summary>
    private static void NormalizeCharset(IDocument document, IElement head)
    {
        if (head.QuerySelector("meta[charset]") is not null)
        {
            return;
        }

        var meta = document.CreateElement("meta");
        meta.SetAttribute("charset", "UTF-8");
        head.InsertBefore(meta, head.FirstChild);
    }

    private static void RemoveNoWrap(IDocument document)
    {
        foreach (var style in document.QuerySelectorAll("style").ToArray())
        {
            var css = style.TextContent ?? string.Empty;
            var rewritten = NoWrapRegex.Replace(css, string.Empty);
            if (!ReferenceEquals(css, rewritten))
            {
                style.TextContent = rewritten;
            }
        }

        foreach (var element in document.QuerySelectorAll("[style]").ToArray())
        {
            var style = element.GetAttribute("style");
            if (string.IsNullOrEmpty(style))
            {
                continue;
            }

            var rewritten = NoWrapRegex.Replace(style, string.Empty);
            if (!string.Equals(style, rewritten, StringComparison.Ordinal))
            {
                element.SetAttribute("style", rewritten);
            }
        }
    }

    /// <summary>
    /// Trims text nodes in body. For example, "  Hello  " between two sibling elements becomes "
    /// Hello ", while the same text as an only child becomes "Hello". A space is kept on a side
    /// only when that side had whitespace and a neighbouring node.
    /// </summary>
    private static void NormalizeTextNodes(IDocument document)
    {
        if (document.Body is null)
        {
            return;
        }

        foreach (var textNode in document.Body.Descendants<IText>().ToArray())
        {
            if (IsInsideWhitespaceSensitiveElement(textNode))
            {
                continue;
            }

            var text = textNode.TextContent;
            if (string.IsNullOrWhiteSpace(text))
            {
                // Whitespace-only text nodes are left untouched. Other nodes lose only leading and
                // trailing whitespace, keeping one space on a side that has a sibling node.
                continue;
            }

            var trimmed = text.Trim();
            if (textNode.PreviousSibling is not null && char.IsWhiteSpace(text[0]))
            {
                trimmed = " " + trimmed;
            }

            if (textNode.NextSibling is not null && char.IsWhiteSpace(text[^1]))
            {
                trimmed += " ";
            }
            if (!string.Equals(text, trimmed, StringComparison.Ordinal))
            {
                textNode.TextContent = trimmed;
            }
        }
    }

    /// <summary>
    /// Walks every ancestor, so text nested at any depth inside pre, textarea, script or style is
    /// skipped.
    /// </summary>
    private static bool IsInsideWhitespaceSensitiveElement(INode node)
    {
        for (INode? current = node.Parent; current is not null; current = current.Parent)
        {
            var name = current.NodeName.ToLowerInvariant();
            if (name == "pre" || name == "textarea" || name == "script" || name == "style")
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Every viewport meta in head is removed, whatever its content, and one fixed viewport meta is
    /// appended to the end of head.
    /// </summary>
    private static void NormalizeViewport(IDocument document, IElement head)
    {
        foreach (var meta in head.QuerySelectorAll("meta").ToArray())
        {
            if (string.Equals(meta.GetAttribute("name"), "viewport", StringComparison.OrdinalIgnoreCase))
            {
                meta.Remove();
            }
        }

        var viewport = document.CreateElement("meta");
        viewport.SetAttribute("name", "viewport");
        viewport.SetAttribute("content", ViewportContent);
        head.AppendChild(viewport);
    }

    /// <summary>
    /// 写入启动样式：隐藏未就绪的 body，并以画布背景（满铺封面图或回退色）填充 html。
    /// </summary>
    public static void EnsureBootStyle(IDocument document, IElement head)
    {
        // Removing earlier boot styles lets this public method run more than once and still leave
        // a single boot style, appended last in head.
        foreach (var bootStyle in document.QuerySelectorAll($"style[{BootStyleMarker}='{ManagedValue}']").ToArray())
        {
            bootStyle.Remove();
        }

        var style = document.CreateElement("style");
        style.SetAttribute(BootStyleMarker, ManagedValue);
        style.TextContent = BootCss.Replace("__BOOT_CANVAS_BACKGROUND__", BuildBootCanvasBackground(document), StringComparison.Ordinal);
        head.AppendChild(style);
    }

    /// <summary>
    /// Uses the first img, in document order, that has a non-empty src not starting with data: and
    /// that passes IsFullBleedCoverImage. Its escaped src becomes a centered cover background;
    /// otherwise the fallback color is used.
    /// </summary>
    private static string BuildBootCanvasBackground(IDocument document)
    {
        foreach (var image in document.QuerySelectorAll("img"))
        {
            var src = image.GetAttribute("src");
            if (string.IsNullOrWhiteSpace(src) || src.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var style = image.GetAttribute("style") ?? string.Empty;
            if (IsFullBleedCoverImage(image, style))
            {
                return "#1C1C1C url('" + EscapeCssString(src) + "') center / cover no-repeat";
            }
        }

        return BootFallbackBackground;
    }

    private static bool IsFullBleedCoverImage(IElement image, string style)
    {
        // Only inline styles are checked; object-fit set in a style sheet does not count.
        if (!Regex.IsMatch(style, "object-fit\\s*:\\s*cover", RegexOptions.IgnoreCase, TimeSpan.FromSeconds(1)))
        {
            return false;
        }

        if (FindCanvasSize(image) is not { } canvas)
        {
            return false;
        }

        var left = MatchCssPixelValue(style, "left");
        var top = MatchCssPixelValue(style, "top");
        var width = MatchCssPixelValue(style, "width");
        var height = MatchCssPixelValue(style, "height");

        // Each value must be in px or be a unitless zero. For example, left:0; top:0;
        // width:1080px; height:1920px matches a canvas marked 1080 by 1920. A missing property
        // gives null and fails the check.
        return left == 0m
            && top == 0m
            && width == canvas.Width
            && height == canvas.Height;
    }

    private static (decimal Width, decimal Height)? FindCanvasSize(IElement image)
    {
        // The nearest ancestor where both canvas attributes parse as positive numbers wins.
        // Ancestors with missing or invalid values are skipped and the search keeps going up.
        for (var current = image.ParentElement; current is not null; current = current.ParentElement)
        {
            var widthText = current.GetAttribute("data-canvas-w");
            var heightText = current.GetAttribute("data-canvas-h");
            if (decimal.TryParse(widthText, out var width)
                && decimal.TryParse(heightText, out var height)
                && width > 0
                && height > 0)
            {
                return (width, height);
            }
        }

        return null;
    }

    private static decimal? MatchCssPixelValue(string style, string property)
    {
        // The property must start the string or follow a semicolon, so looking up width does not
        // match inside max-width. Only the first occurrence is read.
        var match = Regex.Match(
            style,
            "(?:^|;)\\s*" + property + "\\s*:\\s*([+-]?[\\d.]+)(px)?",
            RegexOptions.IgnoreCase,
            TimeSpan.FromSeconds(1));
        if (!match.Success || !decimal.TryParse(match.Groups[1].Value, out var value))
        {
            return null;
        }

        // A number without px is accepted only when it is zero. "width: 1080" and "width: 50%"
        // both give null, while "left: 0" gives 0.
        if (!match.Groups[2].Success && value != 0)
        {
            return null;
        }

        return value;
    }

    private static string NormalizeWebPath(string value)
    {
        return value.Replace('\\', '/');
    }

    /// <summary>
    /// Accepts only absolute http and https URLs; relative paths and data: URIs are rejected.
    /// </summary>
    private static bool IsHttpUrl(string value)
    {
        return Uri.TryCreate(value, UriKind.Absolute, out var uri)
            && (uri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
                || uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase));
    }

    private static string EscapeCssString(string value)
    {
        // Backslashes are doubled first so the escapes added next are not doubled again. Carriage
        // returns are dropped, and each line feed becomes the CSS escape \A followed by a space.
        return value
            .Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace("'", "\\'", StringComparison.Ordinal)
            .Replace("\r", string.Empty, StringComparison.Ordinal)
            .Replace("\n", "\\A ", StringComparison.Ordinal);
    }
}
