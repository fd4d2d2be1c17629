/*
 * Lifecycle page whose only setup is a new ScreenNeedUpdateViewModel as its DataContext, created
 * per page instance.
 */
using Brireria.UI.Common.Component.Lifecycle;
using Brireria.UI.Device.ViewModel;

namespace Brireria.UI.Device.View
{
    /// <summary>
    /// 设备版本过低时的升级提示页
    /// </summary>
    public partial class ScreenNeedUpdate : LifecyclePage
    {
        public ScreenNeedUpdate()
        {
            InitializeComponent();
            DataContext = new ScreenNeedUpdateViewModel();
        }
    }
}
