/*
 * Dialog that collects a new password for one or more devices, runs the change through
 * ChangePasswordViewModel and then closes. With a callback, the per-device results go to that
 * callback; without one, as with the single-device constructor, one success or failure message
 * covers all results.
 */
using System.Windows;
using brireria.Core.Device.Model.Device;
using Brireria.Base.Utils.Helper;
using Brireria.Bll.Model.Device;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.View;
using Brireria.UI.Device.ViewModel;

namespace Brireria.UI.Device.View
{
    /// <summary>
    /// 修改密码对话框：一台设备时直接提示结果；多台设备时把结果交给回调
    /// </summary>
    public partial class ChangePasswordView : Window
    {
        private readonly ChangePasswordViewModel _viewModel;
        private readonly Action<List<DeviceOperationResult>> _onResults;

        /// <summary>
        /// Passes a null callback, so the results are summarised in a message instead.
        /// </summary>
        public ChangePasswordView(DeviceModel device)
            : this(new List<DeviceModel> { device }, null)
        {
        }

        public ChangePasswordView(List<DeviceModel> devices, Action<List<DeviceOperationResult>> onResults)
        {
            InitializeComponent();
            Owner = Application.Current.MainWindow;
            _onResults = onResults;
            _viewModel = new ChangePasswordViewModel(devices);
            DataContext = _viewModel;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private async void ConfirmButton_Click(object sender, RoutedEventArgs e)
        {
            // An empty password only triggers a warning; the window stays open for another try.
            if (string.IsNullOrEmpty(_viewModel.NewPassword))
            {
                ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("ChangePwdNotNull"), ResultType.Warning);
                return;
            }

            // Disabling the button keeps a second click from starting another change while the
            // first is running. It is not re-enabled because the window closes afterwards.
            confirmButton.IsEnabled = false;
            var results = await _viewModel.ChangeAsync();
            // The window closes before results are reported, so the callback or the message runs
            // after the dialog is gone.
            Close();
            if (_onResults != null)
            {
                _onResults(results);
                return;
            }

            // All is true on an empty list, so with no devices the success message is shown.
            var success = results.All(r => r.Success);
            ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource(success ? "Device_ChangePwdSuccess" : "Device_ChangePwdFailed"),
                success ? ResultType.Success : ResultType.Error);
        }
    }
}
