namespace Brireria.UI.MonitorControl.ViewModel.Home
{
    /// <summary>
    /// 监控首页设置区路由（RouterManager.MonitorHomeSettingRouter）的页面名称
    /// </summary>
    public static class MonitorHomeSettingRouterName
    {
        public const string MonitorHomeSetting = nameof(MonitorHomeSetting);
        public const string MonitorHomeSettingDetails = nameof(MonitorHomeSettingDetails);

        /// <summary>
        /// 详情页参数：MonitorHomeSettingDetailsViewType
        /// </summary>
        public const string ViewTypeParameter = "ViewType";
    }
}
