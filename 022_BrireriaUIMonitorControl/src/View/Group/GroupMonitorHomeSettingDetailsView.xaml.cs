/*
 * Code-behind for a lifecycle page that only builds its XAML-declared content and holds no logic
 * of its own; its view model type is named by the InjectViewModel attribute.
 */
using Brireria.UI.Common.Component.Lifecycle;
using Brireria.UI.MonitorControl.ViewModel.Group;
using System.Windows;
using System.Windows.Controls;
using WPF.UI.Toolkit.Controls.Buttons;
using System.Windows.Media.Animation;
using Brireria.Base.FrameRouter.Attributes;
using Brireria.Base.Uitls.Models;
using Brireria.UI.Common.View;
using Brireria.Base.Utils.Helper;
using Brireria.UI.Common.Enum;

namespace Brireria.UI.MonitorControl.View.Group
{
    /// <summary>
    /// 群组监播主页设置子项详情视图
    /// </summary>
    [InjectViewModel(typeof(GroupMonitorHomeSettingDetailsViewModel))]
    public partial class GroupMonitorHomeSettingDetailsView : LifecyclePage
    {
        public GroupMonitorHomeSettingDetailsView()
        {
            // The constructor sets no DataContext itself.
            InitializeComponent();
        }
    }
}
