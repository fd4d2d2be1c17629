using Brireria.UI.Common.Component.Lifecycle;

namespace Brireria.UI.Schedule.View
{
    /// <summary>
    /// 定时管理页面：左侧离线排期列表，右侧排期编辑控件；DataContext 为 SchedulePageViewModel
    /// </summary>
    public partial class SchedulePage : LifecyclePage
    {
        public SchedulePage()
        {
            InitializeComponent();
        }
    }
}
