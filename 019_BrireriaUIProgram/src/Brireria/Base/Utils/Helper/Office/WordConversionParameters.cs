/*
 * Settings for a Word conversion: Width and Height bound the images in pixels,
 * IsAutomaticTypesetting resizes pages to them when both are positive, and IsHasMargin set to
 * false zeroes all four margins.
 */
namespace Brireria.Base.Utils.Helper.Office;

/// <summary>
/// Word 转图片参数：输出宽高（像素）、是否按输出尺寸自动排版、是否保留页边距
/// </summary>
public class WordConversionParameters : IOfficeConversionParameters
{
    public WordConversionParameters(int width, int height, bool isAutomaticTypesetting, bool isHasMargin)
    {
        Width = width;
        Height = height;
        IsAutomaticTypesetting = isAutomaticTypesetting;
        IsHasMargin = isHasMargin;
    }

    public int Width { get; }

    public int Height { get; }

    public bool IsAutomaticTypesetting { get; }

    public bool IsHasMargin { get; }
}
