/*
 * Rescales a copy of a scene from its current program size to a target size. It either stretches
 * each axis on its own or applies a contain mapping through the Polotno design canvas. Scale
 * copies the scene, resolves the design and current program sizes, and remaps every container into
 * target pixels. It then rewrites the widget layouts inside each container and can scale font
 * size, letter spacing and stroke width. Both successful paths end with
 * PolotnoSceneLayoutNormalizer.Normalize. LayoutToAbsolutePixels and ParseDim are the shared
 * parser for layout strings, which SceneReverseBuilder also uses.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.Enums;
using Brireria.Core.Program.Models.JsonModel;
using Brireria.Core.Program.Models.JsonModel.ColorfulText;
using Brireria.Core.Program.Models.JsonModel.RichText;
using Brireria.Core.Program.PolotnoImport.Model;
using Brireria.Core.Program.Helper;

namespace Brireria.Core.Program.PolotnoImport.Scale;

/// <summary>
/// Scene / WidgetContainer 等比适配。
/// </summary>
public static class SceneScaler
{
    /// <summary>
    /// Minimum width and height, in pixels, written for remapped containers. For example, a width
    /// of 10 scaled by 0.5 rounds to 5 and is raised to 16.
    /// </summary>
    private const int MinLayoutDim = 16;

    /// <summary>
    /// 缩放 Scene：Stretch 模式拉伸到节目单尺寸，否则按节目单尺寸进行等比例缩放（Fit）。
    /// 注意：Fit 模式会产生上下或左右补黑边。
    /// </summary>
    public static PolotnoTransformResult<SceneData> Scale(SceneData scene, int targetWidth, int targetHeight,
                                                          SceneScaleOptions? options = null)
    {
        options ??= new SceneScaleOptions();
        if (targetWidth <= 0 || targetHeight <= 0)
        {
            return PolotnoTransformResult<SceneData>.Fail(
                "目标宽高须为正整数",
                "INVALID_TARGET_SIZE");
        }

        // All changes are made on the result of CopyObject. A null result or a missing page fails
        // with CLONE_FAILED.
        var scaled = Brireria.Base.Utils.Helper.iJsonConvert.CopyObject(scene);
        if (scaled?.Page == null)
        {
            return PolotnoTransformResult<SceneData>.Fail("Scene 克隆失败", "CLONE_FAILED");
        }

        // Failure here means no design size could be found in the options or on either scene.
        if (!TryResolveCanvasSizes(scene, scaled, options, targetWidth, targetHeight,
                                   out var designW, out var designH, out var currProgW, out var currProgH, out var resolveErr))
        {
            return PolotnoTransformResult<SceneData>.Fail(resolveErr!, "INVALID_CANVAS_SIZE");
        }

        // Stretch only checks that the design size exists and does not use it for geometry. This
        // path also does not assign PolotnoDesignWidth/Height.
        if (options.Mode == SceneScaleMode.Stretch)
        {
            ScaleStretch(scaled, currProgW, currProgH, targetWidth, targetHeight, options.ScaleTypography);
            PolotnoSceneLayoutNormalizer.Normalize(scaled, targetWidth, targetHeight);
            return PolotnoTransformResult<SceneData>.Ok(scaled);
        }

        // Example: with a 1000x500 design in a 1920x1080 program, scaleOld = min(1.92, 2.16) =
        // 1.92. offsetOldX is 0, and offsetOldY = (1080 - 960) / 2 = 60, so 60-pixel bars sit
        // above and below.
        var scaleOld = Math.Min((double)currProgW / designW, (double)currProgH / designH);
        var offsetOldX = (currProgW - designW * scaleOld) / 2.0;
        var offsetOldY = (currProgH - designH * scaleOld) / 2.0;

        // For a 1000x1000 target, scaleNew = min(1, 2) = 1, offsetNewX is 0 and offsetNewY = (1000
        // - 500) / 2 = 250.
        var scaleNew = Math.Min((double)targetWidth / designW, (double)targetHeight / designH);
        var offsetNewX = (targetWidth - designW * scaleNew) / 2.0;
        var offsetNewY = (targetHeight - designH * scaleNew) / 2.0;

        // Typography scales by the ratio of the two contain factors, which is 1 / 1.92 ≈ 0.52 in
        // the example above.
        var xformScale = scaleOld > 0 ? scaleNew / scaleOld : scaleNew;

        foreach (var container in scaled.Page.WidgetContainers)
        {
            RemapContainerContain(container.Layout, currProgW, currProgH, designW, designH,
                                  targetWidth, targetHeight, scaleOld, offsetOldX, offsetOldY, scaleNew, offsetNewX, offsetNewY);

            // With more than one widget, widget layouts stay relative to the container, as
            // SceneReverseBuilder reads them, and only their screen size is updated. A single
            // widget is reset to fill the container.
            var groupOfTwo = container.Contents.Widgets.Count > 1;
            // These are the container size in target pixels after remapping, truncated to int when
            // passed on.
            var (_, _, cw, ch) = LayoutToAbsolutePixels(container.Layout, targetWidth, targetHeight);

            foreach (var widget in container.Contents.Widgets)
            {
                if (!groupOfTwo)
                {
                    NormalizeWidgetLayout(widget.Layout, (int)cw, (int)ch);
                }
                else if (widget.Layout != null)
                {
                    widget.Layout.screenWidth = (int)cw;
                    widget.Layout.screenHeight = (int)ch;
                }

                if (options.ScaleTypography)
                {
                    ScaleTypography(widget, xformScale);
                }
            }
        }

        // Stores the design size on the copy, so a later Scale of this result can resolve it
        // without options.
        scaled.PolotnoDesignWidth = designW;
        scaled.PolotnoDesignHeight = designH;
        PolotnoSceneLayoutNormalizer.Normalize(scaled, targetWidth, targetHeight);
        return PolotnoTransformResult<SceneData>.Ok(scaled);
    }

    private static bool TryResolveCanvasSizes(SceneData sourceScene, SceneData scaledScene,
                                              SceneScaleOptions options, int targetWidth, int targetHeight,
                                              out int designW, out int designH,
                                              out int currProgW, out int currProgH,
                                              out string? error)
    {
        // Precedence is explicit design option, then the copy's stored value, then the source
        // scene's, then the SourceWidth/SourceHeight options, otherwise 0.
        designW = options.DesignWidth ?? scaledScene.PolotnoDesignWidth ?? sourceScene.PolotnoDesignWidth ?? options.SourceWidth ?? 0;
        designH = options.DesignHeight ?? scaledScene.PolotnoDesignHeight ?? sourceScene.PolotnoDesignHeight ?? options.SourceHeight ?? 0;

        // Only the first container's screenWidth/screenHeight are read as the current program size
        // when the options give none.
        var firstContainer = scaledScene.Page?.WidgetContainers.FirstOrDefault();
        var layout = firstContainer?.Layout;

        currProgW = options.CurrentProgramWidth
                    ?? (layout != null && layout.screenWidth > 0 ? (int)layout.screenWidth : 0);
        currProgH = options.CurrentProgramHeight
                    ?? (layout != null && layout.screenHeight > 0 ? (int)layout.screenHeight : 0);

        if (designW <= 0 || designH <= 0)
        {
            error = "无法确定 Polotno 稿面宽高（需导入时写入 PolotnoDesignWidth/Height）";
            designW = designH = currProgW = currProgH = 0;
            return false;
        }

        // An unknown current size falls back to the design size, which makes scaleOld 1 with zero
        // offsets.
        if (currProgW <= 0 || currProgH <= 0)
        {
            currProgW = designW;
            currProgH = designH;
        }

        error = null;
        return true;
    }

    private static void RemapContainerContain(Layout layout,
                                              int currProgW, int currProgH, int designW, int designH,
                                              int targetProgW, int targetProgH,
                                              double scaleOld, double offsetOldX, double offsetOldY,
                                              double scaleNew, double offsetNewX, double offsetNewY)
    {
        var (cx, cy, cw, ch) = LayoutToAbsolutePixels(layout, currProgW, currProgH);

        // Undoes the old contain transform to get design coordinates. In the example above, a
        // container at y 60 maps to design y 0, and then to 0 × 1 + 250 = 250 in the target.
        var designX = (cx - offsetOldX) / scaleOld;
        var designY = (cy - offsetOldY) / scaleOld;
        var designW0 = cw / scaleOld;
        var designH0 = ch / scaleOld;

        var newX = designX * scaleNew + offsetNewX;
        var newY = designY * scaleNew + offsetNewY;
        var newW = designW0 * scaleNew;
        var newH = designH0 * scaleNew;

        // Position and size are written as rounded whole-pixel strings against the target screen
        // size, so percentage layouts become absolute here.
        layout.screenWidth = targetProgW;
        layout.screenHeight = targetProgH;
        layout.Setxyzwh(
            ((int)Math.Round(newX)).ToString(CultureInfo.InvariantCulture),
            ((int)Math.Round(newY)).ToString(CultureInfo.InvariantCulture),
            Math.Max(MinLayoutDim, (int)Math.Round(newW)).ToString(CultureInfo.InvariantCulture),
            Math.Max(MinLayoutDim, (int)Math.Round(newH)).ToString(CultureInfo.InvariantCulture));
    }

    private static void ScaleStretch(SceneData scaled, int sourceW, int sourceH,
                                     int targetWidth, int targetHeight, bool scaleTypography)
    {
        // Example: going from 1920x1080 to 960x1080 gives sx 0.5, sy 1 and a typography factor of
        // 0.5. TryResolveCanvasSizes guarantees the source sizes are positive.
        var sx = (double)targetWidth / sourceW;
        var sy = (double)targetHeight / sourceH;
        var typo = Math.Min(sx, sy);

        foreach (var container in scaled.Page!.WidgetContainers)
        {
            var (cx, cy, cw, ch) = LayoutToAbsolutePixels(container.Layout, sourceW, sourceH);
            container.Layout.screenWidth = targetWidth;
            container.Layout.screenHeight = targetHeight;
            container.Layout.Setxyzwh(
                ((int)Math.Round(cx * sx)).ToString(CultureInfo.InvariantCulture),
                ((int)Math.Round(cy * sy)).ToString(CultureInfo.InvariantCulture),
                Math.Max(MinLayoutDim, (int)Math.Round(cw * sx)).ToString(CultureInfo.InvariantCulture),
                Math.Max(MinLayoutDim, (int)Math.Round(ch * sy)).ToString(CultureInfo.InvariantCulture));

            // The layout just written is parsed again to get the new container size. Its width and
            // height are at least MinLayoutDim.
            var (_, _, ncw, nch) = LayoutToAbsolutePixels(container.Layout, targetWidth, targetHeight);
            var groupOfTwo = container.Contents.Widgets.Count > 1;

            foreach (var widget in container.Contents.Widgets)
            {
                if (!groupOfTwo)
                {
                    NormalizeWidgetLayout(widget.Layout, (int)ncw, (int)nch);
                }
                else if (widget.Layout != null)
                {
                    widget.Layout.screenWidth = (int)ncw;
                    widget.Layout.screenHeight = (int)nch;
                }

                if (scaleTypography)
                    ScaleTypography(widget, typo);
            }
        }
    }

    private static void NormalizeWidgetLayout(Layout? layout, int containerW, int containerH)
    {
        // Null layouts and non-positive container sizes are left untouched; otherwise the layout
        // is handed to ApplyFillLayout.
        if (layout == null || containerW <= 0 || containerH <= 0)
            return;
        PolotnoSceneLayoutNormalizer.ApplyFillLayout(layout, containerW, containerH);
    }

    private static void ScaleTypography(WidgetData widget, double scale)
    {
        // A non-positive scale, or one within 0.0001 of 1, leaves every value untouched instead of
        // re-rounding it.
        if (scale <= 0 || Math.Abs(scale - 1.0) < 0.0001)
            return;

        var type = widget.Type ?? string.Empty;
        if (type.Equals(MediaTypeEnum.ARCH_TEXT.ToString(), StringComparison.OrdinalIgnoreCase))
        {
            // The metadata is read, changed and written back through SetMetadata. Missing
            // rich-text metadata leaves the widget unchanged.
            var info = widget.GetMetadata<RichTextInfo>();
            if (info == null)
                return;
            ScaleRichText(info, scale);
            widget.SetMetadata(info);
            return;
        }

        // Only ARCH_TEXT and COLORFUL_TEXT, matched case-insensitively, are scaled; every other
        // widget type is unchanged.
        if (type.Equals(MediaTypeEnum.COLORFUL_TEXT.ToString(), StringComparison.OrdinalIgnoreCase))
        {
            var info = widget.GetMetadata<ColorfulTextMediaInfo>();
            if (info?.ContentInfo?.TextProperty == null)
                return;
            var tp = info.ContentInfo.TextProperty;
            if (tp.Font != null)
                tp.Font.Size = Math.Clamp((int)Math.Round(tp.Font.Size * scale), 8, 512);
            // Letter spacing is rounded but not clamped, so negative spacing stays negative.
            tp.LetterSpacing = (int)Math.Round(tp.LetterSpacing * scale);
            if (tp.StrokeEnable)
                tp.StrokeWidth = Math.Clamp((int)Math.Round(tp.StrokeWidth * scale), 0, 512);
            widget.SetMetadata(info);
        }
    }

    private static void ScaleRichText(RichTextInfo info, double scale)
    {
        // A null attribute list iterates an empty collection. An attribute without a font is
        // skipped entirely, including its letter spacing and stroke.
        foreach (var attr in info.Content?.TextAttributes ?? new ObservableCollection<TextAttribute>())
        {
            var tp = attr.TextInfo;
            if (tp?.Font == null) continue;
            tp.Font.Size = Math.Clamp((int)Math.Round(tp.Font.Size * scale), 8, 512);
            tp.LetterSpacing = (int)Math.Round(tp.LetterSpacing * scale);
            if (tp.StrokeEnable)
                tp.StrokeWidth = Math.Clamp((int)Math.Round(tp.StrokeWidth * scale), 0, 512);
        }

        if (info.Content?.Paragraphs == null) return;
        foreach (var paragraph in info.Content.Paragraphs)
        {
            // Paragraph letter spacing is scaled with the same rounding as attribute spacing.
            paragraph.LetterSpacing = (int)Math.Round(paragraph.LetterSpacing * scale);
        }
    }

    /// <summary>
    /// x and y may come out as 0 or negative, while width and height are at least 1. For example,
    /// on a 1920 canvas "50%" gives 960 and "300" gives 300.
    /// </summary>
    internal static (double X, double Y, double Width, double Height) LayoutToAbsolutePixels(Layout layout,
                                                                                              int canvasW, int canvasH)
    {
        var x = ParseDim(layout.x, canvasW);
        var y = ParseDim(layout.y, canvasH);
        var w = Math.Max(1, ParseDim(layout.width, canvasW));
        var h = Math.Max(1, ParseDim(layout.height, canvasH));
        return (x, y, w, h);
    }

    private static double ParseDim(string? value, double canvas)
    {
        // Blank values give 0. Percentages scale by the canvas size; other strings parse with the
        // invariant culture, and double.Parse throws a FormatException on non-numeric text.
        if (string.IsNullOrWhiteSpace(value)) return 0;
        if (value.Contains('%'))
            return double.Parse(value.Replace("%", string.Empty), CultureInfo.InvariantCulture) * canvas / 100.0;
        return double.Parse(value, CultureInfo.InvariantCulture);
    }
}
