/*
 * Minimal ICommand that runs one delegate and never disables its source.
 */
using System.Windows.Input;

namespace Brireria.UI.Common.Component.Controls;

/// <summary>
/// 把一个委托包装成 ICommand，总是可执行。
/// </summary>
public class RelayCommand : ICommand
{
    private readonly Action<object> _execute;

    public RelayCommand(Action<object> execute)
    {
        // A null delegate is refused when the command is built, not when it runs.
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
    }

    /// <summary>
    /// CanExecute never changes, so there is nobody to notify and subscriptions are dropped.
    /// </summary>
    public event EventHandler CanExecuteChanged
    {
        add { }
        remove { }
    }

    public bool CanExecute(object parameter) => true;

    public void Execute(object parameter) => _execute(parameter);
}
