/*
 * Window shell for the network check; its code only loads the XAML and sets the main window as
 * owner.
 */
using System.Windows;

namespace Brireria.UI.MonitorControl.View.UserControlView.ControlChildView;

/// <summary>
/// 网络检测：一个检测地址与设备当前的联网状态
/// </summary>
public partial class NetworkCheckView : Window
{
    public NetworkCheckView()
    {
        InitializeComponent();
        Owner = Application.Current?.MainWindow;
    }
}
