using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using BLL.Program;
using Brireria.Base.Log;
using Brireria.Base.Uitls.Models;
using Brireria.Bll.Schedule;
using Brireria.Core.Program.Convert;
using Brireria.Core.Program.DbAccess.DataAccess;
using Brireria.Core.Program.Model.Data;
using Brireria.UI.Schedule.Models;
using Microsoft.Practices.Composite.Presentation.Commands;

namespace Brireria.UI.Schedule.ViewModel
{
    /// <summary>
    /// 排期编辑区：显示当前排期的各条目（按优先级从高到低），选中条目交给属性栏，
    /// 新增条目时按当前整点的一小时时段打开新增窗口。条目改动后保存并刷新排期大小。
    /// </summary>
    public class ScheduleEditAreaViewModel : ViewModelBase
    {
        /// <summary>
        /// 编辑区只有一个（排期编辑控件全局共用），UpdateData 经它刷新
        /// </summary>
        private static ScheduleEditAreaViewModel _current;

        private readonly Action<DateTime, DateTime> _addNewScheduleAction;
        private ScheduleData _scheduleData;
        private Schedule2Playlist _selectedSchedule2Playlist;

        public ScheduleEditAreaViewModel(Action<DateTime, DateTime> addNewScheduleAction)
        {
            _addNewScheduleAction = addNewScheduleAction;
            // The most recently constructed instance receives every UpdateData call.
            _current = this;
        }

        /// <summary>
        /// 编辑区中显示的条目
        /// </summary>
        public ObservableCollection<Schedule2Playlist> Schedule2Playlists { get; } = new ObservableCollection<Schedule2Playlist>();

        /// <summary>
        /// 编辑区中选中的条目；由界面选中时通知属性栏（AreaChangeAction）
        /// </summary>
        public Schedule2Playlist SelectedSchedule2Playlist
        {
            get => _selectedSchedule2Playlist;
            set
            {
                // AreaChangeAction fires only on a real change to a non-null entry. Clearing the
                // selection does not notify the property bar.
                if (SetProperty(ref _selectedSchedule2Playlist, value) && value != null)
                {
                    value.AreaChangeAction?.Invoke(value);
                }
            }
        }

        /// <summary>
        /// 新增条目：时段为当前整点起一小时
        /// </summary>
        public ICommand AddScheduleCommand => new DelegateCommand<object>(_ =>
        {
            // For example, at 14:37 the slot is 14:00–15:00 today. At 23:xx the end is 00:00 the
            // next day, so EndTime is earlier than StartTime and RepeatMode.IsValid rejects it
            // until the times are edited.
            var start = DateTime.Today.AddHours(DateTime.Now.Hour);
            _addNewScheduleAction?.Invoke(start, start.AddHours(1));
        });

        public void LoadParams(ScheduleData data)
        {
            // ClearVisuals also sets _scheduleData to null, so the assignment must come after it.
            ClearVisuals();
            _scheduleData = data;
            if (data == null)
            {
                return;
            }

            // Higher priority is drawn first. Equal priorities keep RelationList order, because
            // OrderByDescending is stable.
            foreach (var relation in data.RelationList.OrderByDescending(x => x.ConstraintPriority))
            {
                Draw(relation);
            }
        }

        /// <summary>
        /// 画出新加入排期的条目，并保存排期（大小、更新时间）
        /// </summary>
        public void DrawScheduleToGridSingle(Schedule2Playlist schedule2Playlist)
        {
            if (schedule2Playlist == null)
            {
                return;
            }

            Draw(schedule2Playlist);
            // 新条目在加入排期时已被选中，画出后界面才能显示该选中
            RaisePropertyChanged(nameof(SelectedSchedule2Playlist));
            OnScheduleChanged();
        }

        public void ClearVisuals()
        {
            // DeleteAction is detached so removed entries can no longer call back into this view
            // model.
            foreach (var relation in Schedule2Playlists)
            {
                relation.DeleteAction = null;
            }

            Schedule2Playlists.Clear();
            // The field is set directly to avoid the setter's AreaChangeAction; the change is then
            // raised manually.
            _selectedSchedule2Playlist = null;
            RaisePropertyChanged(nameof(SelectedSchedule2Playlist));
            _scheduleData = null;
        }

        /// <summary>
        /// 属性栏选中条目变化时同步编辑区的选中
        /// </summary>
        public void SelectedSchedule2PlaylistChanged(Schedule2Playlist schedule2Playlist)
        {
            // AreaChangeAction is not called here, so the change does not echo back to the
            // property bar.
            if (SetProperty(ref _selectedSchedule2Playlist, schedule2Playlist, nameof(SelectedSchedule2Playlist)))
            {
                NLogHelper.LogDebug(LogModuleType.Schedule, $"ScheduleEditArea selected {schedule2Playlist?.Uuid}");
            }
        }

        /// <summary>
        /// 条目改动（替换节目、修改重复方式）后保存。只处理编辑区当前排期中的条目；
        /// 换了节目时重新关联节目数据。
        /// </summary>
        public static void UpdateData(Schedule2Playlist schedule2Playlist)
        {
            var area = _current;
            // Entries outside the current schedule are ignored.
            if (schedule2Playlist == null || area?._scheduleData == null ||
                !area._scheduleData.RelationList.Contains(schedule2Playlist))
            {
                return;
            }

            // The playlist data is reloaded when the playlist changed or was never loaded.
            if (schedule2Playlist.PlayListModel?.Uuid != schedule2Playlist.PlaylistUuid)
            {
                schedule2Playlist.PlayListModel = PlayListService.Instance.GetPlayListDataByUuid(schedule2Playlist.PlaylistUuid);
            }

            if (!new Schedule2PlaylistDataAccess().Update(ConvertSchedule2PlaylistData.ToEntity(schedule2Playlist)))
            {
                NLogHelper.LogError(LogModuleType.Schedule, "UpdateData failed uuid=" + schedule2Playlist.Uuid);
                return;
            }

            area.OnScheduleChanged();
        }

        private void Draw(Schedule2Playlist schedule2Playlist)
        {
            schedule2Playlist.DeleteAction = OnDeleted;
            Schedule2Playlists.Add(schedule2Playlist);
        }

        private void OnDeleted(Schedule2Playlist schedule2Playlist)
        {
            schedule2Playlist.DeleteAction = null;
            Schedule2Playlists.Remove(schedule2Playlist);
            OnScheduleChanged();
        }

        /// <summary>
        /// 排期大小为所含各节目（去重）文件大小之和；保存后通知离线排期列表
        /// </summary>
        private void OnScheduleChanged()
        {
            var scheduleData = _scheduleData;
            if (scheduleData == null)
            {
                return;
            }

            // Grouping by Uuid counts a playlist used by several entries only once. For example,
            // entries using A, A and B give size(A) + size(B).
            scheduleData.FileSize = scheduleData.RelationList
                .Select(x => x.PlayListModel)
                .Where(x => x != null)
                .GroupBy(x => x.Uuid)
                .Sum(g => g.First().GetOwnFileSize(g.First()));
            // The offline list is notified only after the save succeeds.
            if (!ScheduleListService.Instance.UpdateScheduleData(scheduleData))
            {
                return;
            }

            ScheduleConst.ScheduleDataChanged?.Invoke(scheduleData);
        }
    }
}
