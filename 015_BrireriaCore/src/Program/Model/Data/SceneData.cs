/*
 * Change-notifying model of one scene (page) in a program. Every property except the two Polotno
 * design sizes goes through SetProperty. Duration, OrderNumber and CalculatedDuration are
 * nullable, and Constraints and Page start null. JtProgram rejects a scene whose Page or Duration
 * is null, while GetOwnFileSize skips a null Page.
 */
using Brireria.Base.Uitls.Models;
using Brireria.Core.Program.Models.JsonModel;

namespace Brireria.Core.Program.Model.Data
{
    /// <summary>
    /// 节目中的一页（场景）。时长单位为毫秒；Rules 为 "TIMES"/"TIMES_COMPLETE"（按次数）或 "DURATION"（按时长）
    /// </summary>
    public class SceneData : ViewModelBase
    {
        public int Id { get => _id; set => SetProperty(ref _id, value); }
        private int _id;

        public Guid Uuid { get => _uuid; set => SetProperty(ref _uuid, value); }
        /// <summary>
        /// Defaults to Guid.Empty, unlike PageData, which creates a new Guid for each page.
        /// </summary>
        private Guid _uuid;

        public string Name { get => _name; set => SetProperty(ref _name, value); }
        private string _name;

        /// <summary>
        /// 协议类型，下发时为 "PAGE"
        /// </summary>
        public string Type { get => _type; set => SetProperty(ref _type, value); }
        private string _type;

        public bool Enable { get => _enable; set => SetProperty(ref _enable, value); }
        private bool _enable;

        /// <summary>
        /// 页面序号，从 0 开始
        /// </summary>
        public int? OrderNumber { get => _orderNumber; set => SetProperty(ref _orderNumber, value); }
        /// <summary>
        /// Null means no order has been assigned.
        /// </summary>
        private int? _orderNumber;

        public string Rules { get => _rules; set => SetProperty(ref _rules, value); }
        private string _rules;

        /// <summary>
        /// 重复次数（按次数播放时）
        /// </summary>
        public int RepeatCount { get => _repeatCount; set => SetProperty(ref _repeatCount, value); }
        /// <summary>
        /// Defaults to one play, so a scene that is never edited still plays once.
        /// </summary>
        private int _repeatCount = 1;

        /// <summary>
        /// 页面时长：用户输入或按组件覆盖的一轮时长
        /// </summary>
        public long? Duration { get => _duration; set => SetProperty(ref _duration, value); }
        /// <summary>
        /// Null is allowed here, but JtProgram stops with PageDurationIsNull when it meets a null
        /// Duration.
        /// </summary>
        private long? _duration;

        /// <summary>
        /// 按组件计算的一轮时长（展示用）
        /// </summary>
        public long? CalculatedDuration { get => _calculatedDuration; set => SetProperty(ref _calculatedDuration, value); }
        /// <summary>
        /// Kept separate from Duration; setting one does not change the other.
        /// </summary>
        private long? _calculatedDuration;

        public string BackgroundColor { get => _backgroundColor; set => SetProperty(ref _backgroundColor, value); }
        private string _backgroundColor;

        public string BackgroundDrawable { get => _backgroundDrawable; set => SetProperty(ref _backgroundDrawable, value); }
        private string _backgroundDrawable;

        public string BackgroundMusic { get => _backgroundMusic; set => SetProperty(ref _backgroundMusic, value); }
        private string _backgroundMusic;

        /// <summary>
        /// 音频编排文件名
        /// </summary>
        public string AudioGroup { get => _audioGroup; set => SetProperty(ref _audioGroup, value); }
        private string _audioGroup;

        /// <summary>
        /// 缩略图文件名（下发时为 md5 + 后缀）
        /// </summary>
        public string Thumbnail { get => _thumbnail; set => SetProperty(ref _thumbnail, value); }
        private string _thumbnail;

        /// <summary>
        /// 缩略图本地路径
        /// </summary>
        public string Thumbpath { get => _thumbpath; set => SetProperty(ref _thumbpath, value); }
        private string _thumbpath;

        public List<Constraints> Constraints { get => _constraints; set => SetProperty(ref _constraints, value); }
        /// <summary>
        /// Starts null, so callers must handle a scene with no constraint list.
        /// </summary>
        private List<Constraints> _constraints;

        /// <summary>
        /// AI 美化图片模式：时长取 Duration，不按组件重算
        /// </summary>
        public bool IsAiBeautifyPictureMode { get => _isAiBeautifyPictureMode; set => SetProperty(ref _isAiBeautifyPictureMode, value); }
        private bool _isAiBeautifyPictureMode;

        /// <summary>
        /// 导入设计稿的画布宽度
        /// </summary>
        public int? PolotnoDesignWidth { get; set; }

        /// <summary>
        /// Like PolotnoDesignWidth, this is a plain auto-property and raises no change
        /// notification.
        /// </summary>
        public int? PolotnoDesignHeight { get; set; }

        public PageData Page { get => _page; set => SetProperty(ref _page, value); }
        /// <summary>
        /// Starts null; code that walks scenes must check it before reading widgets.
        /// </summary>
        private PageData _page;
    }
}
