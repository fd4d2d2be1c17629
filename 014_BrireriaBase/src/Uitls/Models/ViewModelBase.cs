/*
 * Gives view models change notification. SetProperty writes a backing field and, only when the
 * value really changed, raises PropertyChanged through the overridable OnPropertyChanged.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Brireria.Base.Uitls.Models;

/// <summary>
/// 视图模型基类（属性变更通知）
/// </summary>
public class ViewModelBase : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// 设置字段值；值未变化时返回 false 且不发通知
    /// </summary>
    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
    {
        // The default equality comparer means an equal string or value raises nothing, so setting
        // a property to its current value is a no-op.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        RaisePropertyChanged(propertyName);
        return true;
    }

    /// <summary>
    /// 设置字段值；值未变化时返回 false。raiseChanged 为 false 时只赋值，不发通知
    /// </summary>
    protected bool SetProperty<T>(ref T field, T value, bool raiseChanged, [CallerMemberName] string propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        // With raiseChanged false the field still changes, but bindings do not update until
        // RaisePropertyChanged is called for that property.
        if (raiseChanged)
        {
            RaisePropertyChanged(propertyName);
        }

        return true;
    }

    /// <summary>
    /// 通知属性变更
    /// </summary>
    public void RaisePropertyChanged([CallerMemberName] string propertyName = null)
    {
        OnPropertyChanged(new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Derived classes can override this to react to every change; an override that skips the base
    /// call stops the event.
    /// </summary>
    protected virtual void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        PropertyChanged?.Invoke(this, e);
    }
}
