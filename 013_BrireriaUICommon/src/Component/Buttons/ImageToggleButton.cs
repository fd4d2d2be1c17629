using System.Windows.Controls.Primitives;

namespace Brireria.UI.Common.Component.Buttons;

/// <summary>
/// 图片切换按钮
/// </summary>
public class ImageToggleButton : ToggleButton
{
}
