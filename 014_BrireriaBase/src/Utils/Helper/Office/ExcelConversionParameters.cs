/*
 * Immutable Excel-to-image settings, handed to a converter through IOfficeConversionParameters.
 * IsFixedRows is derived and is true only when FixedRows is greater than zero.
 */
namespace Brireria.Base.Utils.Helper.Office;

/// <summary>
/// Excel 转图片参数：输出宽高（像素）、是否滚动分页、固定（表头）行数
/// </summary>
public class ExcelConversionParameters : IOfficeConversionParameters
{
    public ExcelConversionParameters(int width, int height, bool isScroll, int fixedRows)
    {
        Width = width;
        Height = height;
        IsScroll = isScroll;
        FixedRows = fixedRows;
    }

    public int Width { get; }

    public int Height { get; }

    /// <summary>true：按 Height 分页滚动；false：整表一张静止图</summary>
    public bool IsScroll { get; }

    /// <summary>是否有固定行（作为 Head.png 单独输出）</summary>
    public bool IsFixedRows => FixedRows > 0;

    public int FixedRows { get; }
}
