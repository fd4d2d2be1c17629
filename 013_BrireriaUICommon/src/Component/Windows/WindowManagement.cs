/*
 * Shows a modal DialogWindow after filling its DialogBoxViewModel from the arguments.
 */
using System.Windows;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.View;
using Brireria.UI.Device.ViewModel;

namespace Brireria.UI.Common.Component.Windows;

/// <summary>
/// 常用窗口的显示入口
/// </summary>
public static class WindowManagement
{
    /// <summary>
    /// 以模态方式显示确认弹窗（DialogWindow），在 UI 线程调用。确认执行 confirmCallback，其他方式关闭执行 cancelCallback。
    /// 提示类弹窗（Tips）只显示确认按钮。
    /// </summary>
    public static void ShowDialogWindow(DialogType dialogType, Visibility tipsVisibility, string content, string contentTip,
        Action confirmCallback = null, Action cancelCallback = null)
    {
        var dialog = new DialogWindow(true);
        // If the DataContext is not a DialogBoxViewModel, no dialog is shown and neither callback
        // ever runs.
        if (dialog.DataContext is not DialogBoxViewModel viewModel)
        {
            return;
        }

        viewModel.SetDialogType(dialogType);
        viewModel.Content = content;
        viewModel.ContentTip = contentTip;
        viewModel.TipsVisibility = tipsVisibility;
        if (dialogType == DialogType.Tips)
        {
            viewModel.LeftButtonIsVisible = Visibility.Collapsed;
        }
        viewModel.ConfirmCallback = confirmCallback;
        viewModel.CancelCallback = cancelCallback;
        // Blocks until the dialog closes. The callbacks are assigned beforehand, so they are in
        // place when a button is pressed.
        dialog.ShowDialog();
    }
}
