using System.Windows.Media;

namespace Brireria.Core.Program.Helper;

/// <summary>
/// 统一的字体族创建服务，避免系统/自定义字体创建逻辑分散。
/// </summary>
public interface IFontFamilyFactory
{
    /// <summary>
    /// 创建字体族（校验或可降级）。
    /// </summary>
    FontFamily Create(string fontPath, string preferredName);

    /// <summary>
    /// 判断是否可以使用指定路径的字体文件。
    /// </summary>
    bool CanUseFile(string fontPath, string preferredName);

    /// <summary>
    /// 尝试创建字体族。
    /// </summary>
    bool TryCreate(string fontPath, string preferredName, out FontFamily fontFamily);

    /// <summary>
    /// 兼容历史接口：同时返回协议名和字体对象。
    /// </summary>
    bool TryOpen(string fontPath, out string protocolName, out FontFamily fontFamily);
}
