/*
 * Code-behind that keeps the header select-all checkbox in step with the device program rows. The
 * view model reports through a callback installed here, and a click on the checkbox sets every
 * eligible row.
 */
using System.Windows;
using Brireria.UI.Common.Component.Lifecycle;
using Brireria.UI.MonitorControl.ViewModel.UserControlViewMode;

namespace Brireria.UI.Controls.View.ControlChildView
{
    /// <summary>
    /// 设备上的节目页（ProgramControlViewModel）：存储空间、按类型筛选、搜索、播放、删除、清空
    /// </summary>
    public partial class ProgramControlView : LifecycleUserControl
    {
        public ProgramControlView()
        {
            InitializeComponent();
            // Subscribed in the constructor, so the callback is wired even when DataContext
            // arrives later or is inherited.
            DataContextChanged += OnDataContextChanged;
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.OldValue is ProgramControlViewModel oldViewModel)
            {
                // Detaching from the old view model stops it holding this view and writing to its
                // checkbox.
                oldViewModel.DataGridHeaderAllCheckAction = null;
            }

            // The view model reports through this action whether every row is selected; it calls it without a null check.
            if (e.NewValue is ProgramControlViewModel viewModel)
            {
                viewModel.DataGridHeaderAllCheckAction = isAllSelected => AllCheckBox.IsChecked = isAllSelected;
            }
        }

        /// <summary>
        /// 表头全选：USB 即插即播节目不参与
        /// </summary>
        private void AllCheckBox_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is not ProgramControlViewModel viewModel || viewModel.DeviceProgram == null)
            {
                return;
            }

            // An indeterminate (null) state counts as unchecked.
            var isChecked = AllCheckBox.IsChecked == true;
            foreach (var item in viewModel.DeviceProgram)
            {
                // Null rows and USB plug-and-play rows keep their current selection.
                if (item != null && !item.IsUsbPlugPlayProgram)
                {
                    item.IsSelected = isChecked;
                }
            }
        }
    }
}
