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
        /// 终端控制页再次显示缓存的调试页时调用：页面仍在显示时重新加载当前选项卡的数据
        /// </summary>
        public void InitDebugPage()
        {
            // A page coming back on screen picks up the current selection when it loads, which
            // reloads the active tab; only a page that stayed loaded is refreshed here.
            if (DebugTools.IsLoaded)
            {
                DebugTools.OnTabChanged(DebugTools.ActiveTab);
            }
        }
    }
}
