using System.Windows;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.View;
using Brireria.UI.Device.ViewModel;

namespace Brireria.UI.Common.Component.Windows;

/// <summary>通用弹窗入口：按类型设置文案与回调后模态显示 <see cref="DialogWindow"/>。</summary>
public static class WindowManagement
{
    /// <summary>
    /// Modal: returns after the dialog closes. Any close other than the confirm button counts as
    /// cancel. Tip dialogs show only the confirm button.
    /// </summary>
    public static void ShowDialogWindow(
        DialogType dialogType,
        Visibility tipsVisibility,
        string content,
        string contentTip,
        Action confirmCallback = null,
        Action cancelCallback = null)
    {
        var dialogWindow = new DialogWindow(true);
        if (dialogWindow.DataContext is not DialogBoxViewModel dialogViewModel)
        {
            return;
        }

        dialogViewModel.SetDialogType(dialogType, content);
        dialogViewModel.ContentTip = contentTip;
        dialogViewModel.TipsVisibility = tipsVisibility;
        if (dialogType == DialogType.Tips)
        {
            dialogViewModel.LeftButtonIsVisible = Visibility.Collapsed;
        }

        dialogViewModel.ConfirmCallback = confirmCallback;
        dialogViewModel.CancelCallback = cancelCallback;
        dialogWindow.ShowDialog();
    }
}
