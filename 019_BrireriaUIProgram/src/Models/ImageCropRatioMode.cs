/*
 * Lists the crop ratio choices; each RatioA_B member names a width-to-height ratio such as 16:9.
 */
namespace Brireria.UI.Program.Models;

/// <summary>
/// 图片裁剪比例
/// </summary>
public enum ImageCropRatioMode
{
    Free,
    Original,
    Ratio1_1,
    Ratio3_4,
    Ratio4_3,
    Ratio9_16,
    Ratio16_9
}
