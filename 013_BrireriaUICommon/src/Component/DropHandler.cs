/*
 * Drop target for gong-wpf-dragdrop that only accepts moving an item of type T within the same
 * list it was dragged from. DragOver and Drop share GetTargetList, so anything that list rejects
 * is neither shown as droppable nor moved.
 */
using System.Windows;
using System.Windows.Controls;
using GongSolutions.Wpf.DragDrop;

namespace Brireria.UI.Common.Component;

/// <summary>
/// 列表内拖动排序：拖动的 T 项落在它所在的列表（ItemsSource 为 IList&lt;T&gt;）上时移到插入位置，移动后引发 DataChanged。
/// 其他拖放不接受。
/// </summary>
public class DropHandler<T> : IDropTarget
{
    public event EventHandler DataChanged;

    public void DragOver(IDropInfo dropInfo)
    {
        dropInfo.Effects = GetTargetList(dropInfo) != null ? DragDropEffects.Move : DragDropEffects.None;
    }

    public void DragLeave(IDropInfo dropInfo)
    {
    }

    public void Drop(IDropInfo dropInfo)
    {
        var list = GetTargetList(dropInfo);
        if (list == null)
        {
            return;
        }

        // The cast cannot fail because GetTargetList has already checked that Data is T.
        var item = (T)dropInfo.Data;
        var oldIndex = list.IndexOf(item);
        // 插入位置在原位置之后时，移走原项后位置前移一格
        var newIndex = dropInfo.InsertIndex > oldIndex ? dropInfo.InsertIndex - 1 : dropInfo.InsertIndex;
        // Example: in a list of 5, moving index 1 to InsertIndex 4 gives 3, and to the end
        // (InsertIndex 5) gives 4. The clamp keeps the index within the list.
        newIndex = Math.Clamp(newIndex, 0, list.Count - 1);
        // Dropping on its own position changes nothing and raises no event.
        if (newIndex == oldIndex)
        {
            return;
        }

        if (list is System.Collections.ObjectModel.ObservableCollection<T> collection)
        {
            // Move raises a single Move notification instead of a remove followed by an add.
            collection.Move(oldIndex, newIndex);
        }
        else
        {
            list.RemoveAt(oldIndex);
            list.Insert(newIndex, item);
        }
        DataChanged?.Invoke(this, EventArgs.Empty);
    }

    private static IList<T> GetTargetList(IDropInfo dropInfo)
    {
        if (dropInfo.Data is not T item)
        {
            return null;
        }

        var target = (dropInfo.VisualTarget as ItemsControl)?.ItemsSource;
        // Requires the target's ItemsSource to be the very collection the drag started from, and
        // that it still contains the item.
        return target is IList<T> list && ReferenceEquals(target, dropInfo.DragInfo?.SourceCollection) && list.Contains(item)
            ? list
            : null;
    }
}
