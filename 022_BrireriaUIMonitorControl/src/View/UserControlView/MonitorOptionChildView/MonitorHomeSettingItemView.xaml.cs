/*
 * Setting item view for the monitor home page that exposes two bindable image sources as
 * dependency properties defaulting to null, one for a toggle and one for error information. Its
 * XAML or a parent can bind or set them, and the control keeps no other state.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Brireria.UI.MonitorControl.View.UserControlView.MonitorOptionChildView;

/// <summary>
/// MonitorHomeSettingItemView.xaml 的交互逻辑
/// </summary>
public partial class MonitorHomeSettingItemView : UserControl
{
    /// <summary>
    /// 开关图片
    /// </summary>
    public static readonly DependencyProperty ToggleImagePathProperty =
        DependencyProperty.Register(nameof(ToggleImagePath), typeof(ImageSource), typeof(MonitorHomeSettingItemView), new PropertyMetadata(null));

    /// <summary>
    /// 异常信息图片
    /// </summary>
    public static readonly DependencyProperty ErrorImagePathProperty =
        DependencyProperty.Register(nameof(ErrorImagePath), typeof(ImageSource), typeof(MonitorHomeSettingItemView), new PropertyMetadata(null));

    /// <summary>
    /// 构造函数
    /// </summary>
    public MonitorHomeSettingItemView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// 开关图片资源
    /// </summary>
    public ImageSource ToggleImagePath
    {
        // Neither property has a backing field; values go through GetValue and SetValue so that
        // bindings and styles apply to them.
        get { return (ImageSource)GetValue(ToggleImagePathProperty); }
        set { SetValue(ToggleImagePathProperty, value); }
    }

    /// <summary>
    /// 异常信息图片资源
    /// </summary>
    public ImageSource ErrorImagePath
    {
        get { return (ImageSource)GetValue(ErrorImagePathProperty); }
        set { SetValue(ErrorImagePathProperty, value); }
    }
}
