// Stand-in for GongSolutions.Wpf.DragDrop, written from the program's callers; the library itself
// is not served by any registry here.
using System.Windows;

namespace GongSolutions.Wpf.DragDrop;

/// <summary>
/// The handler a drag source uses when none is set: drags the item under the mouse.
/// </summary>
internal sealed class DefaultDragHandler : IDragSource
{
    public static readonly DefaultDragHandler Instance = new();

    public void StartDrag(IDragInfo dragInfo)
    {
        dragInfo.Data = dragInfo.SourceItem;
        dragInfo.Effects = DragDropEffects.Copy | DragDropEffects.Move;
    }

    public bool CanStartDrag(IDragInfo dragInfo) => dragInfo.SourceItem != null;

    public void Dropped(IDropInfo dropInfo)
    {
    }

    public void DragDropOperationFinished(DragDropEffects operationResult, IDragInfo dragInfo)
    {
    }

    public void DragCancelled()
    {
    }

    public bool TryCatchOccurredException(Exception exception) => false;
}
