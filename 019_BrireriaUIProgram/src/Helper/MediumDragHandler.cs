/*
 * Drag source for the media list. When a drag starts on an item that can be added to the screen,
 * StartDrag checks that item, gathers the checked items, builds widget data for each one and
 * serializes the resulting list as the drag payload. Images, GIFs and videos drag together with
 * every other checked item, while any other type drags alone. The other IDragSource callbacks only
 * write log entries. AllFileItems and the program size must be set before a drag starts.
 */
using System.Collections.ObjectModel;
using Brireria.Base.Log;
using Brireria.Base.Utils.Helper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using GongSolutions.Wpf.DragDrop;
using Brireria.Base.Utils.Models.Enum;
using Brireria.Core.Program.Model.Data;
using Brireria.UI.Program.Models;

namespace Brireria.UI.Program.Helper;

/// <summary>
/// 媒体的拖拽处理。
/// 图片、GIF、视频可以多选后拖拽。
/// </summary>
public class MediumDragHandler : IDragSource
{
    public ObservableCollection<WidgetMediaStore> AllFileItems { get; set; }
    /// <summary>
    /// ProgramWidth and ProgramHeight are halved to size the dragged widget list.
    /// </summary>
    public int ProgramWidth;
    public int ProgramHeight;

    /// <summary>
    /// 如果SourceItem需要修改，清在这个方法中设定成新的拖拽对象
    /// </summary>
    /// <param name="dragInfo"></param>
    public void StartDrag(IDragInfo dragInfo)
    {
        try
        {
            if (AllFileItems == null) return;
            if (AllFileItems.Count == 0) return;
            if (dragInfo.SourceItem is not WidgetMediaStore item || !item.CanAddToScreen) return;
            // Checking the dragged item puts it in the selection even if the user never ticked it,
            // and it stays checked after the drag.
            item.IsChecked = true;

            var people = AllFileItems.Where(n => n.IsChecked).ToList();
            if (people.Count == 0) return;
            // Anything other than Image, Gif or Video replaces the whole selection with only the
            // dragged item.
            if (item is { FileExtendType: not MediaStoreType.Image })
            {
                if (item is not { FileExtendType: MediaStoreType.Gif })
                {
                    if (item is not { FileExtendType: MediaStoreType.Video })
                    {
                        people = new List<WidgetMediaStore> { item };
                    }
                }
            }

            var wList = new WidgetList(new List<WidgetData>());
            // Moving the dragged item to index 0 puts its widget first in WidgetDataList.
            var find = people.FirstOrDefault(n => n.GuidStr == item.GuidStr);
            people.Remove(find);
            people.Insert(0, item);
            foreach (var data in people)
            {
                // Items that can't be added to the screen, and items whose widget creation returns
                // null, are skipped without notice.
                if (data is not { CanAddToScreen: true }) continue;
                var widget =
                    WidgetDataManager.Instance.CreateWidgetData(
                        new DragWidgetItem<WidgetMediaStore>(WidgetTabType.Media, data));
                if (widget != null)
                    wList.WidgetDataList.Add(widget);
            }

            if (wList.WidgetDataList.Count == 0) return;

            // Uses integer division, so a width of 1921 gives 960.
            wList.Width = ProgramWidth / 2;
            wList.Height = ProgramHeight / 2;
            var dragData = iJsonConvert.SerializeObject(wList);
            dragInfo.Data = dragData;
            dragInfo.DataObject = dragData;
            dragInfo.Effects = DragDropEffects.Move;
        }
        catch (Exception e)
        {
            // The exception is logged and swallowed, and no payload is set if it happens before
            // Data is assigned.
            NLogHelper.LogError(LogModuleType.Media, $"MediumDropSource.{nameof(StartDrag)}", e);
        }
    }

    public bool CanStartDrag(IDragInfo dragInfo)
    {
        // Uses the same condition as the guard in StartDrag.
        return dragInfo.SourceItem is WidgetMediaStore { CanAddToScreen: true };
    }

    public void Dropped(IDropInfo dropInfo)
    {
        NLogHelper.LogDebug($"MediumDropSource.{nameof(Dropped)}");
    }

    public void DragDropOperationFinished(DragDropEffects operationResult, IDragInfo dragInfo)
    {
        NLogHelper.LogDebug($"MediumDropSource.{nameof(DragDropOperationFinished)}");
    }

    public void DragCancelled()
    {
        NLogHelper.LogDebug($"MediumDropSource.{nameof(DragCancelled)}");
    }

    public bool TryCatchOccurredException(Exception exception)
    {
        // Returning false leaves the exception marked as not handled.
        return false;
    }
}
