/*
 * Converts imported design elements into widget containers, one container per top-level element,
 * and returns null for any element it cannot or will not convert. TryConvertAsync picks a path
 * from the element's type string. Images and GIFs become media widgets, fetched through the media
 * pipeline when downloading is on. Text becomes a rich-text widget with scaled font metrics. A
 * group becomes one container whose children are laid out relative to the group's bounding box.
 * Every position goes through the context's MapDesignRect. SkippedTypes and Warnings build up over
 * all calls on one instance, so a caller reads them after converting a whole page.
 */
using System.Globalization;
using Newtonsoft.Json.Linq;
using System.Text.RegularExpressions;
using Brireria.Base.Utils.Helper;
using Brireria.Core.Program.Helper;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.Enums;
using Brireria.Core.Program.Models.JsonModel;
using Brireria.Core.Program.Models.JsonModel.RichText;
using Brireria.Core.Program.PolotnoImport.Font;
using Brireria.Core.Program.PolotnoImport.Media;
using Brireria.Core.Program.PolotnoImport.Model;

namespace Brireria.Core.Program.PolotnoImport.Builders;

public sealed class ElementConverter
{
    private readonly FontPipeline _fonts;
    private readonly MediaPipeline _media;
    private readonly PolotnoTransformContext _ctx;
    /// <summary>
    /// Used as the duration of image and text widgets only; GIFs take their duration from the
    /// element's own media duration.
    /// </summary>
    private readonly long _defaultWidgetDurationMs;
    /// <summary>
    /// When true, image and GIF sources are fetched to local files, and a failed fetch drops the
    /// element. When false, the raw Src string is used as both path and data source.
    /// </summary>
    private readonly bool _downloadResources;

    /// <summary>
    /// Distinct type names that produced no widget, in the trimmed lower-case form passed to Skip,
    /// each added once under a case-insensitive check.
    /// </summary>
    public List<string> SkippedTypes { get; } = new();

    /// <summary>
    /// Collects messages for failed downloads, nested groups that were not expanded and text
    /// animations that were not mapped; conversion goes on after each one.
    /// </summary>
    public List<string> Warnings { get; } = new();

    public ElementConverter(FontPipeline fonts, MediaPipeline media, PolotnoTransformContext ctx, long defaultWidgetDurationMs = 10000, bool downloadResources = true)
    {
        _fonts = fonts;
        _media = media;
        _ctx = ctx;
        _defaultWidgetDurationMs = defaultWidgetDurationMs;
        _downloadResources = downloadResources;
    }

    private int CanvasW => _ctx.OutputWidth;

    private int CanvasH => _ctx.OutputHeight;

    /// <summary>
    /// Falls back to 1.0 when the context scale is zero or negative, so text sizes and stroke
    /// widths are never scaled to zero or flipped in sign.
    /// </summary>
    private double LayoutScale => _ctx.LayoutScale > 0 ? _ctx.LayoutScale : 1.0;

    /// <summary>
    /// The type is trimmed and lower-cased before matching, so " Image " takes the image path. The
    /// result is null for skipped types, failed downloads, empty groups and images with no source;
    /// zOrder becomes the container's own z order.
    /// </summary>
    public async Task<WidgetContainerData?> TryConvertAsync(PolotnoElementDto element, int zOrder, CancellationToken ct)
    {
        var t = (element.Type ?? string.Empty).Trim().ToLowerInvariant();
        return t switch
        {
            "image" or "svg" => await ConvertImageAsync(element, zOrder, ct).ConfigureAwait(false),
            "gif" => await ConvertGifAsync(element, zOrder, ct).ConfigureAwait(false),
            "text" => ConvertText(element, zOrder),
            "group" => await ConvertGroupAsync(element, zOrder, ct).ConfigureAwait(false),
            "video" or "table" or "raw" or "line" or "figure" => Skip(t),
            _ => Skip(t),
        };
    }

