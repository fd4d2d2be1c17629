/*
 * Metadata for a document widget: the source document path and type, the page images made from it,
 * and how those pages are shown (switch mode, per-page duration, entry animation, scroll and
 * twinkle settings). Most editable values are set through SetProperty, while Guid, OfficeOrgPath,
 * ImageType and HeadImagePath are plain auto-properties.
 */
using Brireria.Base.Uitls.Models;
using Brireria.Core.Program.Models.Enums;
using Newtonsoft.Json;

namespace Brireria.Core.Program.Models.JsonModel.Office
{
    /// <summary>
    /// 文档（Word/Excel/PPT/PDF）组件元数据：文档转成的页面图片及播放方式
    /// </summary>
    public class OfficeData : ViewModelBase
    {
        public string Guid { get; set; }

        public OfficeDataType OfficeType { get; set; }

        /// <summary>
        /// 源文档路径
        /// </summary>
        public string OfficeOrgPath { get; set; }

        public SwitchingType Type { get => _type; set => SetProperty(ref _type, value); }
        private SwitchingType _type;

        /// <summary>
        /// 各页图片路径
        /// </summary>
        public List<string> ImagePaths { get => _imagePaths; set => SetProperty(ref _imagePaths, value); }
        /// <summary>
        /// Replacing the whole list goes through SetProperty; adding to or removing from the
        /// existing list does not.
        /// </summary>
        private List<string> _imagePaths;

        public string ImageType { get; set; }

        /// <summary>
        /// 表格固定行数；大于 0 时 HeadImagePath 为固定行（表头）图片
        /// </summary>
        public int FixedRows { get => _fixedRows; set => SetProperty(ref _fixedRows, value); }
        private int _fixedRows;

        public string HeadImagePath { get; set; }

        /// <summary>
        /// 每页时长（毫秒）
        /// </summary>
        public long OnePageDuration { get => _onePageDuration; set => SetProperty(ref _onePageDuration, value); }
        private long _onePageDuration;

        public int InAnimationType { get => _inAnimationType; set => SetProperty(ref _inAnimationType, value); }
        private int _inAnimationType;

        public long InAnimationDuration { get => _inAnimationDuration; set => SetProperty(ref _inAnimationDuration, value); }
        private long _inAnimationDuration;

        /// <summary>
        /// Word 自动排版
        /// </summary>
        public bool IsAuto { get => _isAuto; set => SetProperty(ref _isAuto, value); }
        private bool _isAuto;

        /// <summary>
        /// 保留页边距
        /// </summary>
        public bool HasMargin { get => _hasMargin; set => SetProperty(ref _hasMargin, value); }
        private bool _hasMargin;

        /// <summary>
        /// Starts as a new instance, unlike TwinkleAttributes, which is untyped and stays null
        /// until set.
        /// </summary>
        public ScrollAttributes ScrollAttributes { get; set; } = new ScrollAttributes();

        public object TwinkleAttributes { get; set; }

        /// <summary>
        /// 文档正在转换为图片
        /// </summary>
        [JsonIgnore]
        public bool IsOfficeAnalysisInProgress { get => _isOfficeAnalysisInProgress; set => SetProperty(ref _isOfficeAnalysisInProgress, value); }
        /// <summary>
        /// Editing-time state only; JsonIgnore keeps it out of saved JSON, so a reloaded object
        /// starts with false.
        /// </summary>
        private bool _isOfficeAnalysisInProgress;

        /// <summary>
        /// 缩略图：第一页图片，无图片时为空
        /// </summary>
        public string GetShowPic()
        {
            // A null list and an empty list both give an empty string; otherwise the result is the
            // first path, which is the first page image.
            return ImagePaths?.FirstOrDefault() ?? string.Empty;
        }
    }
}
