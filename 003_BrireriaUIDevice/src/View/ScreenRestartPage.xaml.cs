/*
 * Code-behind for a lifecycle page that only loads its XAML markup and holds no other logic.
 */
using System.Windows.Controls;
using Brireria.UI.Common.Component.Lifecycle;

namespace Brireria.UI.Device.View
{
    /// <summary>
    /// ScreenRestartPage.xaml 的交互逻辑
    /// </summary>
    public partial class ScreenRestartPage : LifecyclePage
    {
        public ScreenRestartPage()
        {
            InitializeComponent();
        }

    }
}