    /// <summary>
    /// An empty type is not recorded. The result is always null, so the caller can return Skip(t)
    /// directly as "no container".
    /// </summary>
    private WidgetContainerData? Skip(string type)
    {
        if (!string.IsNullOrEmpty(type) && !SkippedTypes.Contains(type, StringComparer.OrdinalIgnoreCase))
            SkippedTypes.Add(type);
        return null;
    }

    /// <summary>
    /// Children that produce no widget are left out of both the widget list and the bounding box.
    /// For example, kept children at (10,20,100×50) and (60,40,200×30) give a box from (10,20) to
    /// (260,70), so the pattern is 250×50. If MapDesignRect returns a 500×100 activity rect, the
    /// second child lands at x = 50/250·500 = 100, y = 20/50·100 = 40, w = 400, h = 60 inside the
    /// container.
    /// </summary>
    private async Task<WidgetContainerData?> ConvertGroupAsync(PolotnoElementDto group, int zOrder, CancellationToken ct)
    {
        var children = group.Children;
        if (children.Count == 0)
            return null;

        var minX = double.MaxValue;
        var minY = double.MaxValue;
        var maxX = double.MinValue;
        var maxY = double.MinValue;

        var widgets = new List<WidgetData>();
        var geoms = new List<(double X, double Y, double W, double H)>();

        foreach (var child in children)
        {
            // Checked once per child, so cancelling stops a long group between children, including
            // between their downloads.
            ct.ThrowIfCancellationRequested();
            var childType = (child.Type ?? string.Empty).Trim().ToLowerInvariant();
            WidgetData? widget = childType switch
            {
                "image" or "svg" => await BuildImageWidgetAsync(child, ct).ConfigureAwait(false),
                "gif" => await BuildGifWidgetAsync(child, ct).ConfigureAwait(false),
                "text" => BuildTextWidget(child),
                _ => null,
            };
            // A nested group gets only a warning and is not flattened; any other non-empty unknown
            // type is recorded as skipped.
            if (widget == null)
            {
                if (childType == "group")
                    Warnings.Add("嵌套 group 未展开");
                else if (!string.IsNullOrEmpty(childType))
                    Skip(childType);
                continue;
            }

            var cx = child.X;
            var cy = child.Y;
            // Widths and heights below 1 are raised to 1, so every kept child adds a non-empty
            // extent to the box and to the scaling below.
            var cw = Math.Max(1, child.Width);
            var ch = Math.Max(1, child.Height);
            geoms.Add((cx, cy, cw, ch));
            minX = Math.Min(minX, cx);
            minY = Math.Min(minY, cy);
            maxX = Math.Max(maxX, cx + cw);
            maxY = Math.Max(maxY, cy + ch);
            widgets.Add(widget);
        }

        if (widgets.Count == 0)
            return null;

        if (minX == double.MaxValue)
        {
            minX = 0;
            minY = 0;
            maxX = CanvasW;
            maxY = CanvasH;
        }

        // The pattern size is raised to at least 16 design units. If that raise happens, the
        // children fill only part of the container, because they are scaled against the raised
        // size.
        var patternWidth = Math.Max(16, maxX - minX);
        var patternHeight = Math.Max(16, maxY - minY);
        var activity = _ctx.MapDesignRect(minX, minY, patternWidth, patternHeight);

        // Children are numbered 1, 2, 3… in their list order, and this z order is local to the
        // group container.
        for (var i = 0; i < widgets.Count; i++)
        {
            var (cx, cy, cw, ch) = geoms[i];
            var inContainerX = cx - minX;
            var inContainerY = cy - minY;
            // Each offset and size is a fraction of the pattern size times the mapped container
            // size, rounded to whole pixels. Sizes are at least 1 here and at least 16 after
            // CreateInContainerLayout.
            var mappedX = (int)Math.Round(inContainerX / patternWidth * activity.Width);
            var mappedY = (int)Math.Round(inContainerY / patternHeight * activity.Height);
            var mappedW = Math.Max(1, (int)Math.Round(cw / patternWidth * activity.Width));
            var mappedH = Math.Max(1, (int)Math.Round(ch / patternHeight * activity.Height));
            widgets[i].Layout = CreateInContainerLayout(mappedX, mappedY, mappedW, mappedH, activity.Width, activity.Height);
            widgets[i].ZOrder = i + 1;
        }

        // An empty or whitespace group name becomes "group".
        var name = string.IsNullOrWhiteSpace(group.Name) ? "group" : group.Name;
        var container = new WidgetContainerData
        {
            Uuid = Guid.NewGuid(),
            Name = name,
            ZOrder = zOrder,
            Enable = true,
            BackgroundColor = "#00000000",
            PickPolicy = "ORDER",
            PCType = 0,
            DuritionType = 0,
            Layout = CreateContainerLayout(activity),
        };

        foreach (var w in widgets)
            container.Contents.Widgets.Add(w);

        return container;
    }

