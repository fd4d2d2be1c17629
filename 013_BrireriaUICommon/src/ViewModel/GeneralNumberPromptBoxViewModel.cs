/*
 * View model for a number prompt. Title and Number raise change notifications. The confirm command
 * closes the window passed as its parameter, then hands Number to CallBack.
 */
using System.Windows;
using System.Windows.Input;
using Brireria.Base.Uitls.Models;
using Microsoft.Practices.Composite.Presentation.Commands;

namespace Brireria.UI.Common.ViewModel;

/// <summary>
/// 数字输入提示框的视图模型。确认命令的参数是提示框窗口：关闭窗口并把数字交给 CallBack。
/// </summary>
public class GeneralNumberPromptBoxViewModel : ViewModelBase
{
    private string _title;
    private int _number;

    public GeneralNumberPromptBoxViewModel()
    {
        ConfirmCommand = new DelegateCommand<object>(parameter =>
        {
            (parameter as Window)?.Close();
            // Runs after Close, so CallBack sees the dialog already closed. A parameter that is
            // not a Window still leads to this call.
            CallBack?.Invoke(Number);
        });
    }

    public string Title
    {
        get => _title;
        set => SetProperty(ref _title, value);
    }

    public int Number
    {
        get => _number;
        set => SetProperty(ref _number, value);
    }

    public Action<int> CallBack { get; set; }

    public ICommand ConfirmCommand { get; }
}
