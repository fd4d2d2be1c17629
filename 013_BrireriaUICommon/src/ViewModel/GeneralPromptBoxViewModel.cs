/*
 * Holds the prompt's texts and two commands, and Verify is the only gate between confirm and
 * closing. Editing TextBoxText clears ErrorText, so an error message disappears as soon as the
 * user changes the input.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using Brireria.Base.Uitls.Models;
using Microsoft.Practices.Composite.Presentation.Commands;

namespace Brireria.UI.Common.ViewModel;

/// <summary>
/// 输入提示框（重命名、复制、添加名称等）的视图模型。按钮命令的参数是提示框窗口。
/// 确认时先按 Pattern 校验，再执行自定义校验；都通过才关闭窗口并回调 Positive，
/// 否则显示提示文字并保留窗口。取消关闭窗口并回调 Cancel。
/// </summary>
public class GeneralPromptBoxViewModel : ViewModelBase
{
    private string _title;
    private string _secondTitle;
    private bool _secondHeadVisibility;
    private string _textBoxText;
    private string _errorText;

    public GeneralPromptBoxViewModel(Action<GeneralPromptBoxResultType> callBack)
    {
        CallBack = callBack;
        ConfirmCommand = new DelegateCommand<object>(parameter =>
        {
            // Verify runs before the parameter is looked at, so an invalid input blocks the
            // callback even when no window is passed.
            if (!Verify())
            {
                return;
            }

            (parameter as Window)?.Close();
            CallBack?.Invoke(GeneralPromptBoxResultType.Positive);
        });
        CancelCommand = new DelegateCommand<object>(parameter =>
        {
            (parameter as Window)?.Close();
            CallBack?.Invoke(GeneralPromptBoxResultType.Cancel);
        });
    }

    public string Title
    {
        get => _title;
        set => SetProperty(ref _title, value);
    }

    /// <summary>
    /// 输入框上方的小标题，SecondHeadVisibility 为 true 时显示
    /// </summary>
    public string SecondTitle
    {
        get => _secondTitle;
        set => SetProperty(ref _secondTitle, value);
    }

    public bool SecondHeadVisibility
    {
        get => _secondHeadVisibility;
        set => SetProperty(ref _secondHeadVisibility, value);
    }

    public string TextBoxText
    {
        get => _textBoxText;
        set
        {
            // ErrorText is cleared only when SetProperty reports a change, so setting the same
            // text again keeps any error that is shown.
            if (SetProperty(ref _textBoxText, value))
            {
                ErrorText = null;
            }
        }
    }

    /// <summary>
    /// 校验未通过时的提示文字
    /// </summary>
    public string ErrorText
    {
        get => _errorText;
        // The setter is private, so only Verify and TextBoxText change this value.
        private set => SetProperty(ref _errorText, value);
    }

    /// <summary>
    /// 输入须整体匹配的正则；为空时不校验
    /// </summary>
    public string Pattern { get; set; }

    /// <summary>
    /// 不匹配 Pattern 时显示的提示
    /// </summary>
    public string SupportedSymbolsTip { get; set; }

    /// <summary>
    /// Runs after the Pattern check; a null result counts as passed.
    /// </summary>
    public Func<string, CustomVerificationResult> TextBoxCustomVerification { get; set; }

    public Action<GeneralPromptBoxResultType> CallBack { get; set; }

    public ICommand ConfirmCommand { get; }

    public ICommand CancelCommand { get; }

    /// <summary>
    /// 校验当前输入，未通过时设置 ErrorText。
    /// </summary>
    public bool Verify()
    {
        // Regex.IsMatch succeeds on a match anywhere in the text, so Pattern needs ^ and $ to
        // constrain the whole input; for example, the pattern [a-z] accepts "A1b". A null text is
        // checked as empty.
        var text = TextBoxText ?? string.Empty;
        if (!string.IsNullOrEmpty(Pattern) && !Regex.IsMatch(text, Pattern))
        {
            ErrorText = SupportedSymbolsTip;
            return false;
        }

        var result = TextBoxCustomVerification?.Invoke(text);
        if (result != null && !result.IsVerificationPassed)
        {
            ErrorText = result.ReminderInformation;
            return false;
        }

        // Clears any earlier message once both checks pass.
        ErrorText = null;
        return true;
    }
}
