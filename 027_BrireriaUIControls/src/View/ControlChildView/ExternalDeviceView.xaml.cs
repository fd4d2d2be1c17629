using System.Windows.Controls;
using Brireria.UI.Common.Component.Lifecycle;
using Brireria.UI.MonitorControl.ViewModel.ExternalDevice;

namespace Brireria.UI.Controls.View.ControlChildView
{
    /// <summary>
    /// 外设页（ExternalDeviceVM）：多功能卡、传感器、LoRa、配置文件
    /// </summary>
    public partial class ExternalDeviceView : LifecycleUserControl
    {
        public ExternalDeviceView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// 选项卡切换：view model 从选中选项卡的 Tag 得知“应用”作用于哪一块
        /// </summary>
        private void PeripheralTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selection changes bubbling up from lists inside the tabs are not tab changes.
            if (e.OriginalSource == PeripheralTabs)
            {
                (DataContext as ExternalDeviceVM)?.TabSelectionChangedCommand.Execute(PeripheralTabs);
            }
        }
    }
}
