/*
 * User control that creates its own LoginPageViewModel as its DataContext; LoginPage reads that
 * DataContext back to drive a login.
 */
using Brireria.UI.Common.Component.Lifecycle;
using Brireria.UI.Device.ViewModel;

namespace Brireria.UI.Device.View
{
    /// <summary>
    /// 设备登录表单（密码、错误提示与错误码复制、登录按钮）；跟随设备树选中的设备
    /// </summary>
    public partial class LoginContent : LifecycleUserControl
    {
        public LoginContent()
        {
            InitializeComponent();
            DataContext = new LoginPageViewModel();
        }
    }
}
