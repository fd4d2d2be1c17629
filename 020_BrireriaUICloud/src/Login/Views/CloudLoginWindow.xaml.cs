using System.Windows;
using Brireria.Base.Utils.Helper;
using Brireria.BLL.Cloud.Login.Models;

namespace Brireria.UI.Cloud.Login.Views
{
    /// <summary>
    /// 云平台登录窗口：选择节点，输入账号密码登录（成功后以 true 关闭），或转到浏览器登录
    /// </summary>
    public partial class CloudLoginWindow : Window
    {
        public CloudLoginWindow(List<ServerNode> nodes)
        {
            InitializeComponent();
            NodeComboBox.ItemsSource = nodes;
            NodeComboBox.SelectedIndex = 0;
        }

        private async void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            var node = NodeComboBox.SelectedItem as ServerNode;
            var account = AccountTextBox.Text.Trim();
            // A missing node, account or password returns silently, with no error shown.
            if (node == null || string.IsNullOrEmpty(account) || string.IsNullOrEmpty(PasswordBox.Password))
            {
                return;
            }

            // Disabled while the request runs, so the login cannot be submitted twice.
            LoginButton.IsEnabled = false;
            ErrorText.Text = "";
            var result = await CloudLoginManager.Instance.LoginByAccountAsync(node, account, PasswordBox.Password);
            LoginButton.IsEnabled = true;
            if (result.IsSuccess)
            {
                // DialogResult is set only while the window is still loaded, because setting it on
                // a closed dialog throws.
                if (IsLoaded)
                {
                    DialogResult = true;
                }
                return;
            }

            // Falls back to the default error text when the service returns no message.
            ErrorText.Text = string.IsNullOrEmpty(result.ErrorMessage)
                ? ResourceDictionaryManager.GetResource("Cloud_login_error_def")
                : result.ErrorMessage;
        }

        private void BrowserLoginButton_Click(object sender, RoutedEventArgs e)
        {
            if (NodeComboBox.SelectedItem is ServerNode node)
            {
                CloudLoginManager.Instance.GotoBrowserLoginPage(node);
                // Closes without a DialogResult; the browser login result comes back through the
                // launch link.
                Close();
            }
        }
    }
}
