/*
 * Code-behind for the about-screen setting item; the constructor only loads the XAML-defined
 * layout, and no other logic or state lives here.
 */
using Brireria.Base.Utils.Helper;
using Brireria.UI.MonitorControl.Helper;
using Brireria.UI.MonitorControl.ViewModel.Home.SettingItem;
using System.Windows;
using System.Windows.Controls;

namespace Brireria.UI.MonitorControl.View.UserControlView.MonitorOptionChildView;

/// <summary>
/// AboutScreenSettingItemView.xaml 的交互逻辑
/// </summary>
public partial class AboutScreenSettingItemView : UserControl
{
    public AboutScreenSettingItemView()
    {
        InitializeComponent();
    }
}
