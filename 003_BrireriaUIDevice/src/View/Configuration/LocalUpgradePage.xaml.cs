/*
 * Code-behind for the local upgrade page; the attribute ties it to LocalUpgradeViewModel, and the
 * constructor only loads the XAML.
 */
using System.Windows;
using System.Windows.Controls;
using Brireria.Base.FrameRouter.Attributes;
using Brireria.UI.Device.ViewModel.Configuration;

namespace Brireria.UI.Device.View.Configuration
{
    /// <summary>
    /// LocalUpgradePage.xaml 的交互逻辑
    /// </summary>
    [InjectViewModel(typeof(LocalUpgradeViewModel))]
    public partial class LocalUpgradePage : Page
    {
        public LocalUpgradePage()
        {
            InitializeComponent();
        }
    }
}
