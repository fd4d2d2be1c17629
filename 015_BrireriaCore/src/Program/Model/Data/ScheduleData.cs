/*
 * Change-notifying schedule model that watches its RelationList. The setter moves the
 * collection-change handler from the old collection to the new one. Every add, remove, replace or
 * reset then calls RelationChangeAction, and each newly added row first goes through
 * BindSchedule2PlaylistActions. Rows already in a collection when it is assigned do not go through
 * that binding step.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using Brireria.Base.Uitls.Models;
using Newtonsoft.Json;

namespace Brireria.Core.Program.Model.Data
{
    /// <summary>
    /// 排期（库表 schedule），RelationList 为其中各节目的播放约束
    /// </summary>
    public class ScheduleData : ViewModelBase
    {
        public ScheduleData()
        {
            // Assigning through the setter rather than the field attaches the change handler from
            // the start.
            RelationList = new ObservableCollection<Schedule2Playlist>();
        }

        public int Id { get; set; }

        public string Uuid { get; set; } = Guid.NewGuid().ToString();

        public string Name { get => _name; set => SetProperty(ref _name, value); }
        private string _name;

        public double Width { get; set; }

        public double Height { get; set; }

        /// <summary>
        /// 各节目文件大小之和（字节）
        /// </summary>
        public long FileSize { get; set; }

        public string DeviceSn { get; set; }

        public string Series { get; set; }

        public string Equipment { get; set; }

        public string Remark { get; set; }

        public DateTime DesktopCreateTime { get; set; }

        public DateTime DesktopUpdateTime { get; set; }

        /// <summary>
        /// 增删条目时通知：新条目先经 BindSchedule2PlaylistActions，再调用 RelationChangeAction
        /// </summary>
        public ObservableCollection<Schedule2Playlist> RelationList
        {
            get => _relationList;
            set
            {
                // Detaching from the old collection stops a replaced list from still raising
                // changes for this schedule.
                if (_relationList != null)
                {
                    _relationList.CollectionChanged -= OnRelationListChanged;
                }
                SetProperty(ref _relationList, value);
                if (_relationList != null)
                {
                    // Attaches to the new collection; assigning null leaves no collection
                    // attached.
                    _relationList.CollectionChanged += OnRelationListChanged;
                }
            }
        }
        private ObservableCollection<Schedule2Playlist> _relationList;

        [JsonIgnore]
        public Action<ScheduleData> RelationChangeAction { get; set; }

        [JsonIgnore]
        public Action<Schedule2Playlist> BindSchedule2PlaylistActions { get; set; }

        private void OnRelationListChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // NewItems is set only for adds and replaces; removes and resets skip the binding step
            // and just notify.
            if (e.NewItems != null)
            {
                foreach (Schedule2Playlist relation in e.NewItems)
                {
                    BindSchedule2PlaylistActions?.Invoke(relation);
                }
            }
            // Called once per collection event, after every new row has been bound; for example,
            // adding two rows one at a time calls it twice.
            RelationChangeAction?.Invoke(this);
        }
    }
}
