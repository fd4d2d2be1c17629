/*
 * Only GroupScreenState exists, which is also the enum's default value.
 */
namespace Brireria.UI.MonitorControl.ViewModel.Group
{
    /// <summary>
    /// 分组监控首页卡片打开的详情页
    /// </summary>
    public enum GroupMonitorHomeSettingDetailsViewType
    {
        GroupScreenState,
    }
}
