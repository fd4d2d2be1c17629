// Stand-in for GongSolutions.Wpf.DragDrop, written from the program's callers; the library itself
// is not served by any registry here.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;

[assembly: XmlnsDefinition("urn:gong-wpf-dragdrop", "GongSolutions.Wpf.DragDrop")]
[assembly: XmlnsPrefix("urn:gong-wpf-dragdrop", "dd")]

namespace GongSolutions.Wpf.DragDrop;

/// <summary>
/// Attached properties that make an element a drag source (a WPF drag started from the item under
/// the mouse, prepared by the DragHandler) or a drop target (drag events handed to the DropHandler).
/// </summary>
public static class DragDrop
{
    public static readonly DependencyProperty IsDragSourceProperty =
        DependencyProperty.RegisterAttached("IsDragSource", typeof(bool), typeof(DragDrop),
            new PropertyMetadata(false, OnIsDragSourceChanged));

    public static readonly DependencyProperty DragHandlerProperty =
        DependencyProperty.RegisterAttached("DragHandler", typeof(IDragSource), typeof(DragDrop));

    public static readonly DependencyProperty IsDropTargetProperty =
        DependencyProperty.RegisterAttached("IsDropTarget", typeof(bool), typeof(DragDrop),
            new PropertyMetadata(false, OnIsDropTargetChanged));

    public static readonly DependencyProperty DropHandlerProperty =
        DependencyProperty.RegisterAttached("DropHandler", typeof(IDropTarget), typeof(DragDrop));

    /// <summary>
    /// Registered, but nothing in this stub reads it, and no drop adorner is ever drawn. In the
    /// library, this property keeps the drop target adorner shown even where the drop handler
    /// allows no drop.
    /// </summary>
    public static readonly DependencyProperty ShowAlwaysDropTargetAdornerProperty =
        DependencyProperty.RegisterAttached("ShowAlwaysDropTargetAdorner", typeof(bool), typeof(DragDrop),
            new PropertyMetadata(false));

    // The drag this library started and that is still running (DoDragDrop blocks until it ends),
    // with its handler; drop targets hand it on as IDropInfo.DragInfo.
    private static DragInfo _currentDragInfo;
    private static IDragSource _currentDragHandler;

    // The press that may become a drag, and the source element it was made on.
    private static Point _dragStartPosition;
    private static UIElement _pendingSource;
    private static DragInfo _pendingDragInfo;

    // The effects the drop handler last chose in DragOver; a Drop starts from them.
    private static DragDropEffects _lastDragOverEffects;

    public static bool GetIsDragSource(UIElement target) => (bool)target.GetValue(IsDragSourceProperty);

    public static void SetIsDragSource(UIElement target, bool value) => target.SetValue(IsDragSourceProperty, value);

    public static IDragSource GetDragHandler(UIElement target) => (IDragSource)target.GetValue(DragHandlerProperty);

    public static void SetDragHandler(UIElement target, IDragSource value) => target.SetValue(DragHandlerProperty, value);

    public static bool GetIsDropTarget(UIElement target) => (bool)target.GetValue(IsDropTargetProperty);

    public static void SetIsDropTarget(UIElement target, bool value) => target.SetValue(IsDropTargetProperty, value);

    public static IDropTarget GetDropHandler(UIElement target) => (IDropTarget)target.GetValue(DropHandlerProperty);

    public static void SetDropHandler(UIElement target, IDropTarget value) => target.SetValue(DropHandlerProperty, value);

    public static bool GetShowAlwaysDropTargetAdorner(UIElement target) =>
        (bool)target.GetValue(ShowAlwaysDropTargetAdornerProperty);

    public static void SetShowAlwaysDropTargetAdorner(UIElement target, bool value) =>
        target.SetValue(ShowAlwaysDropTargetAdornerProperty, value);

