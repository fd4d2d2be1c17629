/*
 * Download dialog for an update. The constructor builds a DownloadUpdateViewModel from the URL,
 * version name and file size, hands it the window's Close method, and runs the view model's Loaded
 * command once the window is shown. Confirm starts the install through a debouncer, Retry asks the
 * view model to download again, and Close and Cancel simply shut the window.
 */
using Brireria.Base.Utils.Helper;
using Brireria.UI.Toolsmenu.ViewModel.Help.CheckUpdate;
using System;
using System.Windows;

namespace Brireria.UI.Toolsmenu.View.Help.CheckUpdate
{
    public partial class DownloadUpdateWindow : Window
    {
        private readonly ActionDebouncer<object> _cnfirmDebouncer;

        public DownloadUpdateWindow(string url, string versionName, long fileSize)
        {
            _cnfirmDebouncer = new ActionDebouncer<object>(TimeSpan.FromMilliseconds(400), null);
            InitializeComponent();
            Owner = Application.Current.MainWindow;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            DataContext = new DownloadUpdateViewModel(url, versionName, fileSize, Close);
            Loaded += (s, e) => ((DownloadUpdateViewModel)DataContext).Loaded.Execute(null);
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void ConfirmButton_Click(object sender, RoutedEventArgs e)
        {
            // The button stays disabled until the install callback runs, so repeated clicks cannot
            // start another install while one is pending. The else branch re-enables it when there
            // is no view model to call.
            ConfirmButton.IsEnabled = false;
            if (DataContext is DownloadUpdateViewModel vm)
            {
                _cnfirmDebouncer.Debounce((req, callback) => vm.InstallAppAndReboot(() =>
                {
                    // The install callback is not assumed to run on the UI thread, so the button
                    // is re-enabled through the dispatcher before the debouncer's own callback is
                    // signalled.
                    Application.Current.Dispatcher.Invoke(() => ConfirmButton.IsEnabled = true);
                    callback();
                }));
            }
            else
            {
                ConfirmButton.IsEnabled = true;
            }
        }

        private void RetryButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (DataContext is DownloadUpdateViewModel viewModel)
            {
                viewModel.DownloadFile();
            }
        }
    }
}
