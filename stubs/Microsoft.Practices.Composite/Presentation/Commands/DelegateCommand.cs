// Stand-in for Microsoft.Practices.Composite (the Prism "Composite" library): DelegateCommand<T>,
// written from the program's callers; the library itself is not served by any registry here.
using System.Windows.Input;

namespace Microsoft.Practices.Composite.Presentation.Commands;

/// <summary>
/// A command that runs a delegate with a parameter of type T; without a canExecute delegate it can
/// always run.
/// </summary>
public class DelegateCommand<T> : ICommand
{
    private readonly Action<T> _executeMethod;
    private readonly Func<T, bool> _canExecuteMethod;

    public DelegateCommand(Action<T> executeMethod) : this(executeMethod, null)
    {
    }

    public DelegateCommand(Action<T> executeMethod, Func<T, bool> canExecuteMethod)
    {
        _executeMethod = executeMethod ?? throw new ArgumentNullException(nameof(executeMethod));
        _canExecuteMethod = canExecuteMethod;
    }

    public event EventHandler CanExecuteChanged;

    public bool CanExecute(T parameter) => _canExecuteMethod == null || _canExecuteMethod(parameter);

    public void Execute(T parameter) => _executeMethod(parameter);

    /// <summary>
    /// Tells bound controls to ask CanExecute again; raised on the UI thread when called from another.
    /// </summary>
    public void RaiseCanExecuteChanged()
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher != null && !dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(new Action(RaiseCanExecuteChanged));
            return;
        }

        CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }

    bool ICommand.CanExecute(object parameter) => CanExecute(Cast(parameter));

    void ICommand.Execute(object parameter) => Execute(Cast(parameter));

    // A null parameter becomes default(T), so value-type commands (Guid) accept an unset parameter.
    private static T Cast(object parameter) => parameter == null ? default : (T)parameter;
}
