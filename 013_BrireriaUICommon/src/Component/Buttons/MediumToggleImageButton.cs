using System.Windows.Controls.Primitives;

namespace Brireria.UI.Common.Component.Buttons;

/// <summary>
/// 素材列表项的切换按钮
/// </summary>
public class MediumToggleImageButton : ToggleButton
{
}
