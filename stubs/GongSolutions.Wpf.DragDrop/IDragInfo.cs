// Stand-in for GongSolutions.Wpf.DragDrop, written from the program's callers; the library itself
// is not served by any registry here.
using System.Collections;
using System.Windows;

namespace GongSolutions.Wpf.DragDrop;

public interface IDragInfo
{
    /// <summary>The dragged data that drop targets of this library receive.</summary>
    object Data { get; set; }

    /// <summary>
    /// What goes to the system drag; a value that is not an IDataObject is wrapped into a DataObject
    /// when the drag starts.
    /// </summary>
    object DataObject { get; set; }

    DragDropEffects Effects { get; set; }

    /// <summary>The item under the mouse when the drag began (the DataContext for non-list sources).</summary>
    object SourceItem { get; }

    /// <summary>The items of the source ItemsControl.</summary>
    IEnumerable SourceCollection { get; }
}
