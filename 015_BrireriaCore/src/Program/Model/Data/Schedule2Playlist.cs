/*
 * Change-notifying row linking one program to a schedule, together with the constraint it plays
 * under. Persisted fields sit next to JsonIgnore UI state: the linked program, check results,
 * selection and three callbacks. Changing IsSelected calls SelectChangedAction with this row,
 * while SetSelected changes the selection without calling it. This class stores AreaChangeAction
 * and DeleteAction but never calls them.
 */
using Brireria.Base.Uitls.Models;
using Newtonsoft.Json;

namespace Brireria.Core.Program.Model.Data
{
    /// <summary>
    /// 排期中的一条：某节目在某时间约束下播放（库表 Schedule2Playlist）
    /// </summary>
    public class Schedule2Playlist : ViewModelBase
    {
        /// <summary>
        /// Each new row gets a fresh Uuid, which a value read from storage can replace.
        /// </summary>
        public string Uuid { get; set; } = Guid.NewGuid().ToString();

        /// <summary>
        /// ScheduleUuid, the timestamps and ConstraintId are plain auto-properties and raise no
        /// change notification.
        /// </summary>
        public string ScheduleUuid { get; set; }

        public string PlaylistUuid { get => _playlistUuid; set => SetProperty(ref _playlistUuid, value); }
        private string _playlistUuid;

        public DateTime DesktopCreateTime { get; set; }

        public DateTime DesktopUpdateTime { get; set; }

        /// <summary>
        /// 下发时按优先级排序后分配的约束编号
        /// </summary>
        public int ConstraintId { get; set; }

        public string ConstraintName { get => _constraintName; set => SetProperty(ref _constraintName, value); }
        private string _constraintName;

        public int ConstraintDuration { get => _constraintDuration; set => SetProperty(ref _constraintDuration, value); }
        private int _constraintDuration;

        public int ConstraintRepeatCount { get => _constraintRepeatCount; set => SetProperty(ref _constraintRepeatCount, value); }
        private int _constraintRepeatCount;

        /// <summary>
        /// 优先级，数值大者优先
        /// </summary>
        public int ConstraintPriority { get => _constraintPriority; set => SetProperty(ref _constraintPriority, value); }
        private int _constraintPriority;

        public string ConstraintStartTime { get => _constraintStartTime; set => SetProperty(ref _constraintStartTime, value); }
        private string _constraintStartTime;

        public string ConstraintEndTime { get => _constraintEndTime; set => SetProperty(ref _constraintEndTime, value); }
        private string _constraintEndTime;

        public string ConstraintCron { get => _constraintCron; set => SetProperty(ref _constraintCron, value); }
        private string _constraintCron;

        public bool ConstraintIsCheckAllDay { get => _constraintIsCheckAllDay; set => SetProperty(ref _constraintIsCheckAllDay, value); }
        private bool _constraintIsCheckAllDay;

        public string ConstraintRules { get => _constraintRules; set => SetProperty(ref _constraintRules, value); }
        private string _constraintRules;

        public string ConstraintEditTag { get => _constraintEditTag; set => SetProperty(ref _constraintEditTag, value); }
        private string _constraintEditTag;

        /// <summary>
        /// 关联的节目
        /// </summary>
        [JsonIgnore]
        public PlayListData PlayListModel { get => _playListModel; set => SetProperty(ref _playListModel, value); }
        /// <summary>
        /// Excluded from JSON, so only PlaylistUuid survives serialization; after loading, this
        /// must be set again from that id.
        /// </summary>
        private PlayListData _playListModel;

        /// <summary>
        /// 选中；由界面设置时通知 SelectChangedAction
        /// </summary>
        [JsonIgnore]
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // The callback runs only when SetProperty reports a change, and receives this row.
                if (SetProperty(ref _isSelected, value))
                {
                    SelectChangedAction?.Invoke(this);
                }
            }
        }
        private bool _isSelected;

        /// <summary>
        /// 节目检查：关联节目已不存在
        /// </summary>
        [JsonIgnore]
        public bool IsDeleted { get => _isDeleted; set => SetProperty(ref _isDeleted, value); }
        /// <summary>
        /// IsDeleted, IsCheckError and CheckErrorTip hold check results for display only and are
        /// not serialized.
        /// </summary>
        private bool _isDeleted;

        [JsonIgnore]
        public bool IsCheckError { get => _isCheckError; set => SetProperty(ref _isCheckError, value); }
        private bool _isCheckError;

        [JsonIgnore]
        public string CheckErrorTip { get => _checkErrorTip; set => SetProperty(ref _checkErrorTip, value); }
        private string _checkErrorTip;

        /// <summary>
        /// Called from the IsSelected setter but not from SetSelected.
        /// </summary>
        [JsonIgnore]
        public Action<Schedule2Playlist> SelectChangedAction { get; set; }

        /// <summary>
        /// Stored here but not called anywhere in this class.
        /// </summary>
        [JsonIgnore]
        public Action<Schedule2Playlist> AreaChangeAction { get; set; }

        [JsonIgnore]
        public Action<Schedule2Playlist> DeleteAction { get; set; }

        /// <summary>
        /// 设置选中状态，不通知 SelectChangedAction
        /// </summary>
        public void SetSelected(bool isSelected)
        {
            // Writing the field directly skips SetProperty and the callback; the change
            // notification is still raised, even when the value did not change, so the UI
            // refreshes.
            _isSelected = isSelected;
            RaisePropertyChanged(nameof(IsSelected));
        }
    }
}
