// Stand-in for Microsoft.Xaml.Behaviors (the XAML behaviors library), written from the program's
// callers; the library itself is not served by any registry here.
using System.Windows;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/xaml/behaviors", "Microsoft.Xaml.Behaviors")]

namespace Microsoft.Xaml.Behaviors;

/// <summary>
/// A piece of behaviour attached to an element through <see cref="Interaction.GetBehaviors"/>.
/// </summary>
public abstract class Behavior : DependencyObject
{
    internal abstract void Attach(DependencyObject dependencyObject);

    internal abstract void Detach();
}
