using System.Windows;
using System.Windows.Input;
using Brireria.Bll.Device;
using Brireria.UI.Common.Component.Lifecycle;
using Brireria.UI.Toolsmenu.ViewModel.DebugToolsSubItem;

namespace Brireria.UI.Toolsmenu.View.DebugToolsSubItem
{
    /// <summary>
    /// 调试工具的设备文件管理（FTP）：浏览、上传、下载、删除
    /// </summary>
    public partial class FileManagementView : LifecycleUserControl
    {
        private readonly FileManagementViewModel _viewModel;

        public FileManagementView()
        {
            InitializeComponent();
            _viewModel = new FileManagementViewModel(new DeviceFileService());
            // Lets the view model update the select-all box when the selection changes from its
            // side.
            _viewModel.SetIsSelectAllAction = isSelectAll => SelectAllCheckBox.IsChecked = isSelectAll;
            DataContext = _viewModel;
            // The parent window is looked up on Loaded, since the control has none in the
            // constructor.
            Loaded += (_, _) => _viewModel.ParentWindow = Window.GetWindow(this);
        }

        private void SelectAllCheckBox_Click(object sender, RoutedEventArgs e)
        {
            // A click on the partial state selects everything.
            _viewModel.SelectAll(SelectAllCheckBox.IsChecked != false);
            // Re-read from the items, so the box matches what is actually checked after the click.
            SelectAllCheckBox.IsChecked = _viewModel.SelectChanged();
        }

        private void FileCheckBox_Click(object sender, RoutedEventArgs e)
        {
            SelectAllCheckBox.IsChecked = _viewModel.SelectChanged();
        }

        private void FileListView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Runs the selection command with the selected row, which may be null.
            _viewModel.SelectionChangedCommand.Execute(FileListView.SelectedItem);
        }
    }
}
