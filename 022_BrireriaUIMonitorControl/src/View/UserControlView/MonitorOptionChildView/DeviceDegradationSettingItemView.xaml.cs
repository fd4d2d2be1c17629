/*
 * Code-behind for the device degradation setting item view; it holds no state, and its constructor
 * only loads the layout declared in XAML.
 */
using Brireria.UI.Common.Models;
using Brireria.UI.MonitorControl.ViewModel.Home.SettingItem;
using System.Windows;
using System.Windows.Controls;

namespace Brireria.UI.MonitorControl.View.UserControlView.MonitorOptionChildView;

/// <summary>
/// DeviceDegradationSettingItemView.xaml 的交互逻辑
/// </summary>
public partial class DeviceDegradationSettingItemView : UserControl
{
    public DeviceDegradationSettingItemView()
    {
        InitializeComponent();
    }
}
