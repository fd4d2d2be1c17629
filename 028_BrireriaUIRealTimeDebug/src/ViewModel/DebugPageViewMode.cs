using Brireria.UI.Toolsmenu.ViewModel;

namespace Brireria.UI.RealTimeDebug.ViewModel
{
    /// <summary>
    /// 终端控制里“实时调试”页的 ViewModel：页面里显示的是调试工具（日志文件、实时日志、文件管理、用户软件、SSH）
    /// </summary>
    public class DebugPageViewMode
    {
        /// <summary>
        /// 页面中调试工具的 ViewModel，随页面缓存一起复用
        /// </summary>
        public DebugToolsViewModel DebugTools { get; } = new DebugToolsViewModel();

        /// <summary>
        /// 再次进入缓存的调试页时调用：重新加载当前选项卡的数据
        /// </summary>
        public void InitDebugPage()
        {
            DebugTools.OnTabChanged(DebugTools.ActiveTab);
        }
    }
}
