/*
 * Typed accessor over the tab list control: ViewModel casts the DataContext and is null when the
 * DataContext is of another type.
 */
using Brireria.UI.Program.ViewModel.BottomTab;

namespace Brireria.UI.Program.View.BottomTab
{
    /// <summary>
    /// 文档页签的列表：数据来自 OfficeWidgetListControlViewModel（DataContext）
    /// </summary>
    public class DocumentWidgetListControl : TabWidgetListControl
    {
        public OfficeWidgetListControlViewModel ViewModel => DataContext as OfficeWidgetListControlViewModel;
    }
}
