/*
 * Turns beautified HTML into an ordered list of layers, one per distinct data-eid value. Parse
 * scans each opening tag that carries data-eid and reads position, size and font values from its
 * inline style through ParseStyle and ParsePx. It then builds either an image layer, with the path
 * mapped by ResolveLocalPath, or a text layer, with tag-stripped content taken by
 * ExtractInnerText. Repeated ids are merged by PreferImage, and the list keeps the order in which
 * each id was first seen. Every pattern shares a one-second match timeout, so pathological input
 * throws a timeout exception rather than hanging.
 */
#nullable disable

using System.Globalization;
using System.Text.RegularExpressions;
using Brireria.Core.AiBeautify.Model;

namespace Brireria.Core.AiBeautify.Asset;

/// <summary>
/// 从美化后的 HTML 提取 data-eid 图层：img 或带 src 的元素 → image；其余带 eid 的元素 → text（取标签内文本）。
/// 图片 src 映射到本地 images 目录下的绝对路径，http/https 地址原样保留。
/// </summary>
public static class AiBeautifyHtmlLayerParser
{
    /// <summary>已 <see cref="RegexOptions.Compiled"/> 的正则，紧密限定 matchTimeout 防止灾变</summary>
    private static readonly TimeSpan RegexTimeout = TimeSpan.FromSeconds(1);
    /// <summary>
    /// Group 1 is the tag name, group 2 is all attribute text including data-eid, and group 3 is
    /// the eid value in single or double quotes. The optional trailing slash lets self-closing tags
    /// match.
    /// </summary>
    private static readonly Regex OpenTagRegex = new(@"<(\w+)\b([^>]*?\bdata-eid\s*=\s*[""']([^""']+)[""'][^>]*?)\/?>",
        RegexOptions.Compiled | RegexOptions.IgnoreCase, RegexTimeout);
    private static readonly Regex SrcRegex = new(@"\bsrc\s*=\s*[""']([^""']+)[""']",
        RegexOptions.Compiled | RegexOptions.IgnoreCase, RegexTimeout);
    /// <summary>
    /// The backreference to q makes the closing quote match the opening one, so
    /// style="font-family:'A'" keeps its inner single quotes.
    /// </summary>
    private static readonly Regex StyleAttributeRegex = new(@"\bstyle\s*=\s*(?<q>[""'])(.*?)\k<q>",
        RegexOptions.Compiled | RegexOptions.IgnoreCase, RegexTimeout);
    /// <summary>
    /// A property must start the declaration list or follow a semicolon, so margin-left or
    /// border-color are not read as left or color.
    /// </summary>
    private static readonly Regex StylePropertyRegex = new(@"(?:^|;)\s*(left|top|width|height|font-family|font-size|color)\s*:\s*([^;]+)",
        RegexOptions.Compiled | RegexOptions.IgnoreCase, RegexTimeout);
    private static readonly Regex StripTagsRegex = new(@"<[^>]+>", RegexOptions.Compiled, RegexTimeout);
    /// <summary>
    /// These tags have no closing tag, so text layers built on them get null text instead of a
    /// search for one.
    /// </summary>
    private static readonly HashSet<string> VoidElements = new(StringComparer.OrdinalIgnoreCase)
    {
        "img", "br", "hr", "input", "meta", "link", "area", "base", "col", "embed", "source", "track", "wbr"
    };

