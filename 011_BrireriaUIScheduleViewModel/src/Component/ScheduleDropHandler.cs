using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using Brireria.Base.Log;
using Brireria.Base.Utils.Helper;
using Brireria.Core.Program.Model.Data;
using Brireria.UI.Common.ViewModel;
using GongSolutions.Wpf.DragDrop;

namespace Brireria.UI.Schedule.ViewModel.Component
{
    /// <summary>
    /// DragDrop target adapter for the schedule edit area: a program dragged from the program list
    /// (carried as JSON by ScheduleDragHandler) becomes a new schedule entry with the default repeat
    /// mode (today, all day, every day).
    /// </summary>
    public class ScheduleDropHandler : IDropTarget
    {
        public ObservableCollection<PlayListData> AllFileItems { get; set; }

        public void DragOver(IDropInfo dropInfo)
        {
            // Only the program JSON of ScheduleDragHandler may be dropped.
            dropInfo.Effects = dropInfo.Data is string && AllFileItems?.Count > 0 ? DragDropEffects.Copy : DragDropEffects.None;
        }

        public void DragLeave(IDropInfo dropInfo)
        {
        }

        public void Drop(IDropInfo dropInfo)
        {
            try
            {
                var program = FindProgram(dropInfo.Data);
                if (program == null)
                {
                    return;
                }

                // The drop target's DataContext is the schedule editor.
                if ((dropInfo.VisualTarget as FrameworkElement)?.DataContext is ScheduleEditViewModel editViewModel)
                {
                    editViewModel.AddNewSchedule(program, new RepeatMode());
                }
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.Schedule, "ScheduleDropHandler.Drop", ex);
            }
        }

        /// <summary>
        /// The list's own item with the dragged program's uuid, or null.
        /// </summary>
        private PlayListData FindProgram(object data)
        {
            if (AllFileItems == null || data is not string json || !iJsonConvert.IsJson(json))
            {
                return null;
            }

            var dragged = iJsonConvert.DeserializeObject<PlayListData>(json);
            return dragged == null ? null : AllFileItems.FirstOrDefault(x => x.Uuid == dragged.Uuid);
        }
    }
}
