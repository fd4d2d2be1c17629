namespace Brireria.Base.Utils.Helper.Office;

/// <summary>
/// Office 转图片的请求参数（各转换器各有其实现类，如 <see cref="ExcelConversionParameters"/>）
/// </summary>
public interface IOfficeConversionParameters
{
}
