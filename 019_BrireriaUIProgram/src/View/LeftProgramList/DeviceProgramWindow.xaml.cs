/*
 * Window for one device's programs: it creates the view model for the device, gives it the
 * window's Close as its close action and starts loading the programs from the constructor.
 */
using System.Windows;
using brireria.Core.Device.Model.Device;
using Brireria.UI.Program.ViewModel.LeftProgramList;

namespace Brireria.UI.Program.View.LeftProgramList
{
    /// <summary>
    /// 播放盒节目窗口：设备上的节目列表，逐个导入到本地
    /// </summary>
    public partial class DeviceProgramWindow : Window
    {
        public DeviceProgramWindow(DeviceModel deviceModel)
        {
            InitializeComponent();
            Owner = Application.Current?.MainWindow;
            var viewModel = new DeviceProgramWindowViewModel(deviceModel) { CloseAction = Close };
            DataContext = viewModel;
            viewModel.LoadPrograms();
        }
    }
}
