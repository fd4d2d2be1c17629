/*
 * Code-behind that forwards two grid events to the NetworkControlVM in DataContext; it does
 * nothing when another view model, or none, is set.
 */
using System.Windows.Controls;
using System.Windows.Input;
using Brireria.UI.Common.Component.Lifecycle;
using Brireria.UI.MonitorControl.ViewModel.ControlChildVM;

namespace Brireria.UI.Controls.View.ControlChildView
{
    /// <summary>
    /// 网络设置页（NetworkControlVM）：有线、Wi-Fi、4G、热点、网络检测
    /// </summary>
    public partial class NetworkControlView : LifecycleUserControl
    {
        public NetworkControlView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// 双击 Wi-Fi 列表中的一项：连接它
        /// </summary>
        private void WifiGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            (DataContext as NetworkControlVM)?.DataGridSelectionChanged.Execute(WifiGrid.SelectedItem);
        }

        /// <summary>
        /// Each selection change in the detection grid runs SelectChanged with no parameter.
        /// </summary>
        private void DetectionGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            (DataContext as NetworkControlVM)?.SelectChanged.Execute(null);
        }
    }
}
