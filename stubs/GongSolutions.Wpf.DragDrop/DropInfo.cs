// Stand-in for GongSolutions.Wpf.DragDrop, written from the program's callers; the library itself
// is not served by any registry here.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using GongSolutions.Wpf.DragDrop.Utilities;

namespace GongSolutions.Wpf.DragDrop;

internal sealed class DropInfo : IDropInfo
{
    /// <summary>
    /// Reads the drop place from the event: for an ItemsControl target, the item container under the
    /// mouse, its index, and whether the mouse is in its later half (then the insert goes after it).
    /// </summary>
    public DropInfo(UIElement visualTarget, DragEventArgs e, IDragInfo dragInfo, DragDropEffects effects)
    {
        VisualTarget = visualTarget;
        DragInfo = dragInfo;
        Data = dragInfo != null ? dragInfo.Data : e.Data;
        Effects = effects;
        DropPosition = e.GetPosition(visualTarget);

        if (visualTarget is not ItemsControl itemsControl)
        {
            return;
        }

        TargetScrollViewer = itemsControl.GetVisualDescendent<ScrollViewer>();
        VisualTargetOrientation = GetOrientation(itemsControl);
        InsertIndex = itemsControl.Items.Count;

        UIElement container = FindContainer(itemsControl, e.OriginalSource as DependencyObject);
        if (container == null)
        {
            return;
        }

        ItemsControl owner = ItemsControl.ItemsControlFromItemContainer(container) ?? itemsControl;
        VisualTargetItem = container;
        TargetItem = owner.ItemContainerGenerator.ItemFromContainer(container);
        TargetGroup = FindAncestor<GroupItem>(container)?.DataContext as CollectionViewGroup;

        Point position = e.GetPosition(container);
        bool after = VisualTargetOrientation == Orientation.Vertical
            ? position.Y > container.RenderSize.Height / 2
            : position.X > container.RenderSize.Width / 2;
        InsertPosition = after ? RelativeInsertPosition.AfterTargetItem : RelativeInsertPosition.BeforeTargetItem;
        int index = owner.ItemContainerGenerator.IndexFromContainer(container);
        InsertIndex = after ? index + 1 : index;
    }

    public object Data { get; }

    public IDragInfo DragInfo { get; }

    public Point DropPosition { get; }

    public DragDropEffects Effects { get; set; }

    public bool NotHandled { get; set; }

    public int InsertIndex { get; }

    public RelativeInsertPosition InsertPosition { get; }

    public CollectionViewGroup TargetGroup { get; }

    public object TargetItem { get; }

    public ScrollViewer TargetScrollViewer { get; }

    public UIElement VisualTarget { get; }

    public UIElement VisualTargetItem { get; }

    public Orientation VisualTargetOrientation { get; } = Orientation.Vertical;

    /// <summary>
    /// The nearest item container (of this control or a nested one, as in a tree) above the element.
    /// </summary>
    internal static UIElement FindContainer(ItemsControl itemsControl, DependencyObject element)
    {
        for (var current = element; current != null && current != itemsControl; current = GetParent(current))
        {
            if (current is UIElement uiElement && ItemsControl.ItemsControlFromItemContainer(uiElement) != null)
            {
                return uiElement;
            }
        }

        return null;
    }

    private static T FindAncestor<T>(DependencyObject element) where T : DependencyObject
    {
        for (var current = GetParent(element); current != null; current = GetParent(current))
        {
            if (current is T found)
            {
                return found;
            }
        }

        return null;
    }

    private static DependencyObject GetParent(DependencyObject element) =>
        element is Visual ? VisualTreeHelper.GetParent(element) : LogicalTreeHelper.GetParent(element);

    /// <summary>
    /// The flow direction of the items panel: a stack panel's orientation, a wrap panel's line
    /// direction, otherwise vertical.
    /// </summary>
    private static Orientation GetOrientation(ItemsControl itemsControl)
    {
        Panel itemsHost = itemsControl.GetVisualDescendents<Panel>().FirstOrDefault(panel => panel.IsItemsHost);
        return itemsHost switch
        {
            StackPanel stackPanel => stackPanel.Orientation,
            VirtualizingStackPanel virtualizingStackPanel => virtualizingStackPanel.Orientation,
            WrapPanel wrapPanel => wrapPanel.Orientation,
            _ => Orientation.Vertical,
        };
    }
}
