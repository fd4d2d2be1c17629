// Stand-in for Microsoft.Xaml.Behaviors (the XAML behaviors library), written from the program's
// callers; the library itself is not served by any registry here.
using System.Windows;

namespace Microsoft.Xaml.Behaviors;

/// <summary>
/// The attached Behaviors collection: &lt;i:Interaction.Behaviors&gt; in XAML adds to it.
/// </summary>
public static class Interaction
{
    private static readonly DependencyPropertyKey BehaviorsPropertyKey =
        DependencyProperty.RegisterAttachedReadOnly("Behaviors", typeof(BehaviorCollection), typeof(Interaction),
            new PropertyMetadata(null));

    public static readonly DependencyProperty BehaviorsProperty = BehaviorsPropertyKey.DependencyProperty;

    /// <summary>The element's collection, made on first use.</summary>
    public static BehaviorCollection GetBehaviors(DependencyObject obj)
    {
        ArgumentNullException.ThrowIfNull(obj);
        if (obj.GetValue(BehaviorsProperty) is not BehaviorCollection behaviors)
        {
            behaviors = new BehaviorCollection(obj);
            obj.SetValue(BehaviorsPropertyKey, behaviors);
        }

        return behaviors;
    }
}
