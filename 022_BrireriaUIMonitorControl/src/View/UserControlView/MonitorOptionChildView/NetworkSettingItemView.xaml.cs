/*
 * The code only loads the XAML for the network card; its state comes from
 * NetworkSettingItemViewModel.
 */
using System.Windows.Controls;

namespace Brireria.UI.MonitorControl.View.UserControlView.MonitorOptionChildView;

/// <summary>
/// 网络卡片（NetworkSettingItemViewModel）：主链路图标与连接状态
/// </summary>
public partial class NetworkSettingItemView : UserControl
{
    public NetworkSettingItemView()
    {
        InitializeComponent();
    }
}
