/*
 * Code-behind for the upgrade package panel user control; it only loads its XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace Brireria.UI.Device.View.Configuration.Controls
{
    /// <summary>
    /// UpgradePackagePanelUC.xaml 的交互逻辑
    /// </summary>
    public partial class UpgradePackagePanelUC : UserControl
    {
        public UpgradePackagePanelUC()
        {
            InitializeComponent();
        }
    }
}
