/*
 * Rename dialog owned by the main window. It binds a RenameViewModel for the device and runs that
 * view model's Loaded command when the window loads.
 */
using System.Windows;
using brireria.Core.Device.Model.Device;
using Brireria.UI.Device.ViewModel;

namespace Brireria.UI.Device.View
{
    /// <summary>
    /// 修改设备名称的对话框
    /// </summary>
    public partial class RenameView : Window
    {
        public RenameView(DeviceModel deviceModel)
        {
            InitializeComponent();
            Owner = Application.Current.MainWindow;
            var viewModel = new RenameViewModel(deviceModel);
            DataContext = viewModel;
            Loaded += (_, _) => viewModel.Loaded.Execute(null);
        }
    }
}
