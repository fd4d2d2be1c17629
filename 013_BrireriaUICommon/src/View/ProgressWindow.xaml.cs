/*
 * Code-behind for a progress window. Its title, text, progress value, button visibility and button
 * commands are dependency properties, so callers can set or bind them. The owner defaults to the
 * application's main window at construction and can be replaced through SetOwner.
 */
using System.Windows;
using System.Windows.Input;

namespace Brireria.UI.Common.View;

/// <summary>
/// 进度窗口：标题、说明文字、0–100 的进度，可选的取消/查看按钮。
/// 右上角关闭按钮先执行 CloseAction 再关闭窗口；代码调用 Close 不执行 CloseAction。
/// </summary>
public partial class ProgressWindow : Window
{
    public static readonly DependencyProperty WindowTitleProperty =
        DependencyProperty.Register(nameof(WindowTitle), typeof(string), typeof(ProgressWindow));

    public static readonly DependencyProperty StaticTextProperty =
        DependencyProperty.Register(nameof(StaticText), typeof(string), typeof(ProgressWindow));

    /// <summary>
    /// Registered with no metadata, so it defaults to 0. Nothing here clamps the value to the 0–100
    /// range.
    /// </summary>
    public static readonly DependencyProperty ProgressValueProperty =
        DependencyProperty.Register(nameof(ProgressValue), typeof(int), typeof(ProgressWindow));

    /// <summary>
    /// Defaults to false, like IsViewButtonVisible.
    /// </summary>
    public static readonly DependencyProperty IsCancelButtonVisibleProperty =
        DependencyProperty.Register(nameof(IsCancelButtonVisible), typeof(bool), typeof(ProgressWindow));

    public static readonly DependencyProperty IsViewButtonVisibleProperty =
        DependencyProperty.Register(nameof(IsViewButtonVisible), typeof(bool), typeof(ProgressWindow));

    /// <summary>
    /// Both command properties stay null until a caller assigns them.
    /// </summary>
    public static readonly DependencyProperty CancelCommandProperty =
        DependencyProperty.Register(nameof(CancelCommand), typeof(ICommand), typeof(ProgressWindow));

    public static readonly DependencyProperty ViewCommandProperty =
        DependencyProperty.Register(nameof(ViewCommand), typeof(ICommand), typeof(ProgressWindow));

    public ProgressWindow()
    {
        InitializeComponent();
        // Read once at construction, so a main window set later is not picked up; use SetOwner to
        // change the owner.
        Owner = Application.Current.MainWindow;
    }

    public string WindowTitle
    {
        get => (string)GetValue(WindowTitleProperty);
        set => SetValue(WindowTitleProperty, value);
    }

    public string StaticText
    {
        get => (string)GetValue(StaticTextProperty);
        set => SetValue(StaticTextProperty, value);
    }

    public int ProgressValue
    {
        get => (int)GetValue(ProgressValueProperty);
        set => SetValue(ProgressValueProperty, value);
    }

    public bool IsCancelButtonVisible
    {
        get => (bool)GetValue(IsCancelButtonVisibleProperty);
        set => SetValue(IsCancelButtonVisibleProperty, value);
    }

    public bool IsViewButtonVisible
    {
        get => (bool)GetValue(IsViewButtonVisibleProperty);
        set => SetValue(IsViewButtonVisibleProperty, value);
    }

    public ICommand CancelCommand
    {
        get => (ICommand)GetValue(CancelCommandProperty);
        set => SetValue(CancelCommandProperty, value);
    }

    public ICommand ViewCommand
    {
        get => (ICommand)GetValue(ViewCommandProperty);
        set => SetValue(ViewCommandProperty, value);
    }

    /// <summary>
    /// 用户点右上角关闭时执行
    /// </summary>
    public Action CloseAction { get; set; }

    /// <summary>
    /// 设置所有者（默认为主窗口），窗口在所有者中央打开。所有者为空时忽略。
    /// </summary>
    public void SetOwner(Window owner)
    {
        // A null owner keeps the current owner rather than clearing it, so this method cannot
        // remove the main-window default.
        if (owner != null)
        {
            Owner = owner;
        }
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        // CloseAction runs before Close, so it still sees the window open. If CloseAction throws,
        // Close is not reached.
        CloseAction?.Invoke();
        Close();
    }
}
