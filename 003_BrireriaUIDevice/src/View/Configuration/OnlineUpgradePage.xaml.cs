/*
 * Code-behind for the online upgrade page; the attribute ties it to OnlineUpgradeViewModel, and
 * the constructor only loads the XAML.
 */
using System.Windows;
using System.Windows.Controls;
using Brireria.Base.FrameRouter.Attributes;
using Brireria.UI.Device.ViewModel.Configuration;

namespace Brireria.UI.Device.View.Configuration
{
    /// <summary>
    /// OnlineUpgradePage.xaml 的交互逻辑
    /// </summary>
    [InjectViewModel(typeof(OnlineUpgradeViewModel))]
    public partial class OnlineUpgradePage : Page
    {
        public OnlineUpgradePage()
        {
            InitializeComponent();
        }
    }
}
