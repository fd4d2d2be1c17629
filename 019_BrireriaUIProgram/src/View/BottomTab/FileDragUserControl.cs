/*
 * Base control that accepts file drops from outside the application and hands each dropped path to
 * the tab view model's ImportFile on a background task.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Brireria.UI.Program.ViewModel.BottomTab;

namespace Brireria.UI.Program.View.BottomTab
{
    /// <summary>
    /// 可拖入文件的列表控件：从资源管理器拖入的文件交给页签的 ViewModel 导入
    /// </summary>
    public class FileDragUserControl : UserControl
    {
        public FileDragUserControl()
        {
            AllowDrop = true;
            Drop += OnFileDrop;
        }

        private void OnFileDrop(object sender, DragEventArgs e)
        {
            // Drops that carry no file list, or arrive while the DataContext is not a tab list
            // view model, are ignored and left unhandled.
            if (!e.Data.GetDataPresent(DataFormats.FileDrop) ||
                e.Data.GetData(DataFormats.FileDrop) is not string[] paths ||
                DataContext is not AbsTabWidgetListControlViewModel viewModel)
            {
                return;
            }

            // Paths are imported one at a time in array order on a single task; the handler
            // returns before importing finishes.
            e.Handled = true;
            // 导入在后台线程执行，ImportFile 不碰界面元素
            Task.Run(() =>
            {
                foreach (var path in paths)
                {
                    viewModel.ImportFile(path);
                }
            });
        }
    }
}
