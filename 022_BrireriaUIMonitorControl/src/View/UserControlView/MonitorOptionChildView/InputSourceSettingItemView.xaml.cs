/*
 * Code-behind for the input source setting item view, with no logic beyond loading its
 * XAML-defined layout in the constructor.
 */
using Brireria.UI.Common.Models;
using Brireria.UI.MonitorControl.ViewModel.Home.SettingItem;
using System.Windows;
using System.Windows.Controls;

namespace Brireria.UI.MonitorControl.View.UserControlView.MonitorOptionChildView;

/// <summary>
/// InputSourceSettingItemView.xaml 的交互逻辑
/// </summary>
public partial class InputSourceSettingItemView : UserControl
{
    public InputSourceSettingItemView()
    {
        InitializeComponent();
    }
}
