/*
 * Window that reuses the embedded login control's view model, points it at the device with the
 * given serial and lets it close the window.
 */
using System.Windows;
using Brireria.Bll.Device;
using Brireria.UI.Device.ViewModel;

namespace Brireria.UI.Device.View
{
    /// <summary>
    /// 登录窗口：登录指定 SN 的设备，登录成功后关闭
    /// </summary>
    public partial class LoginPage : Window
    {
        private readonly LoginPageViewModel _viewModel;

        public LoginPage(string sn)
        {
            InitializeComponent();
            // The cast relies on the embedded LoginContent having set its DataContext in its own
            // constructor, which runs during InitializeComponent.
            _viewModel = (LoginPageViewModel)loginContent.DataContext;
            // 窗口在选中消息之后才创建，直接取树中的该设备作为选中项
            var device = DeviceListService.Instance.QueryTreeDevice(x => x.SN == sn).FirstOrDefault();
            // device is null if no tree device has that serial, and it is assigned even then.
            _viewModel.SelectedTreeItemModel = device;
            _viewModel.Device = device;
            _viewModel.PrepareForDisplay(sn);
            _viewModel.CloseAction = Close;
        }

        public void UpdateDeviceName(string name)
        {
            _viewModel.DeviceName = name;
        }
    }
}
