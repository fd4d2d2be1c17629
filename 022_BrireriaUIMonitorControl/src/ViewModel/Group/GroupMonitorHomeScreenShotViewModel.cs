/*
 * Reuses the home screenshot view model, passing false for isSingle to its protected constructor;
 * everything else is inherited.
 */
using Brireria.UI.MonitorControl.ViewModel.Home;

namespace Brireria.UI.MonitorControl.ViewModel.Group
{
    /// <summary>
    /// 分组监控首页的设备截图：分组内的设备，每页 9 台
    /// </summary>
    public class GroupMonitorHomeScreenShotViewModel : MonitorHomeScreenShotViewModel
    {
        public GroupMonitorHomeScreenShotViewModel() : base(false)
        {
        }
    }
}