    private static void OnIsDragSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not UIElement element)
        {
            return;
        }

        // Preview events, because item controls such as buttons handle the plain mouse events.
        element.PreviewMouseLeftButtonDown -= DragSource_PreviewMouseLeftButtonDown;
        element.PreviewMouseMove -= DragSource_PreviewMouseMove;
        element.PreviewMouseLeftButtonUp -= DragSource_PreviewMouseLeftButtonUp;
        if ((bool)e.NewValue)
        {
            element.PreviewMouseLeftButtonDown += DragSource_PreviewMouseLeftButtonDown;
            element.PreviewMouseMove += DragSource_PreviewMouseMove;
            element.PreviewMouseLeftButtonUp += DragSource_PreviewMouseLeftButtonUp;
        }
    }

    private static void OnIsDropTargetChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not UIElement element)
        {
            return;
        }

        element.DragEnter -= DropTarget_DragOver;
        element.DragOver -= DropTarget_DragOver;
        element.DragLeave -= DropTarget_DragLeave;
        element.Drop -= DropTarget_Drop;
        element.AllowDrop = (bool)e.NewValue;
        if ((bool)e.NewValue)
        {
            element.DragEnter += DropTarget_DragOver;
            element.DragOver += DropTarget_DragOver;
            element.DragLeave += DropTarget_DragLeave;
            element.Drop += DropTarget_Drop;
        }
    }

    /// <summary>
    /// Remembers the pressed item: for an ItemsControl the item of the container under the mouse
    /// (a press on the background or a scroll bar starts no drag), otherwise the element's DataContext.
    /// </summary>
    private static void DragSource_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _pendingDragInfo = null;
        var element = (UIElement)sender;
        _pendingSource = element;
        _dragStartPosition = e.GetPosition(element);

        if (element is ItemsControl itemsControl)
        {
            UIElement container = DropInfo.FindContainer(itemsControl, e.OriginalSource as DependencyObject);
            if (container == null)
            {
                return;
            }

            ItemsControl owner = ItemsControl.ItemsControlFromItemContainer(container) ?? itemsControl;
            object item = owner.ItemContainerGenerator.ItemFromContainer(container);
            // Only the single pressed item is recorded, so a drag started from a multi-item
            // selection carries just that one item. The library's drag info also gathers the
            // selected items as its source items.
            _pendingDragInfo = new DragInfo(item, owner.ItemsSource ?? owner.Items);
        }
        else
        {
            _pendingDragInfo = new DragInfo((element as FrameworkElement)?.DataContext, null);
        }
    }

    private static void DragSource_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        _pendingDragInfo = null;
    }

    private static void DragSource_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        var element = (UIElement)sender;
        if (_pendingDragInfo == null || _pendingSource != element || _currentDragInfo != null ||
            e.LeftButton != MouseButtonState.Pressed)
        {
            return;
        }

        Vector moved = e.GetPosition(element) - _dragStartPosition;
        if (Math.Abs(moved.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(moved.Y) < SystemParameters.MinimumVerticalDragDistance)
        {
            return;
        }

        DragInfo dragInfo = _pendingDragInfo;
        _pendingDragInfo = null;
        IDragSource handler = GetDragHandler(element) ?? DefaultDragHandler.Instance;
        if (handler == null || !handler.CanStartDrag(dragInfo))
        {
            return;
        }

        handler.StartDrag(dragInfo);
        if (dragInfo.Effects == DragDropEffects.None || (dragInfo.Data == null && dragInfo.DataObject == null))
        {
            return;
        }

        // A plain value (such as a JSON string) becomes a DataObject, so other targets read it as text.
        if (dragInfo.DataObject is not IDataObject)
        {
            dragInfo.DataObject = new DataObject(dragInfo.DataObject ?? dragInfo.Data);
        }

        _currentDragInfo = dragInfo;
        _currentDragHandler = handler;
        try
        {
            DragDropEffects result = System.Windows.DragDrop.DoDragDrop(element, dragInfo.DataObject, dragInfo.Effects);
            handler.DragDropOperationFinished(result, dragInfo);
            if (result == DragDropEffects.None)
            {
                handler.DragCancelled();
            }
        }
        catch (Exception ex) when (handler.TryCatchOccurredException(ex))
        {
        }
        finally
        {
            _currentDragInfo = null;
            _currentDragHandler = null;
        }
    }

    private static void DropTarget_DragOver(object sender, DragEventArgs e)
    {
        var element = (UIElement)sender;
        IDropTarget handler = GetDropHandler(element);
        if (handler == null)
        {
            return;
        }

        var dropInfo = new DropInfo(element, e, _currentDragInfo, DragDropEffects.None);
        handler.DragOver(dropInfo);
        _lastDragOverEffects = dropInfo.Effects;
        e.Effects = dropInfo.Effects;
        e.Handled = !dropInfo.NotHandled;
    }

    private static void DropTarget_DragLeave(object sender, DragEventArgs e)
    {
        var element = (UIElement)sender;
        IDropTarget handler = GetDropHandler(element);
        if (handler == null)
        {
            return;
        }

        var dropInfo = new DropInfo(element, e, _currentDragInfo, DragDropEffects.None);
        handler.DragLeave(dropInfo);
        e.Handled = !dropInfo.NotHandled;
    }

    private static void DropTarget_Drop(object sender, DragEventArgs e)
    {
        var element = (UIElement)sender;
        IDropTarget handler = GetDropHandler(element);
        if (handler == null)
        {
            return;
        }

        var dropInfo = new DropInfo(element, e, _currentDragInfo, _lastDragOverEffects);
        handler.Drop(dropInfo);
        _currentDragHandler?.Dropped(dropInfo);
        e.Effects = dropInfo.Effects;
        e.Handled = !dropInfo.NotHandled;
    }
}
