/*
 * A user control that puts a PasswordBox and a plain TextBox in the same grid cell, with a toggle
 * button in an auto-sized second column that switches which box is visible. Typing in either box
 * writes the Password dependency property. Its change callback then copies the value back into
 * both boxes and raises the bubbling TextChanged routed event. This keeps the two boxes in sync
 * whichever one is shown.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Brireria.UI.Common.Component.Textboxs;

/// <summary>
/// 密码输入框，右侧的眼睛按钮切换明文/密文显示。
/// Password 任一方式改动时引发 TextChanged。
/// </summary>
public class PasswordImageBox : UserControl
{
    /// <summary>
    /// Binds two-way by default, so a binding on Password receives keystrokes without setting Mode.
    /// The default value is the empty string.
    /// </summary>
    public static readonly DependencyProperty PasswordProperty =
        DependencyProperty.Register(nameof(Password), typeof(string), typeof(PasswordImageBox),
            new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnPasswordChanged));

    public static readonly RoutedEvent TextChangedEvent =
        EventManager.RegisterRoutedEvent(nameof(TextChanged), RoutingStrategy.Bubble, typeof(TextChangedEventHandler), typeof(PasswordImageBox));

    private readonly PasswordBox _passwordBox = new() { BorderThickness = new Thickness(0), VerticalContentAlignment = VerticalAlignment.Center };
    private readonly TextBox _plainTextBox = new() { BorderThickness = new Thickness(0), VerticalContentAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed };
    private readonly ToggleButton _eyeButton = new() { Content = "👁", Width = 24, Focusable = false };

    public PasswordImageBox()
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(_passwordBox);
        grid.Children.Add(_plainTextBox);
        Grid.SetColumn(_eyeButton, 1);
        grid.Children.Add(_eyeButton);
        Content = grid;

        // Writes back to Password, which runs OnPasswordChanged. The equality checks there stop
        // this from looping back into the box being typed in.
        _passwordBox.PasswordChanged += (_, _) => Password = _passwordBox.Password;
        _plainTextBox.TextChanged += (_, _) => Password = _plainTextBox.Text;
        _eyeButton.Checked += (_, _) => ShowPlain(true);
        _eyeButton.Unchecked += (_, _) => ShowPlain(false);
    }

    public string Password
    {
        get => (string)GetValue(PasswordProperty);
        set => SetValue(PasswordProperty, value);
    }

    public event TextChangedEventHandler TextChanged
    {
        add => AddHandler(TextChangedEvent, value);
        remove => RemoveHandler(TextChangedEvent, value);
    }

    private void ShowPlain(bool plain)
    {
        _plainTextBox.Visibility = plain ? Visibility.Visible : Visibility.Collapsed;
        _passwordBox.Visibility = plain ? Visibility.Collapsed : Visibility.Visible;
        (plain ? (Control)_plainTextBox : _passwordBox).Focus();
    }

    private static void OnPasswordChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var box = (PasswordImageBox)d;
        // Null is treated as empty, so both boxes always receive a string.
        var password = (string)e.NewValue ?? string.Empty;
        // 只在内容不同时回写，避免输入时光标被重置
        if (box._passwordBox.Password != password)
        {
            box._passwordBox.Password = password;
        }
        if (box._plainTextBox.Text != password)
        {
            box._plainTextBox.Text = password;
        }
        // Raised only when Password's value actually changes, whether the change came from either
        // box, from code or from a binding.
        box.RaiseEvent(new TextChangedEventArgs(TextChangedEvent, UndoAction.None));
    }
}
