// Stand-in for GongSolutions.Wpf.DragDrop (its Utilities), written from the program's callers; the
// library itself is not served by any registry here.
using System.Windows;
using System.Windows.Media;

namespace GongSolutions.Wpf.DragDrop.Utilities;

public static class VisualTreeExtensions
{
    /// <summary>The first descendant of type T, depth first, or null.</summary>
    public static T GetVisualDescendent<T>(this DependencyObject d) where T : DependencyObject =>
        d.GetVisualDescendents<T>().FirstOrDefault();

    /// <summary>All descendants of type T, depth first.</summary>
    public static IEnumerable<T> GetVisualDescendents<T>(this DependencyObject d) where T : DependencyObject
    {
        int count = d is Visual ? VisualTreeHelper.GetChildrenCount(d) : 0;
        for (int i = 0; i < count; i++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(d, i);
            if (child is T found)
            {
                yield return found;
            }

            foreach (T descendent in child.GetVisualDescendents<T>())
            {
                yield return descendent;
            }
        }
    }

    /// <summary>
    /// The union of the rectangles of the element's visible descendants, in the element's own
    /// coordinates; Rect.Empty when none is visible.
    /// </summary>
    public static Rect GetVisibleDescendantBounds(this UIElement element)
    {
        Rect bounds = Rect.Empty;
        foreach (UIElement child in element.GetVisualDescendents<UIElement>())
        {
            if (!child.IsVisible || child.RenderSize.Width <= 0 || child.RenderSize.Height <= 0)
            {
                continue;
            }

            bounds.Union(child.TransformToAncestor(element).TransformBounds(new Rect(child.RenderSize)));
        }

        return bounds;
    }
}
