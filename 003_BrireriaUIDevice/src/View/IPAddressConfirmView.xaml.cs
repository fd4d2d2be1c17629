/*
 * Lifecycle page that binds a new StaticIPNoticeViewModel per instance, the same view model type
 * that StaticIPNoticeView uses.
 */
using Brireria.UI.Common.Component.Lifecycle;
using Brireria.UI.Device.ViewModel;

namespace Brireria.UI.Device.View
{
    /// <summary>
    /// 显示设备原始的 IP 获取方式（DHCP 或静态 IP）
    /// </summary>
    public partial class IPAddressConfirmView : LifecyclePage
    {
        public IPAddressConfirmView()
        {
            InitializeComponent();
            DataContext = new StaticIPNoticeViewModel();
        }
    }
}
