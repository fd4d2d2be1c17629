using System.Windows;
using Brireria.Base.Utils.Helper;
using Brireria.UI.Common.ViewModel;

namespace Brireria.UI.Common.View;

/// <summary>
/// 高级登录：输入密码，确定时交给鉴权动作校验；通过时 DialogResult 为 true，否则显示密码错误并留在窗口。
/// </summary>
public partial class HighLevelLoginView : Window
{
    private readonly HighLoginAuthAction _authAction;

    public HighLevelLoginView(HighLoginAuthAction authAction)
    {
        InitializeComponent();
        _authAction = authAction;
    }

    private void Confirm_Click(object sender, RoutedEventArgs e)
    {
        if (_authAction != null && _authAction.Authenticate(PasswordBox.Password))
        {
            DialogResult = true;
            return;
        }

        PasswordBox.Clear();
        ErrorText.Text = ResourceDictionaryManager.GetResource("Device_PasswordError");
    }
}
