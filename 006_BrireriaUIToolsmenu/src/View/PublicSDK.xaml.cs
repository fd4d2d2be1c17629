/*
 * Edits the receiver IP of the device's public SDK configuration. Once loaded, the window reads
 * the current configuration for the device of the SysLogSettingViewModel and shows its IP in the
 * IpAddressControl. The object read is kept, so Apply sends its other settings back with only the
 * IP replaced. The IP control's validation event stores each entered string and enables Apply only
 * when that string parses as an IP address.
 */
using Brireria.Base.Utils.Helper;
using Brireria.Bll.JTTraffic;
using Brireria.Core.Device.Model.JTTraffic;
using Brireria.UI.Common.Component.Controls;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.View;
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

        /// <summary>
        /// 设备上的公共 SDK 配置（读到之前为空配置）；应用时换上输入的 IP，工作模式与端口保持设备的
        /// </summary>
        private PublicSdk _publicSdk = new PublicSdk();

        private string _ip;

        public PublicSDK()
        {
            InitializeComponent();
            currentViewModel = DataContext as SysLogSettingViewModel;
            // Apply follows whether the IP typed parses, so it starts disabled with the box empty.
            ConfirmButton.IsEnabled = false;
            ConfirmButton.Click += ConfirmButton_Click;
            Loaded += (_, _) =>
            {
                PartialUpdateService.Instance.SetDeviceModel(currentViewModel.CurrentDeviceModel);
                // 读到的接收端 IP 显示在输入框中（回调在 UI 线程）
                PartialUpdateService.Instance.GetPublicSDK(result =>
                {
                    // A failed read leaves Data null, so the empty configuration is kept and the
                    // box shows an empty string.
                    _publicSdk = result.Data ?? _publicSdk;
                    ((IpAddressControl)IpInput.Children[0]).Text = _publicSdk.IP ?? string.Empty;
                });
            };
        }

        /// <summary>
        /// 应用：把配置发给设备，窗口随即关闭，结果以提示条给出
        /// </summary>
        private void ConfirmButton_Click(object sender, RoutedEventArgs e)
        {
            // _ip is the last string the IP control reported, and Apply is enabled only while that
            // string parses. The window closes without waiting for the device, and the callback
            // shows the result tip.
            _publicSdk.IP = _ip;
            PartialUpdateService.Instance.SetDeviceModel(currentViewModel.CurrentDeviceModel);
            PartialUpdateService.Instance.SetPublicSDK(_publicSdk, result => ResultBox.Instance.ShowResult(
                ResourceDictionaryManager.GetResource(result.IsSuccess ? "Debug_SetSuccessTip" : "Debug_SetFailedTip"), result.IsSuccess ? ResultType.Success : ResultType.Fail));
            this.Close();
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
        private void IpAddressControl_IPValidated(object sender, string e)
        {
            // The string is stored even when it does not parse, but Apply then stays disabled. For
            // example, "abc" or an empty string disables it.
            _ip = e;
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