    private async Task<WidgetContainerData?> ConvertImageAsync(PolotnoElementDto el, int zOrder, CancellationToken ct)
    {
        var widget = await BuildImageWidgetAsync(el, ct).ConfigureAwait(false);
        return widget == null ? null : CreateContainer(el, zOrder, widget);
    }

    private async Task<WidgetContainerData?> ConvertGifAsync(PolotnoElementDto el, int zOrder, CancellationToken ct)
    {
        var widget = await BuildGifWidgetAsync(el, ct).ConfigureAwait(false);
        return widget == null ? null : CreateContainer(el, zOrder, widget);
    }

    /// <summary>
    /// A widget built without downloading keeps the placeholder size of 1024. One built from a
    /// download records the local file's size, read from disk. Without a local file, the name falls
    /// back to the element name, then to "{Type}_{Id}".
    /// </summary>
    private async Task<WidgetData?> BuildImageWidgetAsync(PolotnoElementDto el, CancellationToken ct)
    {
        string originalPath;
        string dataSource;
        long fileSize = 1024;

        MediaLocalFile? local = null;
        if (_downloadResources)
        {
            local = await _media.EnsureImageAsync(el.Src, ct).ConfigureAwait(false);
            if (local == null)
            {
                Warnings.Add("图片跳过（下载失败）: " + el.Src);
                return null;
            }

            originalPath = local.AbsolutePath;
            dataSource = local.DataSourceFileName;
            fileSize = FileManager.GetFileSizeByFilePath(local.AbsolutePath);
        }
        else
        {
            if (string.IsNullOrWhiteSpace(el.Src))
                return null;

            originalPath = el.Src;
            dataSource = el.Src;
        }

        var name = local != null
            ? local.DisplayName
            : (string.IsNullOrWhiteSpace(el.Name) ? $"{el.Type}_{el.Id}" : el.Name);

        var showPic = ResolveShowPic(local, originalPath);
        var widget = new WidgetData
        {
            Name = name,
            Type = MediaTypeEnum.PICTURE.ToString(),
            OriginalType = MediaTypeEnum.PICTURE.ToString(),
            OriginalDataSource = originalPath,
            DataSource = dataSource,
            ShowPic = showPic,
            Duration = _defaultWidgetDurationMs,
            RepeatCount = 1,
            FileSize = fileSize,
            BackgroundColor = "#00000000",
            Enable = true,
            IsLoadingInfo = false,
        };

        return widget;
    }