    public static IReadOnlyList<AiBeautifyLayer> Parse(string html, string imagesRoot)
    {
        // Blank html returns no layers before imagesRoot is checked, so a blank imagesRoot only
        // throws when there is markup to parse.
        if (string.IsNullOrWhiteSpace(html))
        {
            return Array.Empty<AiBeautifyLayer>();
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(imagesRoot);
        var orderedIds = new List<string>();
        var byId = new Dictionary<string, AiBeautifyLayer>(StringComparer.Ordinal);
        foreach (Match match in OpenTagRegex.Matches(html))
        {
            var tagName = match.Groups[1].Value;
            var attrs = match.Groups[2].Value;
            var eid = match.Groups[3].Value;
            var styles = ParseStyle(attrs);
            var srcMatch = SrcRegex.Match(attrs);
            var hasSrc = srcMatch.Success;
            var srcPath = hasSrc ? srcMatch.Groups[1].Value : null;

            AiBeautifyLayer layer;
            // An img without src still becomes an image layer with a null Src. Any other tag
            // becomes an image once it has a src value.
            if (tagName.Equals("img", StringComparison.OrdinalIgnoreCase) || !string.IsNullOrWhiteSpace(srcPath))
            {
                layer = new AiBeautifyLayer
                {
                    Id = eid,
                    Type = "image",
                    Left = styles.Left,
                    Top = styles.Top,
                    Width = styles.Width,
                    Height = styles.Height,
                    Src = ResolveLocalPath(srcPath, imagesRoot),
                };
            }
            else
            {
                var innerStart = match.Index + match.Length;
                var innerText = ExtractInnerText(html, innerStart, tagName);
                layer = new AiBeautifyLayer
                {
                    Id = eid,
                    Type = "text",
                    Left = styles.Left,
                    Top = styles.Top,
                    Width = styles.Width,
                    Height = styles.Height,
                    Text = innerText,
                    Font = styles.FontFamily,
                    FontSize = styles.FontSize,
                    Color = styles.Color,
                };
            }

            // If eid "a" is seen as text and then as image, the image is kept. Image then text
            // also keeps the image, and text then text keeps the later text.
            if (byId.TryGetValue(eid, out var existing))
            {
                // 同 eid 重复：优先有图的那一项；否则取后出现的（数组顺序=首见顺序）
                layer = PreferImage(existing, layer);
            }

            // This runs before the assignment below, so an id is appended only on its first
            // occurrence and its position never moves.
            if (!byId.ContainsKey(eid))
            {
                orderedIds.Add(eid);
            }

            byId[eid] = layer;
        }

        return orderedIds.Select(id => byId[id]).ToList();
    }

    public static string ResolveLocalPath(string src, string imagesRoot)
    {
        if (string.IsNullOrWhiteSpace(src))
        {
            return null;
        }

        if (src.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || src.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            return src;
        }

        // Backslashes are normalized first, so "images\p1.png" and "./images/p1.png" both become
        // imagesRoot combined with "p1.png". A src ending in a slash has no file name and yields
        // null.
        var fileName = Path.GetFileName(src.Replace('\\', '/'));
        if (string.IsNullOrWhiteSpace(fileName))
        {
            return null;
        }

        return Path.Combine(imagesRoot, fileName);
    }

    private static AiBeautifyLayer PreferImage(AiBeautifyLayer existing, AiBeautifyLayer incoming)
    {
        if (string.Equals(incoming.Type, "image", StringComparison.Ordinal))
        {
            return incoming;
        }

        if (string.Equals(existing.Type, "image", StringComparison.Ordinal))
        {
            return existing;
        }

        return incoming;
    }

    /// <summary>
    /// 从开始标签结束位置截取直到匹配闭合标签前的内容，重新做轻量 StripTags。
    /// </summary>
    private static string ExtractInnerText(string html, int startIndex, string tagName)
    {
        if (VoidElements.Contains(tagName))
        {
            return null;
        }

        // This matches the first closing tag of the same name after the opening tag, ignoring case
        // and allowing whitespace before the bracket. Without one, the text is null.
        var closeTag = "</" + Regex.Escape(tagName) + @"\s*>";
        var closeMatch = Regex.Match(html[startIndex..], closeTag, RegexOptions.IgnoreCase, RegexTimeout);
        if (!closeMatch.Success)
        {
            return null;
        }

        var rawInner = html[startIndex..(startIndex + closeMatch.Index)];
        // Nested tags are removed, but entities stay as written, and outer whitespace is trimmed.
        return StripTagsRegex.Replace(rawInner, string.Empty).Trim();
    }

    private sealed record StyleValues(
        double Left,
        double Top,
        double Width,
        double Height,
        string FontFamily,
        double? FontSize,
        string Color);

    private static StyleValues ParseStyle(string attrs)
    {
        double left = 0, top = 0, width = 0, height = 0;
        string fontFamily = null;
        double? fontSize = null;
        string color = null;

        // Only the first style attribute is read. Without one, every number stays 0 and the font
        // fields stay null.
        var styleMatch = StyleAttributeRegex.Match(attrs);
        if (!styleMatch.Success)
        {
            return new StyleValues(left, top, width, height, fontFamily, fontSize, color);
        }

        // Group q is named, so it is numbered after the unnamed groups, and index 1 is the value
        // inside the quotes. A repeated property overwrites the earlier one.
        foreach (Match m in StylePropertyRegex.Matches(styleMatch.Groups[1].Value))
        {
            var prop = m.Groups[1].Value.ToLowerInvariant();
            var raw = m.Groups[2].Value.Trim();
            switch (prop)
            {
                case "left": left = ParsePx(raw); break;
                case "top": top = ParsePx(raw); break;
                case "width": width = ParsePx(raw); break;
                case "height": height = ParsePx(raw); break;
                case "font-family": fontFamily = raw.Trim('\'', '"'); break;
                // A font-size that is present but cannot be parsed, such as "12pt", becomes 0
                // rather than null.
                case "font-size": fontSize = ParsePx(raw); break;
                case "color": color = raw; break;
            }
        }

        return new StyleValues(left, top, width, height, fontFamily, fontSize, color);
    }

    private static double ParsePx(string value)
    {
        value = value.Trim();
        if (value.EndsWith("px", StringComparison.OrdinalIgnoreCase))
        {
            value = value[..^2];
        }
        // An optional px suffix is dropped and the rest is parsed in invariant culture, so
        // "12.5px" gives 12.5, while "50%" or "auto" give 0.
        return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? n : 0;
    }
}
