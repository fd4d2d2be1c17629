namespace Brireria.UI.Program.ViewModel.RightProperty
{
    /// <summary>
    /// 表格组件属性面板
    /// </summary>
    public class TablePropertyControlViewModel : WidgetPropertyBaseViewModel
    {
    }
}
