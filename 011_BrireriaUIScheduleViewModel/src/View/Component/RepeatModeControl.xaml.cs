using System.Windows.Controls;

namespace Brireria.UI.Schedule.View.Component
{
    /// <summary>
    /// 重复方式编辑（日期范围、时间段、按天/按星期），DataContext 为 RepeatMode
    /// </summary>
    public partial class RepeatModeControl : UserControl
    {
        public RepeatModeControl()
        {
            InitializeComponent();
        }
    }
}
