/*
 * Dialog for entering an IP address. Confirm asks the view model to validate and forward the
 * address, closing on success and warning otherwise; cancel only closes.
 */
using System.Windows;
using Brireria.Base.Utils.Helper;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.View;
using Brireria.UI.Device.ViewModel;

namespace Brireria.UI.Device.View
{
    /// <summary>
    /// 输入 IP 添加设备的对话框
    /// </summary>
    public partial class SearchDeviceByIp : Window
    {
        public SearchDeviceByIp()
        {
            InitializeComponent();
            DataContext = new SearchDeviceByIpViewModel();
            Owner = Application.Current.MainWindow;
            // Closed fires however the window is closed, whether by confirm, cancel or the title
            // bar, so CloseAction runs in each case if it is set.
            Closed += (_, _) => (DataContext as SearchDeviceByIpViewModel)?.CloseAction?.Invoke();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void ConfirmButton_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is SearchDeviceByIpViewModel viewModel && viewModel.Confirm())
            {
                Close();
                return;
            }

            // A failed check leaves the window open so the address can be corrected.
            ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Text_Device_SearchIP"), ResultType.Warning);
        }
    }
}
