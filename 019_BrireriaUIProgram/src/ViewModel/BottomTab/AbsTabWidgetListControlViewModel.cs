using Brireria.Base.Uitls.Models;
using Brireria.UI.Program.Models;

namespace Brireria.UI.Program.ViewModel.BottomTab
{
    /// <summary>
    /// 底部组件/素材页签的公共基类：页签切换时刷新列表；媒体库页签可导入文件
    /// </summary>
    public abstract class AbsTabWidgetListControlViewModel : ViewModelBase
    {
        /// <summary>刷新列表</summary>
        public abstract void OnRefreshList();

        /// <summary>
        /// 导入一个本地文件，返回其素材项；不支持导入的页签返回 null
        /// </summary>
        public virtual WidgetMediaStore ImportFile(string path)
        {
            return null;
        }
    }
}
