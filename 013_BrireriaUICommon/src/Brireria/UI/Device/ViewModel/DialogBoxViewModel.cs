/*
 * View model for a confirm dialog whose commands take the dialog window as their parameter and
 * close it. Callers set text and button visibility through the properties or SetDialogType, then
 * assign callbacks. Confirm runs ConfirmCallback, closes the window, then awaits
 * ConfirmAsyncCallback. Load runs LoadFunc and closes only when it returns true. HasCloseAction is
 * the flag that tells the window's close handling whether the dialog ended by confirm or load
 * rather than by cancel.
 */
using System.Windows;
using System.Windows.Input;
using Brireria.Base.Uitls.Models;
using Brireria.Base.Utils.Helper;
using Brireria.UI.Common.Enum;
using Microsoft.Practices.Composite.Presentation.Commands;

namespace Brireria.UI.Device.ViewModel;

/// <summary>
/// 确认弹窗（DialogWindow）的视图模型。按钮命令的参数是弹窗本身：
/// 确认先置 HasCloseAction 再执行回调并关闭；取消只关闭，由窗口的关闭事件执行 CancelCallback。
/// </summary>
public class DialogBoxViewModel : ViewModelBase
{
    private string _title;
    private string _content;
    private string _contentTip;
    /// <summary>
    /// The tip line starts hidden, both normal buttons start visible and the load button starts
    /// hidden.
    /// </summary>
    private Visibility _tipsVisibility = Visibility.Collapsed;
    private string _leftButtonText;
    private string _rightButtomText;
    private Visibility _leftButtonIsVisible = Visibility.Visible;
    private Visibility _rightButtonIsVisible = Visibility.Visible;
    private Visibility _loadButtonIsVisible = Visibility.Collapsed;
    private bool _isLoading;
    private bool _isShowMuti;
    private bool _isCheckMuti;

    public DialogBoxViewModel()
    {
        // Runs before any caller setup, so a new dialog has the Default texts: an empty title,
        // Confirm and Cancel.
        SetDialogType(DialogType.Default);
        ConfirmCommand = new DelegateCommand<object>(OnConfirm);
        // Cancel only closes the window and leaves HasCloseAction false.
        CancelCommand = new DelegateCommand<object>(parameter => (parameter as Window)?.Close());
        LoadCommand = new DelegateCommand<object>(OnLoad);
    }

    public string Title
    {
        get => _title;
        set => SetProperty(ref _title, value);
    }

    public string Content
    {
        get => _content;
        set => SetProperty(ref _content, value);
    }

    public string ContentTip
    {
        get => _contentTip;
        set => SetProperty(ref _contentTip, value);
    }

    public Visibility TipsVisibility
    {
        get => _tipsVisibility;
        set => SetProperty(ref _tipsVisibility, value);
    }

    public string LeftButtonText
    {
        get => _leftButtonText;
        set => SetProperty(ref _leftButtonText, value);
    }

    public string RightButtomText
    {
        get => _rightButtomText;
        set => SetProperty(ref _rightButtomText, value);
    }

    public Visibility LeftButtonIsVisible
    {
        get => _leftButtonIsVisible;
        set => SetProperty(ref _leftButtonIsVisible, value);
    }

    public Visibility RightButtonIsVisible
    {
        get => _rightButtonIsVisible;
        set => SetProperty(ref _rightButtonIsVisible, value);
    }

    public Visibility LoadButtonIsVisible
    {
        get => _loadButtonIsVisible;
        set => SetProperty(ref _loadButtonIsVisible, value);
    }

    /// <summary>
    /// LoadFunc 执行中
    /// </summary>
    public bool IsLoading
    {
        get => _isLoading;
        private set => SetProperty(ref _isLoading, value);
    }

    /// <summary>
    /// 是否显示勾选框
    /// </summary>
    public bool IsShowMuti
    {
        get => _isShowMuti;
        set => SetProperty(ref _isShowMuti, value);
    }

    /// <summary>
    /// 勾选框是否勾选
    /// </summary>
    public bool IsCheckMuti
    {
        get => _isCheckMuti;
        set => SetProperty(ref _isCheckMuti, value);
    }

    /// <summary>
    /// 弹窗由确认或加载成功关闭时为 true，此时关闭事件不再执行 CancelCallback
    /// </summary>
    public bool HasCloseAction { get; set; }

    public Action ConfirmCallback { get; set; }

    /// <summary>
    /// 确认后（弹窗关闭后）等待执行
    /// </summary>
    public Func<Task> ConfirmAsyncCallback { get; set; }

    public Action CancelCallback { get; set; }

    /// <summary>
    /// 加载按钮执行的操作；返回 true 时弹窗关闭，false 时保留弹窗
    /// </summary>
    public Func<Task<bool>> LoadFunc { get; set; }

    public ICommand ConfirmCommand { get; }

    public ICommand CancelCommand { get; }

    public ICommand LoadCommand { get; }

    /// <summary>
    /// 按类型设置标题和按钮文字；content 非空时同时设为正文。
    /// </summary>
    public void SetDialogType(DialogType dialogType, string content = null)
    {
        // Warning and Delete share one title; Default and any other type get an empty title.
        Title = dialogType switch
        {
            DialogType.Warning or DialogType.Delete => ResourceDictionaryManager.GetResource("DialogTitle_Warning"),
            DialogType.Tips => ResourceDictionaryManager.GetResource("Common_Tips"),
            _ => string.Empty
        };
        // Only Delete renames the right button; every other type shows Confirm.
        RightButtomText = dialogType == DialogType.Delete
            ? ResourceDictionaryManager.GetResource("Default_Delete")
            : ResourceDictionaryManager.GetResource("Confirm");
        LeftButtonText = ResourceDictionaryManager.GetResource("Common_Cancel");
        // Null or empty content keeps the current Content, so calling this again to change the
        // type does not clear the text.
        if (!string.IsNullOrEmpty(content))
        {
            Content = content;
        }
    }

    private async void OnConfirm(object parameter)
    {
        // Set before Close, so the close handling already sees that the dialog ended by confirm.
        HasCloseAction = true;
        // The synchronous callback runs while the window is still open; the async one runs only
        // after it has closed.
        ConfirmCallback?.Invoke();
        (parameter as Window)?.Close();
        if (ConfirmAsyncCallback != null)
        {
            // The method is async void, so an exception from this callback is not returned to the
            // command.
            await ConfirmAsyncCallback();
        }
    }

    private async void OnLoad(object parameter)
    {
        // Ignored while no LoadFunc is set or a load is already running, so a second click cannot
        // start a second run.
        if (LoadFunc == null || IsLoading)
        {
            return;
        }

        IsLoading = true;
        var success = await LoadFunc();
        // Cleared before the result is checked, so a failed load leaves the dialog open and ready
        // for another try.
        IsLoading = false;
        if (success)
        {
            HasCloseAction = true;
            (parameter as Window)?.Close();
        }
    }
}
