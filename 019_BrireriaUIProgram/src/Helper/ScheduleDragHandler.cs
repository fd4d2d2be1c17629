/*
 * Supplies drag data for play list items through the GongSolutions drag-drop source interface. A
 * drag may begin only for a PlayListData whose IsProgramCheckPass is true. StartDrag then
 * serialises the item to JSON and offers it as a copy. The other callbacks only write debug logs.
 */
using System;
using System.Collections.ObjectModel;
using Brireria.Base.Log;
using Brireria.Base.Utils.Helper;
using Brireria.Core.Program.Model.Data;
using GongSolutions.Wpf.DragDrop;

namespace Brireria.UI.Program.Helper;

/// <summary>
/// DragDrop source adapter for play list items
/// </summary>
public class ScheduleDragHandler : IDragSource
{
    /// <summary>
    /// When this is null or empty, StartDrag returns without setting any drag data.
    /// </summary>
    public ObservableCollection<PlayListData> AllFileItems { get; set; }
    public void StartDrag(IDragInfo dragInfo)
    {
        try
        {
            if (AllFileItems == null || AllFileItems.Count == 0) return;
            var item = dragInfo.SourceItem as PlayListData;
            if (item == null)
                return;
            // The JSON string is placed in both Data and DataObject, so drop targets receive text
            // rather than the item object.
            var json = iJsonConvert.SerializeObject(item);
            dragInfo.Data = json;
            dragInfo.DataObject = json;
            dragInfo.Effects = System.Windows.DragDropEffects.Copy;
        }
        
        catch (Exception ex)
        {
            // A failure while building the drag data is logged and not rethrown.
            NLogHelper.LogError(LogModuleType.Program, "MediumDropSource.StartDrag", ex, "StartDrag");
        }
    }
    /// <summary>
    /// Does not check AllFileItems, so StartDrag may still leave the drag without data.
    /// </summary>
    public bool CanStartDrag(IDragInfo dragInfo)
    {
        var item = dragInfo.SourceItem as PlayListData;
        return item != null && item.IsProgramCheckPass;
    }
    public void Dropped(IDropInfo dropInfo)
    {
        NLogHelper.LogDebug("MediumDropSource.Dropped", "Dropped");
    }
    public void DragDropOperationFinished(System.Windows.DragDropEffects operationResult, IDragInfo dragInfo)
    {
        NLogHelper.LogDebug("MediumDropSource.DragDropOperationFinished", "DragDropOperationFinished");
    }
    public void DragCancelled()
    {
        NLogHelper.LogDebug("MediumDropSource.DragCancelled", "DragCancelled");
    }
    /// <summary>
    /// Returns false, reporting the exception as not handled by this source.
    /// </summary>
    public bool TryCatchOccurredException(Exception exception)
    {
        return false;
    }
}
