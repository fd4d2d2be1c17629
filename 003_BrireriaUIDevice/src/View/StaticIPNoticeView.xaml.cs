/*
 * Lifecycle page that binds a new StaticIPNoticeViewModel per instance; IPAddressConfirmView does
 * the same.
 */
using Brireria.UI.Common.Component.Lifecycle;
using Brireria.UI.Device.ViewModel;

namespace Brireria.UI.Device.View
{
    /// <summary>
    /// 静态 IP 设备的提示页
    /// </summary>
    public partial class StaticIPNoticeView : LifecyclePage
    {
        public StaticIPNoticeView()
        {
            InitializeComponent();
            DataContext = new StaticIPNoticeViewModel();
        }
    }
}
