// Stand-in for GongSolutions.Wpf.DragDrop, written from the program's callers; the library itself
// is not served by any registry here.
namespace GongSolutions.Wpf.DragDrop;

/// <summary>
/// The handler of a drop target (<see cref="DragDrop.DropHandlerProperty"/>). DragOver is called on
/// drag enter and on each move.
/// </summary>
public interface IDropTarget
{
    void DragOver(IDropInfo dropInfo);

    void DragLeave(IDropInfo dropInfo);

    void Drop(IDropInfo dropInfo);
}
