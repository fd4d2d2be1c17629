// Stand-in for GongSolutions.Wpf.DragDrop, written from the program's callers; the library itself
// is not served by any registry here.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace GongSolutions.Wpf.DragDrop;

public interface IDropInfo
{
    /// <summary>The drag source's Data for drags of this library, else the system IDataObject.</summary>
    object Data { get; }

    /// <summary>The drag source's info, or null for drags from elsewhere.</summary>
    IDragInfo DragInfo { get; }

    /// <summary>The mouse position relative to <see cref="VisualTarget"/>.</summary>
    Point DropPosition { get; }

    DragDropEffects Effects { get; set; }

    /// <summary>True leaves the drag event unhandled, so it goes on to other handlers.</summary>
    bool NotHandled { get; set; }

    int InsertIndex { get; }

    RelativeInsertPosition InsertPosition { get; }

    CollectionViewGroup TargetGroup { get; }

    object TargetItem { get; }

    ScrollViewer TargetScrollViewer { get; }

    UIElement VisualTarget { get; }

    UIElement VisualTargetItem { get; }

    Orientation VisualTargetOrientation { get; }
}
