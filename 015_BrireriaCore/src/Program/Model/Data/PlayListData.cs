/*
 * Serializable, change-notifying program model holding the scenes plus list and device metadata.
 * JsonIgnore members hold list-only UI state and callbacks and are neither written to nor read
 * from JSON. TotalDuration can change in three ways: set directly, refreshed through
 * NotifyTotalDurationChanged, or overwritten through TotalDurationFromDb when the stored value is
 * not negative. OwnFileSize is text derived by UpdateOwnFileSize from widget FileSize values.
 */
using System.Collections.ObjectModel;
using Brireria.Base.Uitls.Models;
using Brireria.Core.Program.Models.Enums;
using Newtonsoft.Json;

namespace Brireria.Core.Program.Model.Data
{
    /// <summary>
    /// 节目（播放列表）：本地库中以 JSON 存于 PlaylistJson，下发为 playlist{Id}.json；
    /// 设备节目列表也用它承载设备返回的节目信息
    /// </summary>
    public class PlayListData : ViewModelBase
    {
        /// <summary>
        /// A plain auto-property that raises no change notification, like ProgramModel, PickPolicy,
        /// Desc, the import identifiers and the device flags below.
        /// </summary>
        public int Id { get; set; }

        public string Uuid { get => _uuid; set => SetProperty(ref _uuid, value); }
        private string _uuid;

        public string Name { get => _name; set => SetProperty(ref _name, value); }
        private string _name;

        public double Width { get => _width; set => SetProperty(ref _width, value); }
        private double _width;

        public double Height { get => _height; set => SetProperty(ref _height, value); }
        private double _height;

        public ProgramType ProgramType { get => _programType; set => SetProperty(ref _programType, value); }
        private ProgramType _programType;

        /// <summary>
        /// 节目模式，1 为 JT 节目
        /// </summary>
        public int ProgramModel { get; set; }

        public string PickPolicy { get; set; }

        public string Thumbpath { get => _thumbpath; set => SetProperty(ref _thumbpath, value); }
        private string _thumbpath;

        public string Desc { get; set; }

        public string RisplayScreen { get; set; }

        public string Series { get; set; }

        public string Equipment { get; set; }

        /// <summary>
        /// 节目文件总大小（字节数的文本；设备节目为带单位的显示文本）
        /// </summary>
        public string OwnFileSize { get => _ownFileSize; set => SetProperty(ref _ownFileSize, value); }
        /// <summary>
        /// Stored as text; UpdateOwnFileSize writes a plain decimal byte count, such as "1048576",
        /// while device programs may put unit text here.
        /// </summary>
        private string _ownFileSize;

        /// <summary>
        /// 节目总时长（毫秒），与库中 TotalDuration 列一致
        /// </summary>
        public long TotalDuration { get => _totalDuration; set => SetProperty(ref _totalDuration, value); }

        /// <summary>
        /// 通知界面节目总时长已变（页面时长或次数改动后）
        /// </summary>
        public void NotifyTotalDurationChanged() => RaisePropertyChanged(nameof(TotalDuration));
        /// <summary>
        /// Backing field of TotalDuration; NotifyTotalDurationChanged only raises the notification
        /// and never recomputes this value.
        /// </summary>
        private long _totalDuration;

        /// <summary>
        /// 显示用时长文本（导入时为各页时长之和，设备节目为 "mm:ss" 或 "---"）
        /// </summary>
        public string Duration { get => _duration; set => SetProperty(ref _duration, value); }
        /// <summary>
        /// Nothing in this class keeps this text in step with TotalDuration; each is set
        /// separately.
        /// </summary>
        private string _duration;

        /// <summary>
        /// 是否超宽节目
        /// </summary>
        public bool IsSuperWideScreen { get; set; }

        public DateTime DesktopCreatetime { get; set; }

        public DateTime DesktopUpdatetime { get => _desktopUpdatetime; set => SetProperty(ref _desktopUpdatetime, value); }
        private DateTime _desktopUpdatetime;

        /// <summary>
        /// 节目检查是否通过
        /// </summary>
        public bool IsProgramCheckPass { get => _isProgramCheckPass; set => SetProperty(ref _isProgramCheckPass, value); }
        private bool _isProgramCheckPass;

        public ProgramGroupEnum GroupType { get => _groupType; set => SetProperty(ref _groupType, value); }
        private ProgramGroupEnum _groupType;

        /// <summary>
        /// 从设备导入：设备 SN、设备上的节目 Id、导入任务状态与失败码
        /// </summary>
        public string ImportBySn { get; set; }

        public string ProgramId { get; set; }

        public int ImportTaskStatus { get => _importTaskStatus; set => SetProperty(ref _importTaskStatus, value); }
        private int _importTaskStatus;

        public int ImportTaskFailCode { get => _importTaskFailCode; set => SetProperty(ref _importTaskFailCode, value); }
        private int _importTaskFailCode;

