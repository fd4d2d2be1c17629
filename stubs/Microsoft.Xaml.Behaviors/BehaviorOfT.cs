// Stand-in for Microsoft.Xaml.Behaviors (the XAML behaviors library), written from the program's
// callers; the library itself is not served by any registry here.
using System.Windows;

namespace Microsoft.Xaml.Behaviors;

/// <summary>
/// A behavior for elements of type T: OnAttached runs once AssociatedObject is set, OnDetaching
/// before it is cleared.
/// </summary>
public abstract class Behavior<T> : Behavior where T : DependencyObject
{
    protected T AssociatedObject { get; private set; }

    protected virtual void OnAttached()
    {
    }

    protected virtual void OnDetaching()
    {
    }

    internal override void Attach(DependencyObject dependencyObject)
    {
        if (dependencyObject is not T associatedObject)
        {
            throw new InvalidOperationException(
                $"{GetType().Name} can only be attached to {typeof(T).Name}, not {dependencyObject?.GetType().Name}.");
        }

        if (AssociatedObject != null)
        {
            throw new InvalidOperationException($"{GetType().Name} is already attached to an element.");
        }

        AssociatedObject = associatedObject;
        OnAttached();
    }

    internal override void Detach()
    {
        if (AssociatedObject == null)
        {
            return;
        }

        OnDetaching();
        AssociatedObject = null;
    }
}