    private async Task<WidgetData?> BuildGifWidgetAsync(PolotnoElementDto el, CancellationToken ct)
    {
        string originalPath;
        string dataSource;
        long fileSize = 1024;

        MediaLocalFile? local = null;
        if (_downloadResources)
        {
            local = await _media.EnsureGifAsync(el.Src, ct).ConfigureAwait(false);
            if (local == null)
            {
                Warnings.Add("GIF 跳过（下载失败）: " + el.Src);
                return null;
            }

            originalPath = local.AbsolutePath;
            dataSource = local.DataSourceFileName;
            fileSize = FileManager.GetFileSizeByFilePath(local.AbsolutePath);
        }
        else
        {
            if (string.IsNullOrWhiteSpace(el.Src))
                return null;

            originalPath = el.Src;
            dataSource = el.Src;
        }

        // MediaDuration is read as seconds, so 2.5 becomes 2500 ms. Zero, negative or
        // sub-millisecond values fall back to a fixed 10000 ms, not to the configured default
        // duration.
        var durationMs = (long)Math.Round(el.MediaDuration * 1000.0);
        if (durationMs <= 0)
            durationMs = 10000;

        var name = local != null
            ? local.DisplayName
            : (string.IsNullOrWhiteSpace(el.Name) ? $"gif_{el.Id}" : el.Name);

        var showPic = ResolveShowPic(local, originalPath);
        var widget = new WidgetData
        {
            Name = name,
            Type = MediaTypeEnum.GIF.ToString(),
            OriginalType = MediaTypeEnum.GIF.ToString(),
            OriginalDataSource = originalPath,
            DataSource = dataSource,
            ShowPic = showPic,
            Duration = durationMs,
            RepeatCount = 1,
            FileSize = fileSize,
            BackgroundColor = "#00000000",
            Enable = true,
            IsLoadingInfo = false,
        };

        return widget;
    }

    /// <summary>
    /// The container takes the element's mapped rectangle on the output canvas. The single widget
    /// fills it from (0,0) in container coordinates with z order 1, so the widget's Layout is in
    /// the container's own space, not the canvas's.
    /// </summary>
    private WidgetContainerData CreateContainer(PolotnoElementDto el, int zOrder, WidgetData widget)
    {
        var mapped = _ctx.MapDesignRect(el.X, el.Y, el.Width, el.Height);
        widget.Layout = CreateFillContainerLayout(mapped.Width, mapped.Height);
        widget.ZOrder = 1;

        return new WidgetContainerData
        {
            Uuid = Guid.NewGuid(),
            Name = widget.Name,
            ZOrder = zOrder,
            Enable = true,
            BackgroundColor = "#00000000",
            PickPolicy = "ORDER",
            PCType = 0,
            DuritionType = 0,
            Layout = CreateContainerLayout(mapped),
            Contents =
            {
                Widgets = { widget },
            },
        };
    }

    private WidgetContainerData ConvertText(PolotnoElementDto el, int zOrder)
    {
        var widget = BuildTextWidget(el);
        return CreateContainer(el, zOrder, widget);
    }

