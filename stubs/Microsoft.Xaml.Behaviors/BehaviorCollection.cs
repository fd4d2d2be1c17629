// Stand-in for Microsoft.Xaml.Behaviors (the XAML behaviors library), written from the program's
// callers; the library itself is not served by any registry here.
using System.Collections.ObjectModel;
using System.Windows;

namespace Microsoft.Xaml.Behaviors;

/// <summary>
/// The behaviors of one element: a behavior is attached when added and detached when removed.
/// </summary>
public sealed class BehaviorCollection : Collection<Behavior>
{
    private readonly DependencyObject _owner;

    internal BehaviorCollection(DependencyObject owner)
    {
        _owner = owner;
    }

    protected override void InsertItem(int index, Behavior item)
    {
        ArgumentNullException.ThrowIfNull(item);
        item.Attach(_owner);
        base.InsertItem(index, item);
    }

    protected override void SetItem(int index, Behavior item)
    {
        ArgumentNullException.ThrowIfNull(item);
        this[index].Detach();
        item.Attach(_owner);
        base.SetItem(index, item);
    }

    protected override void RemoveItem(int index)
    {
        this[index].Detach();
        base.RemoveItem(index);
    }

    protected override void ClearItems()
    {
        foreach (Behavior behavior in this)
        {
            behavior.Detach();
        }

        base.ClearItems();
    }
}
