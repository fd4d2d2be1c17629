using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Base.MessageCenter;
using Brireria.Base.FrameRouter.Attributes;
using Brireria.UI.Common.Component.Lifecycle;
using Brireria.UI.Toolsmenu.SshShell.Services;
using Brireria.UI.Toolsmenu.ViewModel;

namespace Brireria.UI.Toolsmenu.View
{
    /// <summary>
    /// 调试工具页：日志文件、实时日志、文件管理、用户软件、SSH 五个选项卡
    /// </summary>
    [InjectViewModel(typeof(DebugToolsViewModel))]
    public partial class DebugToolsView : LifecyclePage
    {
        private DebugToolsViewModel _viewModel;

        public DebugToolsView()
        {
            InitializeComponent();
            DataContextChanged += OnDataContextChanged;
            // Subscribed only while loaded; unsubscribing with the same method removes this
            // handler.
            Loaded += (_, _) => MessageCenter.Instance.Subscribe("DebugTools_SwitchToLogFileTab", OnSwitchToLogFileTab);
            Unloaded += (_, _) => MessageCenter.Instance.Unsubscribe("DebugTools_SwitchToLogFileTab", OnSwitchToLogFileTab);
        }

        /// <summary>
        /// Detaches from the previous view model, so its events stop reaching this page once it is
        /// replaced.
        /// </summary>
        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (_viewModel != null)
            {
                _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
                _viewModel.LogAppended -= OnLogAppended;
            }

            _viewModel = DataContext as DebugToolsViewModel;
            if (_viewModel != null)
            {
                _viewModel.Frame = NotSupportFrame;
                _viewModel.PropertyChanged += OnViewModelPropertyChanged;
                _viewModel.LogAppended += OnLogAppended;
                // Set in code; it is replaced again whenever FormattedLogDocument changes.
                RealTimeLogBox.Document = _viewModel.FormattedLogDocument;
            }
        }

        private void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(DebugToolsViewModel.FormattedLogDocument))
            {
                RealTimeLogBox.Document = _viewModel.FormattedLogDocument;
                RealTimeLogBox.ScrollToEnd();
            }
        }

        private void OnLogAppended(object sender, EventArgs e)
        {
            RealTimeLogBox.ScrollToEnd();
        }

        private void OnSwitchToLogFileTab(object sender, MessageEventArgs e)
        {
            // The message may arrive off the UI thread; the cast requires the tab order to match
            // DebugToolsTab.
            Dispatcher.Invoke(() => DebugTabs.SelectedIndex = (int)DebugToolsTab.LogFile);
        }

        private void DebugTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selection changes bubbling up from lists inside the tabs are not tab changes.
            if (e.OriginalSource == DebugTabs && _viewModel != null && DebugTabs.SelectedIndex >= 0)
            {
                // An index of -1 (no selection) is skipped above; the cast requires the tab order
                // to match DebugToolsTab.
                _viewModel.OnTabChanged((DebugToolsTab)DebugTabs.SelectedIndex);
            }
        }

        private void BrowseApk_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "APK (*.apk;*.zip;*.txt)|*.apk;*.zip;*.txt" };
            // Cancelling the dialog leaves ApkFile unchanged.
            if (dialog.ShowDialog() == true && _viewModel != null)
            {
                _viewModel.ApkFile = dialog.FileName;
            }
        }

        private void OpenSshShell_Click(object sender, RoutedEventArgs e)
        {
            // The device may be null when there is no view model; the page's window goes along
            // with it.
            SshShellWindowManager.Instance.ShowOrActivate(_viewModel?.CurrentDeviceModel, Window.GetWindow(this));
        }
    }
}
