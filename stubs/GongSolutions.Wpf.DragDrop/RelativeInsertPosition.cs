// Stand-in for GongSolutions.Wpf.DragDrop, written from the program's callers; the library itself
// is not served by any registry here.
namespace GongSolutions.Wpf.DragDrop;

[Flags]
public enum RelativeInsertPosition
{
    BeforeTargetItem = 0,
    AfterTargetItem = 1,
}
