/*
 * Dialog for the timed brightness plan. Confirming applies the plan through the view model, and
 * the dialog closes only on success.
 */
using System.Windows;
using Brireria.UI.MonitorControl.ViewModel.ControlChildVM;

namespace Brireria.UI.MonitorControl.View.UserControlView.ControlChildView;

/// <summary>
/// 定时亮度方案：确定后下发到设备，成功时调用 ConfirmAction 并关闭
/// </summary>
public partial class TimeBrightnessSetView : Window
{
    public TimeBrightnessSetView()
    {
        InitializeComponent();
        Owner = Application.Current?.MainWindow;
    }

    /// <summary>
    /// 方案下发成功后调用
    /// </summary>
    public Action ConfirmAction { get; set; }

    private async void Confirm_Click(object sender, RoutedEventArgs e)
    {
        // DataContext must be a TimeBrightnessSetVM. When applying returns false, the dialog stays
        // open and ConfirmAction is not called.
        if (await ((TimeBrightnessSetVM)DataContext).ApplyAsync())
        {
            ConfirmAction?.Invoke();
            Close();
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
