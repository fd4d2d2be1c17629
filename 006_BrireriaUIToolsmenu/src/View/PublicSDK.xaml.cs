using Brireria.UI.Toolsmenu.ViewModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Net;

namespace Brireria.UI.Toolsmenu.View
{
    /// <summary>
    /// 公共SDK配置
    /// </summary>
    /* 修改于 2025-09-23
     * 1.打开从windowsXX工具传来的公共SDK配置窗口，等级的combobox的默认值未被选中（未指向默认的“Full”），
     * 应该根据监控工具传来的值进行指向相应的等级。
     *  先设置完等级后，点击应用，toast成功后，再强制关闭监控工具，再启动，打开公共SDK配置窗口，等级默认值不正确。
     */
    // 文件名：Brireria.UI.Toolsmenu/Toolsmenu/View/PublicSDK.xaml
    // 创建时间：2025/10/23 10:25:39
    public partial class PublicSDK : Common.Component.Lifecycle.LifecycleWindow
    {
        private SysLogSettingViewModel currentViewModel;

        public PublicSDK()
        {
            InitializeComponent();
            currentViewModel = DataContext as SysLogSettingViewModel;
        }

        private void CloseWindow(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void Border_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }
        /// <summary>
        /// Confirm follows whether the control's text parses as an IP address. IPAddress.TryParse
        /// also accepts IPv6 and short IPv4 forms, for example "1" parses as 0.0.0.1.
        /// </summary>
        private void IpAddressControl_IPValidated(object sender, string e)
        {
            if (IPAddress.TryParse(e, out var _))
            {
                ConfirmButton.IsEnabled = true;
            }
            else
            {
                ConfirmButton.IsEnabled = false;
            }
        }
    }
}
