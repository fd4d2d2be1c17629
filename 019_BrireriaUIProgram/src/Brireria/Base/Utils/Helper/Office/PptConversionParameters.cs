namespace Brireria.Base.Utils.Helper.Office;

/// <summary>
/// PPT 转图片参数：每页按幻灯片原尺寸导出，无可调参数
/// </summary>
public class PptConversionParameters : IOfficeConversionParameters
{
}
