/*
 * Dialog shell for joining a hidden Wi-Fi network; its code only loads the XAML and closes the
 * window on cancel.
 */
using System.Windows;
using Brireria.UI.Common.ViewModel;

namespace Brireria.UI.MonitorControl.View.UserControlView;

/// <summary>
/// 连接其他（隐藏）Wi-Fi：输入名称与密码
/// </summary>
public partial class WiFiConnect : MaskWindow
{
    public WiFiConnect()
    {
        InitializeComponent();
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
