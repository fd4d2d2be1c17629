/*
 * Rewrites a converted scene's layouts so containers and widgets agree with the output program
 * size. Each container layout gets the program's screen size, and its absolute pixel size is
 * computed through SceneScaler. Any side below 16 px is enlarged to 16 while x and y are kept. A
 * container holding exactly one widget has that widget stretched to fill it from the origin.
 * Otherwise its widgets only receive the container size as their screen size and keep their own x,
 * y, w and h.
 */
using Brireria.Core.Program.PolotnoImport.Scale;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.JsonModel;

namespace Brireria.Core.Program.PolotnoImport;

internal static class PolotnoSceneLayoutNormalizer
{
    private const int MinLayoutDim = 16;

    public static void Normalize(SceneData scene, int programWidth, int programHeight)
    {
        // With no page or a non-positive program size the scene is left unchanged.
        if (scene.Page == null || programWidth <= 0 || programHeight <= 0)
            return;

        foreach (var container in scene.Page.WidgetContainers)
        {
            if (container.Layout == null)
                continue;

            container.Layout.screenWidth = programWidth;
            container.Layout.screenHeight = programHeight;

            var (_, _, cw, ch) = SceneScaler.LayoutToAbsolutePixels(container.Layout, programWidth, programHeight);
            // Example: a width of 9.6 rounds to 10 and is raised to 16, while 120.4 becomes 120.
            var cwInt = Math.Max(MinLayoutDim, (int)Math.Round(cw));
            var chInt = Math.Max(MinLayoutDim, (int)Math.Round(ch));
            // Setxyzwh runs only when a side was clamped, so containers that are already large
            // enough keep their original layout strings.
            if ((int)Math.Round(cw) < MinLayoutDim || (int)Math.Round(ch) < MinLayoutDim)
            {
                container.Layout.Setxyzwh(
                    container.Layout.x ?? "0",
                    container.Layout.y ?? "0",
                    cwInt.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    chInt.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }

            var singleWidget = container.Contents.Widgets.Count == 1;
            foreach (var widget in container.Contents.Widgets)
            {
                if (widget.Layout == null)
                    continue;

                // 独立 Widget 与容器尺寸一致
                if (singleWidget)
                    ApplyFillLayout(widget.Layout, cwInt, chInt);
                else
                {
                    widget.Layout.screenWidth = cwInt;
                    widget.Layout.screenHeight = chInt;
                }
            }
        }
    }

    /// <summary>
    /// The screen size is the unclamped container size, while the written w and h are at least 16.
    /// Callers in this class already pass values of at least 16.
    /// </summary>
    internal static void ApplyFillLayout(Layout layout, int containerW, int containerH)
    {
        layout.screenWidth = containerW;
        layout.screenHeight = containerH;
        var w = Math.Max(MinLayoutDim, containerW);
        var h = Math.Max(MinLayoutDim, containerH);
        layout.Setxyzwh(
            "0",
            "0",
            w.ToString(System.Globalization.CultureInfo.InvariantCulture),
            h.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }
}
