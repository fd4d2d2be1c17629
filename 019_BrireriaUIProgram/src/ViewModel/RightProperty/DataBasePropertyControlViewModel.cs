namespace Brireria.UI.Program.ViewModel.RightProperty
{
    /// <summary>
    /// 数据库组件属性面板
    /// </summary>
    public class DataBasePropertyControlViewModel : WidgetPropertyBaseViewModel
    {
    }
}
