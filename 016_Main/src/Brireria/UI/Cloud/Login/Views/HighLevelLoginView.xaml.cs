/*
 * Password dialog: the button checks the typed password with the injected auth action. A pass sets
 * DialogResult true, which closes the dialog; a fail shows a localized error and keeps it open.
 */
using System.Windows;
using Brireria.Base.Utils.Helper;
using Brireria.UI.Common.ViewModel;

namespace Brireria.UI.Cloud.Login.Views
{
    /// <summary>
    /// 高级模式登录：密码经 HighLoginAuthAction 校验，通过时 DialogResult 为 true
    /// </summary>
    public partial class HighLevelLoginView : Window
    {
        private readonly HighLoginAuthAction _authAction;

        public HighLevelLoginView(HighLoginAuthAction authAction)
        {
            InitializeComponent();
            _authAction = authAction;
            // The main window becomes the owner when there is one, so the dialog stays above it.
            Owner = Application.Current?.MainWindow;
        }

        private void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            if (_authAction.Authenticate(PasswordBox.Password))
            {
                DialogResult = true;
                return;
            }

            ErrorText.Text = ResourceDictionaryManager.GetResource("Device_PasswordError");
        }
    }
}
