// Stand-in for GongSolutions.Wpf.DragDrop, written from the program's callers; the library itself
// is not served by any registry here.
using System.Collections;
using System.Windows;

namespace GongSolutions.Wpf.DragDrop;

internal sealed class DragInfo : IDragInfo
{
    public DragInfo(object sourceItem, IEnumerable sourceCollection)
    {
        SourceItem = sourceItem;
        SourceCollection = sourceCollection;
    }

    public object Data { get; set; }

    public object DataObject { get; set; }

    public DragDropEffects Effects { get; set; } = DragDropEffects.None;

    public object SourceItem { get; }

    public IEnumerable SourceCollection { get; }
}
