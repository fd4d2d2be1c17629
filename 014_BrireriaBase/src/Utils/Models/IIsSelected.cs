namespace Brireria.Base.Utils.Models;

/// <summary>
/// 自定义接口，用于表示一个项目是否被选中。
/// </summary>
public interface IIsSelected
{
    /// <summary>
    /// 获取或设置一个值，该值指示当前项目是否被选中。
    /// </summary>
    bool IsSelected { get; set; }
}
