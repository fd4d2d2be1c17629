using System.Collections.ObjectModel;
using System.Windows;
using GongSolutions.Wpf.DragDrop;
using Brireria.UI.Program.Models;

namespace Brireria.UI.Program.Helper;

/// <summary>
/// 媒体列表的放置处理：从列表拖出的素材不能放回列表；其他拖入（如资源管理器的文件）交给列表控件自身处理。
/// </summary>
public class MediumDropHandler : IDropTarget
{
    /// <summary>
    /// 媒体列表中的全部素材
    /// </summary>
    public ObservableCollection<WidgetMediaStore> AllFileItems { get; set; }

    public void DragOver(IDropInfo dropInfo)
    {
        // DragInfo is set only for drags started by a drag handler of this program.
        if (dropInfo.DragInfo != null)
        {
            dropInfo.Effects = DragDropEffects.None;
            return;
        }
        dropInfo.NotHandled = true;
    }

    public void DragLeave(IDropInfo dropInfo)
    {
        dropInfo.NotHandled = true;
    }

    public void Drop(IDropInfo dropInfo)
    {
        dropInfo.NotHandled = dropInfo.DragInfo == null;
    }
}