        /// <summary>
        /// 设备节目：标识、播放状态码（1 为播放中）、来源（4 为 U 盘）、是否排期、是否 U 盘即插即播节目
        /// </summary>
        public string Identifier { get => _identifier; set => SetProperty(ref _identifier, value); }
        private string _identifier;

        public int StatusCode { get => _statusCode; set => SetProperty(ref _statusCode, value); }
        private int _statusCode;

        public int DeviceProgramSource { get; set; }

        public bool IsSchedule { get; set; }

        public bool IsUsbPlugPlayProgram { get; set; }

        /// <summary>
        /// SelectedAction runs only when SetProperty reports a real change, so setting the same
        /// value again does not call it.
        /// </summary>
        [JsonIgnore]
        public bool IsSelected { get => _isSelected; set { if (SetProperty(ref _isSelected, value)) SelectedAction?.Invoke(); } }
        private bool _isSelected;

        /// <summary>
        /// 勾选变化时调用（设备节目列表据此刷新全选与清除按钮）
        /// </summary>
        [JsonIgnore]
        public Action SelectedAction { get; set; }

        /// <summary>
        /// 设备节目的类型与分辨率（“宽×高”），只用于设备节目列表
        /// </summary>
        [JsonIgnore]
        public Brireria.Core.Device.Program.Model.DeviceProgramType DeviceProgramType { get; set; }

        [JsonIgnore]
        public string Resolution { get => _resolution; set => SetProperty(ref _resolution, value); }
        private string _resolution;

        /// <summary>
        /// 列表中是否显示
        /// </summary>
        [JsonIgnore]
        public bool IsVisibility { get => _isVisibility; set => SetProperty(ref _isVisibility, value); }
        /// <summary>
        /// Starts true, so new items and items read from JSON are shown until something hides them.
        /// </summary>
        private bool _isVisibility = true;

        /// <summary>
        /// 列表查询时库中的 TotalDuration 列（-1 为待回填），写入时同步到 TotalDuration
        /// </summary>
        [JsonIgnore]
        public long TotalDurationFromDb
        {
            get => _totalDurationFromDb;
            set
            {
                // The raw value is stored even when it is -1; the getter then returns -1 while
                // TotalDuration keeps its previous value.
                _totalDurationFromDb = value;
                ApplyTotalDurationFromDatabase(value);
            }
        }
        /// <summary>
        /// -1 means no stored value has been read yet.
        /// </summary>
        private long _totalDurationFromDb = -1;

        /// <summary>
        /// 列表查询时库中的 JTProgramId 列（-1 为待回填）
        /// </summary>
        [JsonIgnore]
        public int JTProgramIdFromDb { get; set; } = -1;

        public ObservableCollection<SceneData> SceneItems { get => _sceneItems; set => SetProperty(ref _sceneItems, value); }
        private ObservableCollection<SceneData> _sceneItems = new ObservableCollection<SceneData>();

        /// <summary>
        /// 库中已计算的总时长（≥0）覆盖当前值；-1 表示尚未回填，保留当前值
        /// </summary>
        public void ApplyTotalDurationFromDatabase(long totalDuration)
        {
            // Zero counts as a real total and overwrites; only negative values leave the current
            // value, so 90000 sets TotalDuration to 90000 and -1 changes nothing.
            if (totalDuration >= 0)
            {
                TotalDuration = totalDuration;
            }
        }

        /// <summary>
        /// 节目内全部组件（页面组件与窗口内组件）的文件大小之和（字节）
        /// </summary>
        public long GetOwnFileSize(PlayListData playListData)
        {
            // Reads the playlist passed in, not this instance; UpdateOwnFileSize passes this. A
            // null playlist or null SceneItems gives 0.
            long size = 0;
            if (playListData?.SceneItems == null)
            {
                return size;
            }
            foreach (var scene in playListData.SceneItems)
            {
                // A null scene or page is skipped rather than causing a failure.
                if (scene?.Page == null)
                {
                    continue;
                }
                // A null widget or null FileSize counts as 0.
                size += scene.Page.Widgets?.Sum(w => w?.FileSize ?? 0) ?? 0;
                // Adds the widgets inside each window: page widgets of 100 bytes plus windows
                // holding 200 and 300 give 600 for that scene.
                size += scene.Page.WidgetContainers?.Sum(c => c?.Contents?.Widgets?.Sum(w => w?.FileSize ?? 0) ?? 0) ?? 0;
            }
            return size;
        }

        /// <summary>
        /// 按组件文件大小重算 OwnFileSize
        /// </summary>
        public void UpdateOwnFileSize()
        {
            // Recomputes the size from scratch on each call and stores it as text, which raises a
            // change for OwnFileSize.
            OwnFileSize = GetOwnFileSize(this).ToString();
        }
    }
}
