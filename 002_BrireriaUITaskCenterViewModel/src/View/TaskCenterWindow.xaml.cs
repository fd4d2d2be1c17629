/*
 * Uses the given task center view model as the control's DataContext and raises CloseRequested
 * when the close button is clicked, leaving the actual closing to whoever subscribes.
 */
using System.Windows;
using System.Windows.Controls;
using Brireria.UI.TaskCenter.ViewModel;

namespace Brireria.UI.TaskCenter.View
{
    /// <summary>
    /// 任务中心弹窗内容，由设备页的 Popup 承载（Popup.Child）
    /// </summary>
    public partial class TaskCenterWindow : UserControl
    {
        /// <summary>
        /// 点击关闭按钮时通知宿主关闭 Popup
        /// </summary>
        public event EventHandler CloseRequested;

        /// <summary>
        /// The parameterless constructor creates a new view model each time, so instances built
        /// this way do not share one.
        /// </summary>
        public TaskCenterWindow() : this(new TaskCenterViewModel())
        {
        }

        /// <summary>
        /// 以给定的任务中心视图模型显示（如下载中心的任务）
        /// </summary>
        public TaskCenterWindow(TaskCenterViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // With no subscriber the click does nothing.
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }
    }
}
