/*
 * Toggle button that uses its own default style instead of ToggleButton's.
 */
using System.Windows;
using System.Windows.Controls.Primitives;

namespace Brireria.UI.Common.Component.Buttons;

/// <summary>
/// 素材列表项的切换按钮：边框内显示 Content，选中时边框高亮（模板见 Themes/Generic.xaml）。
/// </summary>
public class MediumToggleImageButton : ToggleButton
{
    static MediumToggleImageButton()
    {
        // Looks up the style keyed by this type.
        DefaultStyleKeyProperty.OverrideMetadata(typeof(MediumToggleImageButton), new FrameworkPropertyMetadata(typeof(MediumToggleImageButton)));
    }
}
