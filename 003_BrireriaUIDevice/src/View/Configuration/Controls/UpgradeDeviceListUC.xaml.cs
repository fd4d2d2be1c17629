/*
 * Code-behind for the upgrade device list user control; it only loads its XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace Brireria.UI.Device.View.Configuration.Controls
{
    /// <summary>
    /// UpgradeDeviceListUC.xaml 的交互逻辑
    /// </summary>
    public partial class UpgradeDeviceListUC : UserControl
    {
        public UpgradeDeviceListUC()
        {
            InitializeComponent();
        }
    }
}
