/*
 * Resolution dialog owned by the main window. The view model receives the window's Close so it can
 * close the dialog itself, and its Loaded command runs once the window has loaded.
 */
using System.Windows;
using brireria.Core.Device.Model.Device;
using Brireria.UI.Device.ViewModel;

namespace Brireria.UI.Device.View
{
    /// <summary>
    /// 设置设备屏幕分辨率的对话框
    /// </summary>
    public partial class DeviceReSizeView : Window
    {
        public DeviceReSizeView(DeviceModel deviceModel)
        {
            InitializeComponent();
            Owner = Application.Current.MainWindow;
            var viewModel = new ResizeViewModel(deviceModel, Close);
            DataContext = viewModel;
            Loaded += (_, _) => viewModel.Loaded.Execute(null);
        }
    }
}
