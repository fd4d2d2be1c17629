using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.Enums;

namespace Brireria.Core.Program.Helper;

/// <summary>
/// 组件类型的树节点占位图标：WidgetData.IconSource 为该类型选的图片。
/// </summary>
public static class IconHelper
{
    public static string GetIconPath(MediaTypeEnum mediaType) => new WidgetData { Type = mediaType.ToString() }.IconSource;
}
