/*
 * Maps crop ratio modes to a fixed width/height ratio, for example Ratio3_4 gives 0.75, or to null
 * when the ratio is not fixed.
 */
namespace Brireria.UI.Program.Models;

public static class ImageCropRatioModeExtensions
{
    /// <summary>
    /// 返回目标宽高比；Free/Original 返回 null（表示不固定）。
    /// </summary>
    public static double? GetAspectRatio(this ImageCropRatioMode mode) => mode switch
    {
        ImageCropRatioMode.Ratio1_1 => 1.0,
        ImageCropRatioMode.Ratio3_4 => 3.0 / 4.0,
        ImageCropRatioMode.Ratio4_3 => 4.0 / 3.0,
        ImageCropRatioMode.Ratio9_16 => 9.0 / 16.0,
        ImageCropRatioMode.Ratio16_9 => 16.0 / 9.0,
        ImageCropRatioMode.Original => null,
        _ => null,
    };

    /// <summary>
    /// Only Free counts here; Original has no fixed ratio either, but returns false.
    /// </summary>
    public static bool IsFreeResize(this ImageCropRatioMode mode) => mode == ImageCropRatioMode.Free;
}