    /// <summary>
    /// Everything is converted into one shared text attribute: every segment points at AttributeKey
    /// 0, so a single style covers all lines. Empty or whitespace-only text becomes one space,
    /// which keeps a paragraph in the result.
    /// </summary>
    private WidgetData BuildTextWidget(PolotnoElementDto el)
    {
        var scale = LayoutScale;
        var plain = NormalizeText(el.Text);
        if (string.IsNullOrWhiteSpace(plain))
            plain = " ";

        var baseFontSize = el.FontSize <= 0 ? 20 : el.FontSize;
        // 字体大小和间距是 SVG/画布坐标尺寸，需随与设计画布的比例一起缩放
        var fontSize = Math.Clamp((int)Math.Round(baseFontSize * scale), 8, 512);
        // Letter spacing is scaled and rounded but not clamped, so negative spacing stays
        // negative.
        var letterSpacingPx = (int)Math.Round(el.LetterSpacing * scale);
        var family = _fonts.ResolveFamily(el.FontFamily);
        var hAlign = MapAlign(el.Align);

        var rich = new RichTextInfo(plain, fontSize)
        {
            IsLoadingInfo = true,
        };

        // If the RichTextInfo constructor yields no attributes, none of the font, colour or stroke
        // settings below are applied.
        var baseText = rich.Content.TextAttributes?.FirstOrDefault()?.TextInfo;
        if (baseText != null)
        {
            baseText.Font.Family = new System.Collections.ObjectModel.ObservableCollection<string> { family };
            baseText.Font.Size = fontSize;
            baseText.Font.Style = MapFontStyle(el.FontWeight, el.FontStyle);
            baseText.Font.IsUnderline = !string.IsNullOrWhiteSpace(el.TextDecoration)
                && el.TextDecoration.Contains("underline", StringComparison.OrdinalIgnoreCase);
            // When a colour cannot be parsed, the text falls back to opaque red, the background to
            // transparent and the stroke to opaque black.
            baseText.TextColor = ColorUtil.ToArgbHex(el.Fill, 1) ?? "#FFFF0000";
            baseText.LetterSpacing = letterSpacingPx;
            baseText.BackgroundColor = el.BackgroundEnabled
                ? (ColorUtil.ToArgbHex(el.BackgroundColor, el.BackgroundOpacity) ?? "#00000000")
                : "#00000000";

            // The stroke is enabled only if the scaled, rounded width is positive; a width of 0.4
            // at scale 1 rounds to 0 and leaves the stroke off.
            if (el.StrokeWidth > 0)
            {
                var strokePx = Math.Clamp((int)Math.Round(el.StrokeWidth * scale), 0, 512);
                if (strokePx > 0)
                {
                    baseText.StrokeEnable = true;
                    baseText.StrokeWidth = strokePx;
                    baseText.StrokeColor = ColorUtil.ToArgbHex(el.Stroke, 1) ?? "#FF000000";
                }
            }
        }

        // "\r\n" is replaced before a lone '\r', so a Windows line break makes one paragraph break
        // rather than two. Each resulting line becomes one paragraph holding one line with one
        // segment.
        var paragraphs = plain.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        rich.Content.Paragraphs = new System.Collections.ObjectModel.ObservableCollection<Paragraph>(
            paragraphs.Select(lineText => new Paragraph
            {
                BackgroundColor = "#00000000",
                HorizontalAlignment = hAlign,
                VerticalAlignment = "CENTER",
                LetterSpacing = letterSpacingPx,
                LineSpacing = 0,
                Lines = new System.Collections.ObjectModel.ObservableCollection<Line>
                {
                    new()
                    {
                        Segs = new System.Collections.ObjectModel.ObservableCollection<Seg>
                        {
                            new()
                            {
                                AttributeKey = 0,
                                Content = lineText,
                            },
                        },
                    },
                },
            }));

        rich.Content.DisplayStyle.Type = SwitchingType.STATIC;
        rich.Content.DisplayStyle.SingleLine = false;
        rich.Content.AutoPaging = false;
        rich.IsLoadingInfo = false;

        // Animations are not converted at all; only this warning records that the element had
        // some.
        if (el.Animations is { Count: > 0 })
            Warnings.Add("进出场动画未映射: " + (el.Name ?? el.Id));

        var name = string.IsNullOrWhiteSpace(el.Name)
            ? $"no_point_to_point_text_{el.Id}"
            : el.Name;

        return new WidgetData
        {
            Name = name,
            Type = MediaTypeEnum.ARCH_TEXT.ToString(),
            OriginalType = MediaTypeEnum.ARCH_TEXT.ToString(),
            Metadata = rich,
            Duration = _defaultWidgetDurationMs,
            RepeatCount = 1,
            BackgroundColor = "#00000000",
            Enable = true,
            singleLine = false,
            FileSize = 1024,
            IsLoadingInfo = false,
            ShowPic = IconHelper.GetIconPath(MediaTypeEnum.ARCH_TEXT),
        };
    }

    private Layout CreateElementLayout(PolotnoElementDto el)
    {
        var mapped = _ctx.MapDesignRect(el.X, el.Y, el.Width, el.Height);
        return CreateContainerLayout(mapped);
    }

