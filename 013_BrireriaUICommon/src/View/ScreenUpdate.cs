using System.Windows.Controls;

namespace Brireria.UI.Common.View;

/// <summary>
/// 屏幕配置页的更新区域
/// </summary>
public class ScreenUpdate : UserControl
{
}
