/*
 * Route names and parameter keys for the home settings router. Each page-name constant equals its
 * own identifier through nameof. The detail page reads the ViewType and TreeItem keys from its
 * navigation dictionary.
 */
namespace Brireria.UI.MonitorControl.ViewModel.Home
{
    /// <summary>
    /// 监控首页设置区路由（RouterManager.MonitorHomeSettingRouter）的页面名称
    /// </summary>
    public static class MonitorHomeSettingRouterName
    {
        public const string MonitorHomeSetting = nameof(MonitorHomeSetting);
        public const string MonitorHomeSettingDetails = nameof(MonitorHomeSettingDetails);
        public const string GroupMonitorHomeSetting = nameof(GroupMonitorHomeSetting);

        /// <summary>
        /// 详情页参数：MonitorHomeSettingDetailsViewType
        /// </summary>
        public const string ViewTypeParameter = "ViewType";

        /// <summary>
        /// 详情页参数：打开详情页的卡片当前的设备树节点
        /// </summary>
        public const string TreeItemParameter = "TreeItem";
    }
}