    /// <summary>
    /// Positions are relative to the full output canvas, and the numbers are written with the
    /// invariant culture so they never pick up a locale's digit grouping or separators.
    /// </summary>
    private Layout CreateContainerLayout((int X, int Y, int Width, int Height) mapped)
    {
        return new Layout
        {
            screenWidth = CanvasW,
            screenHeight = CanvasH,
            x = mapped.X.ToString(CultureInfo.InvariantCulture),
            y = mapped.Y.ToString(CultureInfo.InvariantCulture),
            width = mapped.Width.ToString(CultureInfo.InvariantCulture),
            height = mapped.Height.ToString(CultureInfo.InvariantCulture),
        };
    }

    /// <summary>
    /// Width and height are raised to at least 16 but x and y are not clamped. A container mapped
    /// smaller than 16 pixels still gets a 16-pixel fill widget from CreateFillContainerLayout.
    /// </summary>
    private static Layout CreateInContainerLayout(int x, int y, int w, int h, int containerW, int containerH)
    {
        var layout = new Layout
        {
            screenWidth = containerW,
            screenHeight = containerH,
        };
        layout.Setxyzwh(
            x.ToString(CultureInfo.InvariantCulture),
            y.ToString(CultureInfo.InvariantCulture),
            Math.Max(16, w).ToString(CultureInfo.InvariantCulture),
            Math.Max(16, h).ToString(CultureInfo.InvariantCulture));
        return layout;
    }

    private static Layout CreateFillContainerLayout(int containerW, int containerH)
        => CreateInContainerLayout(0, 0, containerW, containerH, containerW, containerH);

    /// <summary>
    /// A path is preferred only if it exists on disk, in this order: thumbnail, then downloaded
    /// file, then original path. If none exists, the first non-null value is returned even when it
    /// is empty or missing.
    /// </summary>
    private static string ResolveShowPic(MediaLocalFile? local, string originalPath)
    {
        if (local != null && !string.IsNullOrWhiteSpace(local.ThumbnailPath) && File.Exists(local.ThumbnailPath))
            return local.ThumbnailPath;
        if (local != null && !string.IsNullOrWhiteSpace(local.AbsolutePath) && File.Exists(local.AbsolutePath))
            return local.AbsolutePath;
        if (!string.IsNullOrWhiteSpace(originalPath) && File.Exists(originalPath))
            return originalPath;

        return local?.ThumbnailPath ?? local?.AbsolutePath ?? originalPath ?? string.Empty;
    }

    /// <summary>
    /// Closing p tags and br tags turn into newlines before the other tags are stripped, so
    /// paragraph breaks survive. Entities are decoded after stripping, so "&amp;lt;b&amp;gt;" ends
    /// as literal "&lt;b&gt;" text. For example,
    /// "&lt;p&gt;Hi&lt;/p&gt;&lt;p&gt;A&amp;amp;B&lt;/p&gt;" becomes "Hi\nA&amp;B\n", and Trim
    /// removes the final newline. Each regex has a one-second timeout, and a timeout exception is
    /// not caught here.
    /// </summary>
    private static string NormalizeText(string text)
    {
        if (string.IsNullOrEmpty(text))
            return string.Empty;

        var t = text;
        var timeout = TimeSpan.FromSeconds(1);
        t = Regex.Replace(t, @"</p\s*>", "\n", RegexOptions.IgnoreCase, timeout);
        t = Regex.Replace(t, @"<br\s*/?>", "\n", RegexOptions.IgnoreCase, timeout);
        t = Regex.Replace(t, @"<[^>]+>", string.Empty, RegexOptions.None, timeout);
        t = System.Net.WebUtility.HtmlDecode(t);
        return t.Trim();
    }

