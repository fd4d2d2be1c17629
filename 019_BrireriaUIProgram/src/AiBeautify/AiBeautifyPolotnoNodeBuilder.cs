/*
 * Flattens a scene's page into image and text nodes, each with a canvas-pixel box, for the AI
 * beautify submit. BuildNodes passes the non-null widgets to AddNode, page-level widgets first and
 * then those of each container. AddNode drops unsupported types, turns a picture into a node by
 * cloud URL or by existing local file, and reads text and the first font from rich-text metadata.
 * Num maps a missing or non-finite number to 0, so a broken layout gives a box at 0 or of zero
 * size instead of an exception.
 */
using System.IO;
using Brireria.Base.Log;
using Brireria.Bll.Interface.AiBeautify;
using Brireria.Core.AiCommon.Polotno;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.Enums;
using Brireria.Core.Program.Models.JsonModel;
using Brireria.Core.Program.Models.JsonModel.RichText;

namespace Brireria.UI.Program.AiBeautify;

/// <summary>
/// 页面控件 → 云端提交节点（图片 / 文本），坐标为画布像素；不支持的控件不出节点。
/// </summary>
internal static class AiBeautifyPolotnoNodeBuilder
{
    /// <summary>
    /// Page-level widgets come first, then container widgets, each group in ascending z-order, so
    /// later nodes draw on top. A container widget's position is its container's position plus
    /// its own offset inside the container.
    /// </summary>
    public static IReadOnlyList<AiBeautifySubmitNode> BuildNodes(SceneData scene)
    {
        var nodes = new List<AiBeautifySubmitNode>();
        var page = scene?.Page;
        // A null scene or page gives an empty list, never null.
        if (page == null)
            return nodes;

        if (page.Widgets != null)
        {
            foreach (var widget in page.Widgets.Where(w => w != null).OrderBy(w => w.ZOrder))
                AddNode(nodes, widget, 0, 0);
        }

        if (page.WidgetContainers != null)
        {
            foreach (var container in page.WidgetContainers.Where(c => c?.Contents?.Widgets != null).OrderBy(c => c.ZOrder))
            {
                // Example: a container at (100, 50) holding a widget at (10, 20) gives a node at
                // (110, 70).
                var offsetX = Num(container.Layout?.xNum);
                var offsetY = Num(container.Layout?.yNum);
                foreach (var widget in container.Contents.Widgets.Where(w => w != null).OrderBy(w => w.ZOrder))
                    AddNode(nodes, widget, offsetX, offsetY);
            }
        }

        return nodes;
    }

    private static void AddNode(List<AiBeautifySubmitNode> nodes, WidgetData widget, double offsetX, double offsetY)
    {
        if (!AiBeautifyWidgetSupport.IsSupported(widget.Type))
            return;

        var layout = widget.Layout;
        var x = offsetX + Num(layout?.xNum);
        var y = offsetY + Num(layout?.yNum);
        var width = Num(layout?.widthNum);
        var height = Num(layout?.heightNum);
        // The result can be ignored: IsSupported has just parsed the same trimmed string the same
        // way, so this parse succeeds.
        Enum.TryParse(widget.Type.Trim(), true, out MediaTypeEnum type);

        if (AiBeautifyWidgetSupport.IsPicture(type))
        {
            var src = widget.OriginalDataSource;
            // Remote pictures pass as CloudUrl; a local picture must exist to be uploaded.
            if (!string.IsNullOrWhiteSpace(src)
                && (src.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                    || src.StartsWith("https://", StringComparison.OrdinalIgnoreCase)))
            {
                nodes.Add(new AiBeautifySubmitNode { Kind = AiCommonPolotnoNodeTypes.Image, CloudUrl = src, X = x, Y = y, Width = width, Height = height });
            }
            else if (!string.IsNullOrWhiteSpace(src) && File.Exists(src))
            {
                nodes.Add(new AiBeautifySubmitNode { Kind = AiCommonPolotnoNodeTypes.Image, LocalPath = src, X = x, Y = y, Width = width, Height = height });
            }
            else
            {
                // A picture with no usable source is logged and yields no node.
                NLogHelper.LogWarn(LogModuleType.AiBeautify, $"【AiBeautify】NodeBuilder picture file missing widget={widget.Uuid} src={src}");
            }

            return;
        }

        // A text widget without rich-text metadata still yields a node, with empty text. Only a
        // positive font size is sent; otherwise FontSize stays null.
        var rich = widget.GetMetadata<RichTextInfo>();
        var font = rich?.Content?.TextAttributes?.FirstOrDefault()?.TextInfo?.Font;
        nodes.Add(new AiBeautifySubmitNode
        {
            Kind = AiCommonPolotnoNodeTypes.Text,
            Text = PlainText(rich?.Content),
            FontFamily = font?.Family?.FirstOrDefault(),
            FontSize = font is { Size: > 0 } ? font.Size : null,
            X = x,
            Y = y,
            Width = width,
            Height = height
        });
    }

    /// <summary>Paragraphs and lines become new lines; the segments of a line are joined.</summary>
    private static string PlainText(RichTextContent? content)
    {
        if (content?.Paragraphs == null)
            return string.Empty;

        // Null paragraphs, lines and segments are skipped, and a null Segs gives an empty line.
        // For example, a line "Hi"+" there" followed by a line "Bye" gives "Hi there\nBye".
        var lines = content.Paragraphs
            .Where(p => p?.Lines != null)
            .SelectMany(p => p.Lines)
            .Where(l => l != null)
            .Select(l => string.Concat((l.Segs ?? new()).Where(s => s != null).Select(s => s.Content)));
        return string.Join("\n", lines);
    }

    private static double Num(double? value) => value is { } v && double.IsFinite(v) ? v : 0;
}
