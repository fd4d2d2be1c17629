namespace Brireria.Core.Program.PolotnoImport;

/// <summary>
/// 一次转换的画布上下文：Polotno 稿面尺寸 → 节目输出尺寸（等比适配，居中补边）。
/// </summary>
public sealed class PolotnoTransformContext
{
    /// <summary>Polotno 稿面宽（设计单位）。</summary>
    public double StoreWidth { get; }

    /// <summary>Polotno 稿面高。</summary>
    public double StoreHeight { get; }

    /// <summary>输出节目宽（px）。</summary>
    public int OutputWidth { get; }

    /// <summary>输出节目高（px）。</summary>
    public int OutputHeight { get; }

    /// <summary>
    /// 稿面到输出的等比系数：min(输出宽/稿面宽, 输出高/稿面高)。
    /// </summary>
    public double LayoutScale { get; }

    private readonly double _offsetX;
    private readonly double _offsetY;

    public PolotnoTransformContext(double storeWidth, double storeHeight, int outputWidth, int outputHeight)
    {
        StoreWidth = storeWidth;
        StoreHeight = storeHeight;
        OutputWidth = outputWidth;
        OutputHeight = outputHeight;
        // The design is fitted inside the output and centred, so the spare axis gets equal bars on
        // both sides. Example: 1000x500 on 1920x1080 gives scale 1.92 and a 60 px bar at top and
        // bottom. SceneScaler undoes exactly this mapping when it scales a scene again.
        LayoutScale = storeWidth > 0 && storeHeight > 0
            ? Math.Min(outputWidth / storeWidth, outputHeight / storeHeight)
            : 1.0;
        _offsetX = (outputWidth - storeWidth * LayoutScale) / 2.0;
        _offsetY = (outputHeight - storeHeight * LayoutScale) / 2.0;
    }

    /// <summary>
    /// 稿面矩形 → 输出像素矩形（四舍五入，宽高至少 1）。
    /// </summary>
    public (int X, int Y, int Width, int Height) MapDesignRect(double x, double y, double width, double height)
    {
        return (
            (int)Math.Round(x * LayoutScale + _offsetX),
            (int)Math.Round(y * LayoutScale + _offsetY),
            Math.Max(1, (int)Math.Round(width * LayoutScale)),
            Math.Max(1, (int)Math.Round(height * LayoutScale)));
    }
}
