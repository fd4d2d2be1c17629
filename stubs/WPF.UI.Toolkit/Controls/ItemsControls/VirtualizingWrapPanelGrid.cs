// Stand-in for the WPF.UI.Toolkit library, written from the program's callers; the library itself
// is not served by any registry here. Plain form: items in a WrapPanel inside a vertical
// ScrollViewer (no virtualization), with click, box and keyboard selection.
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace WPF.UI.Toolkit.Controls.ItemsControls;

public class VirtualizingWrapPanelGrid : ItemsControl
{
    private const string ItemsScrollViewerPartName = "PART_ItemsScrollViewer";

    private readonly List<object> _selectedItems = new();

    // Where a box selection began (in this control's coordinates), while one is running.
    private Point? _boxSelectionStart;

    public VirtualizingWrapPanelGrid()
    {
        Focusable = true;
        Background = Brushes.Transparent;
        ItemsPanel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(WrapPanel)));

        var scrollViewer = new FrameworkElementFactory(typeof(ScrollViewer), ItemsScrollViewerPartName);
        scrollViewer.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Disabled);
        scrollViewer.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Auto);
        scrollViewer.SetValue(BackgroundProperty, new TemplateBindingExtension(BackgroundProperty));
        scrollViewer.AppendChild(new FrameworkElementFactory(typeof(ItemsPresenter)));
        Template = new ControlTemplate(typeof(VirtualizingWrapPanelGrid)) { VisualTree = scrollViewer };
    }

    /// <summary>Raised when a press on the empty area starts a box selection.</summary>
    public event EventHandler BoxSelectionStarting;

    public event EventHandler<VirtualizingWrapPanelGridSelectionChangedEventArgs> SelectionChanged;

    public event EventHandler<VirtualizingWrapPanelGridKeyboardCommandEventArgs> KeyboardCommandRequested;

    /// <summary>The scrolling of the item area, with this control as sender.</summary>
    public event ScrollChangedEventHandler ScrollChanged;

    public ScrollViewer ItemsScrollViewer { get; private set; }

    public override void OnApplyTemplate()
    {
        if (ItemsScrollViewer != null)
        {
            ItemsScrollViewer.ScrollChanged -= ItemsScrollViewer_ScrollChanged;
        }

        base.OnApplyTemplate();
        ItemsScrollViewer = GetTemplateChild(ItemsScrollViewerPartName) as ScrollViewer;
        if (ItemsScrollViewer != null)
        {
            ItemsScrollViewer.ScrollChanged += ItemsScrollViewer_ScrollChanged;
        }
    }

    /// <summary>
    /// Selection by a click on an item (the item template forwards its MouseLeftButtonUp): Ctrl
    /// toggles the item, a plain click selects it alone.
    /// </summary>
    public void HandleItemMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        DependencyObject container = e?.OriginalSource is DependencyObject source ? ContainerFromElement(source) : null;
        if (container == null)
        {
            return;
        }

        object item = ItemContainerGenerator.ItemFromContainer(container);
        if ((Keyboard.Modifiers & ModifierKeys.Control) != 0)
        {
            if (!_selectedItems.Remove(item))
            {
                _selectedItems.Add(item);
            }
        }
        else
        {
            _selectedItems.Clear();
            _selectedItems.Add(item);
        }

        Focus();
        RaiseSelectionChanged();
    }

    public void ScrollToItem(object item)
    {
        (ItemContainerGenerator.ContainerFromItem(item) as FrameworkElement)?.BringIntoView();
    }

    public void ScrollToTop()
    {
        ItemsScrollViewer?.ScrollToTop();
    }

    protected override void OnItemsChanged(NotifyCollectionChangedEventArgs e)
    {
        base.OnItemsChanged(e);
        _selectedItems.RemoveAll(item => !Items.Contains(item));
    }

    /// <summary>
    /// A press on the empty area (not on an item, not on the scroll bar) starts a box selection.
    /// </summary>
    protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnPreviewMouseLeftButtonDown(e);
        var source = e.OriginalSource as DependencyObject;
        if (source == null || ContainerFromElement(source) != null || IsInside<ScrollBar>(source))
        {
            return;
        }

        _boxSelectionStart = e.GetPosition(this);
        Focus();
        CaptureMouse();
        BoxSelectionStarting?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Ends a box selection: the items whose containers meet the box become the selection.
    /// </summary>
    protected override void OnPreviewMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        base.OnPreviewMouseLeftButtonUp(e);
        if (_boxSelectionStart is not Point start)
        {
            return;
        }

        _boxSelectionStart = null;
        ReleaseMouseCapture();
        var box = new Rect(start, e.GetPosition(this));
        _selectedItems.Clear();
        foreach (object item in Items)
        {
            if (ItemContainerGenerator.ContainerFromItem(item) is FrameworkElement { IsVisible: true } container &&
                box.IntersectsWith(container.TransformToAncestor(this).TransformBounds(new Rect(container.RenderSize))))
            {
                _selectedItems.Add(item);
            }
        }

        RaiseSelectionChanged();
    }

    protected override void OnLostMouseCapture(MouseEventArgs e)
    {
        base.OnLostMouseCapture(e);
        _boxSelectionStart = null;
    }

    /// <summary>Ctrl+A selects every item; both it and Delete are handed on as keyboard commands.</summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Key == Key.A && (Keyboard.Modifiers & ModifierKeys.Control) != 0)
        {
            _selectedItems.Clear();
            _selectedItems.AddRange(Items.Cast<object>());
            e.Handled = true;
            KeyboardCommandRequested?.Invoke(this,
                new VirtualizingWrapPanelGridKeyboardCommandEventArgs(VirtualizingWrapPanelGridKeyboardCommand.SelectAll));
        }
        else if (e.Key == Key.Delete)
        {
            e.Handled = true;
            KeyboardCommandRequested?.Invoke(this,
                new VirtualizingWrapPanelGridKeyboardCommandEventArgs(VirtualizingWrapPanelGridKeyboardCommand.DeleteSelected));
        }
    }

    private void ItemsScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        ScrollChanged?.Invoke(this, e);
    }

    private void RaiseSelectionChanged()
    {
        SelectionChanged?.Invoke(this, new VirtualizingWrapPanelGridSelectionChangedEventArgs(_selectedItems.ToList()));
    }

    private bool IsInside<T>(DependencyObject element) where T : DependencyObject
    {
        for (var current = element; current != null && current != this; current = current is Visual ? VisualTreeHelper.GetParent(current) : LogicalTreeHelper.GetParent(current))
        {
            if (current is T)
            {
                return true;
            }
        }

        return false;
    }
}