    /// <summary>
    /// Only the words "bold" and "bolder" count as bold, so a numeric weight such as "700" maps to
    /// normal. Only the exact word "italic" counts as italic, so "oblique" is normal too.
    /// </summary>
    private static CustomFontStyle MapFontStyle(string weight, string style)
    {
        var bold = string.Equals(weight, "bold", StringComparison.OrdinalIgnoreCase)
            || string.Equals(weight, "bolder", StringComparison.OrdinalIgnoreCase);
        var italic = !string.IsNullOrWhiteSpace(style)
            && string.Equals(style, "italic", StringComparison.OrdinalIgnoreCase);

        if (bold && italic)
            return CustomFontStyle.BOLD_ITALIC;
        if (bold)
            return CustomFontStyle.BOLD;
        if (italic)
            return CustomFontStyle.ITALIC;
        return CustomFontStyle.NORMAL;
    }

    private static string MapAlign(string align)
    {
        // A null value, "justify" or any other unknown value aligns left.
        return (align ?? "left").ToLowerInvariant() switch
        {
            "center" => "CENTER",
            "right" => "RIGHT",
            _ => "LEFT",
        };
    }
}

internal static class ColorUtil
{
    private static readonly TimeSpan RegexTimeout = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Returns "#AARRGGBB" in upper case, or null when the input matches no supported form. Short
    /// hex is expanded: "#abc" with opacity 0.5 gives alpha round(127.5) = 128, so the result is
    /// "#80AABBCC". Hex of any other length falls through to the rgb and name checks.
    /// </summary>
    public static string? ToArgbHex(string? fill, double opacity = 1)
    {
        if (string.IsNullOrWhiteSpace(fill))
            return null;

        fill = fill.Trim();
        if (fill.StartsWith('#'))
        {
            var hex = fill[1..];
            if (hex.Length == 3)
                hex = string.Concat(hex.Select(c => $"{c}{c}"));
            if (hex.Length == 6)
            {
                var alpha = (int)Math.Clamp(Math.Round(opacity * 255), 0, 255);
                return $"#{alpha:X2}{hex.ToUpperInvariant()}";
            }

            // Eight-digit hex is read as RRGGBBAA and returned as AARRGGBB in upper case, and the
            // opacity argument is ignored.
            if (hex.Length == 8)
                return "#" + (hex[6..] + hex[..6]).ToUpperInvariant();
        }

        // The pattern is not anchored, so an rgb(...) found anywhere in the string matches. An
        // explicit fourth component overrides the opacity argument: "rgba(255, 0, 0, 0.5)" gives
        // "#80FF0000". Each channel is clamped to 0..255, and the int cast drops fractions, so
        // 12.7 becomes 12.
        var rgba = System.Text.RegularExpressions.Regex.Match(
            fill,
            @"rgba?\(\s*([\d.]+)\s*,\s*([\d.]+)\s*,\s*([\d.]+)(?:\s*,\s*([\d.]+))?\s*\)",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase,
            RegexTimeout);
        if (rgba.Success)
        {
            var r = (int)Math.Clamp(double.Parse(rgba.Groups[1].Value, CultureInfo.InvariantCulture), 0, 255);
            var g = (int)Math.Clamp(double.Parse(rgba.Groups[2].Value, CultureInfo.InvariantCulture), 0, 255);
            var b = (int)Math.Clamp(double.Parse(rgba.Groups[3].Value, CultureInfo.InvariantCulture), 0, 255);
            var a = rgba.Groups[4].Success
                ? double.Parse(rgba.Groups[4].Value, CultureInfo.InvariantCulture)
                : opacity;
            var alpha = (int)Math.Clamp(Math.Round(a * 255), 0, 255);
            return $"#{alpha:X2}{r:X2}{g:X2}{b:X2}";
        }

        // Only these four names are recognised; any other name returns null, which leaves the
        // choice of fallback colour to the caller.
        return fill.ToLowerInvariant() switch
        {
            "white" => "#FFFFFFFF",
            "black" => "#FF000000",
            "red" => "#FFFF0000",
            "transparent" => "#00000000",
            _ => null,
        };
    }
}
