using System.Windows;
using System.Windows.Controls.Primitives;

namespace Brireria.UI.Cloud.Login.Views
{
    /// <summary>
    /// 云端用户详情弹出框：显示当前用户，可退出登录
    /// </summary>
    public partial class CloudLoginPopView : Popup
    {
        public CloudLoginPopView()
        {
            InitializeComponent();
            // Read once at construction; a later login or logout does not refresh these texts.
            var user = CloudLoginManager.Instance.GetCurrentUser();
            UserNameText.Text = user?.Name;
            UserAccountText.Text = user?.Username;
        }

        private void LogoutButton_Click(object sender, RoutedEventArgs e)
        {
            // The popup is closed before logout starts.
            IsOpen = false;
            CloudLoginManager.Instance.Logout();
        }
    }
}
