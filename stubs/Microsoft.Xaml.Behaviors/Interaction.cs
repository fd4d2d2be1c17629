// Stand-in for Microsoft.Xaml.Behaviors (the XAML behaviors library), written from the program's
// callers; the library itself is not served by any registry here.
using System.Windows;

namespace Microsoft.Xaml.Behaviors;

/// <summary>
/// The attached Behaviors collection: &lt;i:Interaction.Behaviors&gt; in XAML adds to it.
/// </summary>
public static class Interaction
{
    // Registered under another name than "Behaviors": WPF's XAML reader reads a dependency property
    // of the property element's name with GetValue (null here until made), while without one it
    // calls GetBehaviors, which makes the collection.
    private static readonly DependencyPropertyKey BehaviorsPropertyKey =
        DependencyProperty.RegisterAttachedReadOnly("ShadowBehaviors", typeof(BehaviorCollection), typeof(Interaction),
            new PropertyMetadata(null));

    private static readonly DependencyProperty BehaviorsProperty = BehaviorsPropertyKey.DependencyProperty;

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
