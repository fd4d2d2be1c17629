/*
 * Password dialog for joining a WiFi network. The confirm button stays disabled until the password
 * passes a length check, and copy, cut and Shift+Insert are blocked in the password box. Close,
 * cancel or a click on the border shut the window, and the left mouse button drags it.
 */
using Brireria.Base.Utils.Helper;
using Brireria.UI.Common.Component.Buttons;
using Brireria.UI.Common.Component.Textboxs;
using Brireria.UI.Common.ViewModel;
using Brireria.UI.MonitorControl.ViewModel.UserControlViewMode;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Brireria.UI.MonitorControl.View.UserControlView;

/// <summary>
/// WiFi 登录视图
/// </summary>
public partial class WifiLogin : MaskWindow
{
    /// <summary>
    /// WiFi 登录窗口构造函数
    /// </summary>
    public WifiLogin()
    {
        InitializeComponent();
        // Starts disabled so nothing can be confirmed before a valid password is typed.
        WifiLoginConfirm.IsEnabled = false;
    }

    /// <summary>
    /// 鼠标左键按下，拖动窗口
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        this.DragMove();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void Button_Click(object sender, RoutedEventArgs e)
    {
    }

    private void ConfirmPasswordBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // The pattern needs 8 to 64 characters with no line break: 7 characters shows the length
        // message and disables confirm, while 8 clears the message and enables it.
        if (ConfirmPasswordBox.Password != null && RegexHelper.IsTryMatch(ConfirmPasswordBox.Password, "^.{8,64}$"))
        {
            ConfirmPasswordError.Text = "";
            WifiLoginConfirm.IsEnabled = true;
        }
        else
        {
            ConfirmPasswordError.Text = ResourceDictionaryManager.GetResource("ScreenCtl_WifiConfig_PWDLength");
            WifiLoginConfirm.IsEnabled = false;
        }
    }

    private void ConfirmPasswordBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Ctrl+C, Ctrl+X and Shift+Insert are swallowed before the box sees them, so the password
        // cannot be copied or cut out, and Shift+Insert does not paste.
        if ((e.Key == Key.C && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control) || (e.Key == Key.Insert && (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift) || (e.Key == Key.X && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control))
        {
            e.Handled = true;
        }
    }

    private void Border_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Any mouse button pressed on this border closes the window, while the drag handler reacts
        // only to the left button.
        this.Close();
    }
}
