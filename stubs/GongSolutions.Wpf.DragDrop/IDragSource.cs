// Stand-in for GongSolutions.Wpf.DragDrop, written from the program's callers; the library itself
// is not served by any registry here.
using System.Windows;

namespace GongSolutions.Wpf.DragDrop;

/// <summary>
/// The handler of a drag source (<see cref="DragDrop.DragHandlerProperty"/>).
/// </summary>
public interface IDragSource
{
    /// <summary>Fills Data/DataObject and Effects; the drag starts only when Effects is not None.</summary>
    void StartDrag(IDragInfo dragInfo);

    bool CanStartDrag(IDragInfo dragInfo);

    /// <summary>Called after a drop target of this library took the drop.</summary>
    void Dropped(IDropInfo dropInfo);

    void DragDropOperationFinished(DragDropEffects operationResult, IDragInfo dragInfo);

    /// <summary>Called when the drag ended with no effect.</summary>
    void DragCancelled();

    /// <summary>True swallows an exception thrown during the drag; false lets it through.</summary>
    bool TryCatchOccurredException(Exception exception);
}
