/*
 * Serializes a scene page, whose layouts are in program pixels, into a Polotno store JSON string.
 * ToJson checks the program size and the page, then BuildPolotnoPage walks the containers in
 * ZOrder. A container with one widget becomes one element; a container with several widgets
 * becomes a group whose children are offset from the container's absolute rectangle.
 * WidgetToElement dispatches on widget type to the text or media builders. Skipped containers and
 * unsupported widgets are reported in a shared warnings list that goes into the successful result.
 * The store always holds exactly one page and empty font and audio lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using Brireria.Core.Program.Helper;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.Enums;
using Brireria.Core.Program.Models.JsonModel;
using Brireria.Core.Program.Models.JsonModel.RichText;
using Brireria.Core.Program.PolotnoImport.Model;
using Brireria.Core.Program.PolotnoImport.Scale;

namespace Brireria.Core.Program.PolotnoImport.Reverse;

/// <summary>
/// 将桥接 Scene.Page（节目单绝对像素）序列化为 Polotno Studio project.json store。
/// </summary>
public static class SceneReverseBuilder
{
    /// <param name="programWidth">节目单宽度（与桥接 Scene.Page 绝对坐标一致）</param>
    /// <param name="programHeight">节目单高度</param>
    public static PolotnoTransformResult<string> ToJson(SceneData scene, int programWidth, int programHeight,
                                                        SceneToPolotnoJsonOptions? options = null)
    {
        // Filling in default options here lets the Indented check below run without a null test.
        options ??= new SceneToPolotnoJsonOptions();
        // Percentage layouts are resolved against these sizes, so a zero or negative size is
        // rejected before the scene is read.
        if (programWidth <= 0 || programHeight <= 0)
        {
            return PolotnoTransformResult<string>.Fail(
                "programWidth、programHeight 须为正整数",
                "INVALID_PROGRAM_SIZE");
        }

        if (scene.Page == null)
        {
            return PolotnoTransformResult<string>.Fail("Scene.Page 为空", "EMPTY_SCENE_PAGE");
        }

        // Warnings are collected across all containers and returned with Ok, so skipped items do
        // not turn the conversion into a failure.
        var warnings = new List<string>();
        var page = BuildPolotnoPage(scene, programWidth, programHeight, warnings);

        // The store canvas equals the program size, so element coordinates written in program
        // pixels need no further scaling.
        var store = new PolotnoStoreDto
        {
            Width = programWidth,
            Height = programHeight,
            SchemaVersion = 2,
            Unit = "px",
            Dpi = 72,
            Fonts = new List<PolotnoFontDto>(),
            Pages = new List<PolotnoPageDto> { page },
            Audios = new List<Newtonsoft.Json.Linq.JToken>()
        };

        var json = options.Indented
            ? Newtonsoft.Json.JsonConvert.SerializeObject(store, Newtonsoft.Json.Formatting.Indented)
            : Newtonsoft.Json.JsonConvert.SerializeObject(store);

        return PolotnoTransformResult<string>.Ok(json, warnings);
    }

    private static PolotnoPageDto BuildPolotnoPage(SceneData scene, int programWidth, int programHeight,
                                                   List<string> warnings)
    {
        var children = new List<PolotnoElementDto>();
        // Containers are sorted ascending by ZOrder, so the page's children follow ZOrder. OrderBy
        // is stable, so containers with equal ZOrder keep their original order.
        var containers = scene.Page!.WidgetContainers
            .OrderBy(c => c.ZOrder)
            .ToList();

        foreach (var container in containers)
        {
            // An empty container produces no element, only a warning that names it.
            if (container.Contents.Widgets.Count == 0)
            {
                warnings.Add($"容器 {container.Name} 无挂件，已跳过");
                continue;
            }

            // Percentage strings in the container layout become fractions of the program width or
            // height, and plain numbers are taken as pixels. Width and height are at least 1.
            var (absX, absY, absW, absH) = SceneScaler.LayoutToAbsolutePixels(container.Layout!, programWidth, programHeight);

            if (container.Contents.Widgets.Count > 1)
            {
                var groupChildren = new List<PolotnoElementDto>();
                foreach (var widget in container.Contents.Widgets)
                {
                    // Each widget layout is relative to its container. For example, with a
                    // container at (100, 50) sized 400x200, a widget with x "25%" and y "10" lands
                    // at (200, 60).
                    var (cx, cy, cw, ch) = GroupChildToAbsolute(widget.Layout!, (absX, absY, absW, absH));
                    var el = WidgetToElement(widget, cx, cy, cw, ch, warnings);
                    if (el != null)
                        groupChildren.Add(el);
                }

                // The group is added only if at least one widget converted. Otherwise the
                // container disappears, leaving only the per-widget warnings.
                if (groupChildren.Count > 0)
                {
                    children.Add(new PolotnoElementDto
                    {
                        Id = $"group_{container.Uuid}",
                        Type = "group",
                        Name = container.Name,
                        X = absX,
                        Y = absY,
                        Width = absW,
                        Height = absH,
                        Children = groupChildren
                    });
                }
            }
            else
            {
                // A lone widget takes the container's whole rectangle; its own layout is not read.
                var widget = container.Contents.Widgets[0];
                var el = WidgetToElement(widget, absX, absY, absW, absH, warnings);
                if (el != null)
                    children.Add(el);
            }
        }

        // The page id falls back to the scene Uuid when the page has no name, and duration falls
        // back to 0 when the scene has none.
        return new PolotnoPageDto
        {
            Id = scene.Page!.Name ?? scene.Uuid.ToString(),
            Duration = scene.Duration ?? 0,
            Background = string.Empty,
            Children = children
        };
    }

    /// <summary>将分组内相对坐标转为节目单绝对像素。</summary>
    private static (double X, double Y, double Width, double Height) GroupChildToAbsolute(Layout layout,
                                                                                            (double X, double Y, double Width, double Height) groupRect)
    {
        // Works like ParseDim in SceneScaler but without the minimum of 1, so a width of "0" stays
        // 0. A percentage becomes a share of the group size, and a plain number is a pixel value.
        // A non-numeric string makes double.Parse throw a FormatException.
        static double Ratio(string? s, double total)
        {
            if (string.IsNullOrWhiteSpace(s)) return 0;
            if (s.Contains('%')) return double.Parse(s.Replace("%", string.Empty), CultureInfo.InvariantCulture) * total / 100.0;
            return double.Parse(s, CultureInfo.InvariantCulture);
        }

        var relX = Ratio(layout.x, groupRect.Width);
        var relY = Ratio(layout.y, groupRect.Height);
        var relW = Ratio(layout.width, groupRect.Width);
        var relH = Ratio(layout.height, groupRect.Height);
        // Only the position is shifted by the group origin; width and height are already absolute
        // sizes.
        return (groupRect.X + relX, groupRect.Y + relY, relW, relH);
    }

    private static PolotnoElementDto? WidgetToElement(WidgetData widget, double x, double y, double w, double h,
                                                      List<string> warnings)
    {
        // The type is matched against enum names by exact, case-sensitive string equality.
        // SceneScaler's typography check ignores case.
        var type = widget.Type ?? string.Empty;
        if (type == MediaTypeEnum.ARCH_TEXT.ToString())
            return TextWidgetToElement(widget, x, y, w, h);

        if (type == MediaTypeEnum.PICTURE.ToString())
        {
            // The svg type depends only on OriginalDataSource ending in ".svg" in any case;
            // DataSource is not checked.
            var polotnoType = widget.OriginalDataSource?.EndsWith(".svg", StringComparison.OrdinalIgnoreCase) == true
                ? "svg"
                : "image";
            return MediaWidgetToElement(widget, x, y, w, h, polotnoType);
        }

        if (type == MediaTypeEnum.GIF.ToString())
        {
            var el = MediaWidgetToElement(widget, x, y, w, h, "gif");
            if (el != null)
                el.MediaDuration = widget.Duration / 1000.0;
            return el;
        }

        // Any other type, such as COLORFUL_TEXT, yields no element.
        warnings.Add($"未支持的挂件类型，已跳过: {type}");
        return null;
    }

    private static PolotnoElementDto? MediaWidgetToElement(WidgetData widget, double x, double y, double w, double h,
                                                            string polotnoType)
    {
        // Src prefers OriginalDataSource, then DataSource, then an empty string. Visibility
        // mirrors Enable.
        return new PolotnoElementDto
        {
            Id = widget.Uuid.ToString(),
            Type = polotnoType,
            Name = widget.Name,
            X = x,
            Y = y,
            Width = w,
            Height = h,
            Src = widget.OriginalDataSource ?? widget.DataSource ?? string.Empty,
            Visible = widget.Enable
        };
    }

    private static PolotnoElementDto TextWidgetToElement(WidgetData widget, double x, double y, double w, double h)
    {
        // These defaults survive whenever the metadata is not RichTextInfo or lacks the
        // corresponding parts. Content defaults to a single space.
        var content = " ";
        var fontSize = 20;
        var fontFamily = CustomFontManager.DefaultFontName;
        var fill = "#000000";
        var align = "left";
        double letterSpacing = 0;
        double strokeWidth = 0;
        string? stroke = null;
        var fontWeight = "normal";
        var fontStyle = "normal";

        // The `as` cast gives null for metadata of any other type, which keeps every default.
        var info = widget.Metadata as RichTextInfo;
        if (info != null)
        {
            // Only the first segment of the first line of the first paragraph becomes the text, so
            // any further text is dropped.
            var para = info.Content?.Paragraphs?.FirstOrDefault();
            var seg = para?.Lines?.FirstOrDefault()?.Segs?.FirstOrDefault();
            content = seg?.Content ?? " ";

            // Styling comes from the first text attribute only. Without one, alignment also stays
            // left even if the paragraph says otherwise.
            var attr = info.Content?.TextAttributes?.FirstOrDefault();
            var tp = attr?.TextInfo;
            if (tp != null)
            {
                fontSize = tp.Font?.Size ?? fontSize;
                fontFamily = tp.Font?.Family?.FirstOrDefault() ?? fontFamily;
                // When ArgbToCss returns null because TextColor is null, black is kept.
                fill = ArgbToCss(tp.TextColor) ?? fill;
                // A null alignment counts as LEFT. Any value other than center or right, compared
                // case-insensitively, maps to left.
                align = (para?.HorizontalAlignment ?? "LEFT").ToLowerInvariant() switch
                {
                    "center" => "center",
                    "right" => "right",
                    _ => "left"
                };
                letterSpacing = tp.LetterSpacing;
                // Stroke is copied only when enabled; otherwise the width stays 0 and the color
                // stays null.
                if (tp.StrokeEnable)
                {
                    strokeWidth = tp.StrokeWidth;
                    stroke = ArgbToCss(tp.StrokeColor);
                }

                // BOLD_ITALIC sets both bold here and italic below.
                fontWeight = tp.Font?.Style is CustomFontStyle.BOLD or CustomFontStyle.BOLD_ITALIC
                    ? "bold"
                    : "normal";
                fontStyle = tp.Font?.Style is CustomFontStyle.ITALIC or CustomFontStyle.BOLD_ITALIC
                    ? "italic"
                    : "normal";
            }
        }

        return new PolotnoElementDto
        {
            Id = widget.Uuid.ToString(),
            Type = "text",
            Name = widget.Name,
            X = x,
            Y = y,
            Width = w,
            Height = h,
            Text = content,
            FontSize = fontSize,
            FontFamily = fontFamily,
            FontWeight = fontWeight,
            FontStyle = fontStyle,
            Fill = fill,
            Align = align,
            LetterSpacing = letterSpacing,
            StrokeWidth = strokeWidth,
            Stroke = stroke,
            Visible = widget.Enable
        };
    }

    /// <summary>
    /// Drops the leading alpha byte from an 8-digit hex color, so "#80FF0000" becomes "#FF0000".
    /// Six-digit values, strings without '#', and null are returned unchanged.
    /// </summary>
    private static string? ArgbToCss(string? argb)
    {
        if (string.IsNullOrWhiteSpace(argb) || !argb.StartsWith('#'))
            return argb;
        var hex = argb.TrimStart('#');
        if (hex.Length == 8)
            return "#" + hex[2..];
        return argb;
    }
}
