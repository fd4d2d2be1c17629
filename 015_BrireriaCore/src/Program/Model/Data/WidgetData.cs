/*
 * Holds the editable and serialisable description of one program widget, plus the video
 * transcoding request and media-info shapes it can carry. WidgetData exposes its fields as
 * properties that write through the inherited SetProperty and map to JSON keys through Newtonsoft
 * attributes; JsonIgnore members stay runtime-only. The thumbnail path (ShowPic) is the one
 * derived value: its setter and the DataSource and OriginalDataSource setters clear a shared
 * cache, and the getter resolves video thumbnails lazily on the next read. Metadata is stored as a
 * plain object and converted to a concrete type on demand by GetMetadata.
 */
using Newtonsoft.Json;
using Brireria.Base.Uitls.Models;
using Brireria.Base.Utils;
using Brireria.Base.Utils.Helper;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Brireria.Core.Program.Models.Enums;
using Config;
using Brireria.Base.Log;
using Brireria.Core.Program.Models.JsonModel;

namespace Brireria.Core.Program.Model.Data
{
    /// <summary>
    /// Widget model bound by the UI and round-tripped through JSON; the constructor gives Layout,
    /// OldLayout, both animations, Border and Constraints non-null defaults, while Segments and the
    /// string fields start as null until assigned or deserialised.
    /// </summary>
    [Serializable]
    public class WidgetData : ViewModelBase
    {
        /// <summary>
        /// 是否正在加载属性
        /// </summary>
        [JsonIgnore]      
        public bool IsLoadingInfo { get; set; } = true;

        /// <summary>
        /// 构造 
        /// </summary>
        public WidgetData()
        {
            // Layout is filled before OldLayout so both exist before any Layout setter runs; that
            // setter reads OldLayout.width and OldLayout.height.
            this._layout = new Brireria.Core.Program.Models.JsonModel.Layout();
            this._inAnimation = new Brireria.Core.Program.Models.JsonModel.InAnimation();
            this._outAnimation = new Brireria.Core.Program.Models.JsonModel.OutAnimation();
            this._border = new Brireria.Core.Program.Models.JsonModel.Border();
            this._constraints = new List<Brireria.Core.Program.Models.JsonModel.Constraints>();
            this._oldLayout = new Brireria.Core.Program.Models.JsonModel.Layout();
            // Every new instance gets a fresh Uuid; a deserialised "uuid" value then replaces it
            // through the setter.
            this.Uuid = System.Guid.NewGuid();
        }

        // 老节目集成版本兼容从1开始
        private int? _repeatcount = 1;

        /// <summary>
        /// Runtime-only native-sized handle, excluded from JSON and left at zero until some caller
        /// assigns it.
        /// </summary>
        [JsonIgnore]
        public nint widgetId { get; set; } = nint.Zero;

        [JsonProperty("id")]
        public int Id
        {
            set { this.SetProperty(ref this._id, value); }
            get { return _id; }
        }
        private int _id;

        [JsonProperty("uuid")]
        public Guid Uuid
        {
            set { this.SetProperty(ref this._uuid, value); }
            get { return _uuid; }
        }
        private Guid _uuid;

        [JsonProperty("name")]
        public string Name
        {
            set { this.SetProperty(ref this._name, value); }
            get { return _name; }
        }
        private string _name;

        [JsonProperty("enable")]
        public bool Enable
        {
            set { this.SetProperty(ref this._enable, value); }
            get { return _enable; }
        }
        private bool _enable;

        [JsonProperty("duration")]
        public long Duration
        {
            set
            {
                // Logs only real changes to an already-set duration: the first write from 0 (for
                // example during deserialisation) is silent, while a change from 5000 to 8000
                // writes a diagnostic line with the Uuid and both values before the store.
                if (this._duration != 0 && this._duration != value)
                {
                    Brireria.Base.Log.NLogHelper.LogInfo(Brireria.Base.Log.LogModuleType.Diagnostics, $"[WidgetDurationDiag] 组件时长写入: {this.Uuid} {this._duration}ms -> {value}ms");
                }
                this.SetProperty(ref this._duration, value);
            }
            get { return _duration; }
        }
        private long _duration;
        /// <summary>
        /// 重复次数
        /// </summary>
        [JsonProperty("repeatCount")]
        public int? RepeatCount
        {
            // Backed by _repeatcount, which starts at 1, so JSON without a "repeatCount" key
            // leaves the count at 1 rather than null.
            set { this.SetProperty(ref this._repeatcount, value); }
            get { return _repeatcount; }
        }

        [JsonProperty("originalType")]
        public string OriginalType
        {
            set { this.SetProperty(ref this._originalType, value); }
            get { return _originalType; }
        }
        private string _originalType;

        [JsonProperty("type")]
        public string Type
        {
            set { this.SetProperty(ref this._type, value); }
            get { return _type; }
        }
        private string _type;

        [JsonProperty("realType")]
        public string RealType
        {
            set { this.SetProperty(ref this._realType, value); }
            get { return _realType; }
        }
        private string _realType;

        [JsonProperty("displayRatio")]
        public string DisplayRatio
        {
            set { this.SetProperty(ref this._displayRatio, value); }
            get { return _displayRatio; }
        }
        private string _displayRatio;

        [JsonProperty("filesize")]
        public long? FileSize
        {
            set { this.SetProperty(ref this._fileSize, value); }
            get { return _fileSize; }
        }
        private long? _fileSize;

        [JsonProperty("originalDataSource")]
        public string OriginalDataSource
        {
            set
            {
                // Returning early on an unchanged value keeps the resolved thumbnail cache and
                // avoids a needless ShowPic notification.
                if (Equals(this._originalDataSource, value))
                    return;
                // Clearing the cache before storing means the next ShowPic read re-resolves the
                // video thumbnail against the new source path.
                this.InvalidateShowPicDisplayCache();
                this.SetProperty(ref this._originalDataSource, value);
                // 通知绑定到 ShowPic 的 UI 刷新缩略图
                this.RaisePropertyChanged("ShowPic");
            }
            get { return _originalDataSource; }
        }
        private string _originalDataSource;

        [JsonProperty("zOrder")]
        public int ZOrder
        {
            set { this.SetProperty(ref this._zOrder, value); }
            get { return _zOrder; }
        }
        private int _zOrder;

        [JsonProperty("dataSource")]
        public string DataSource
        {
            set
            {
                // Same rule as OriginalDataSource: unchanged values leave the thumbnail cache
                // intact, and a real change clears it, because ResolveVideoShowPic derives the
                // thumbnail file name from DataSource.
                if (Equals(this._dataSource, value))
                    return;
                this.InvalidateShowPicDisplayCache();
                this.SetProperty(ref this._dataSource, value);
                // 通知绑定到 ShowPic 的 UI 刷新缩略图
                this.RaisePropertyChanged("ShowPic");
            }
            get { return _dataSource; }
        }
        private string _dataSource;

        [JsonProperty("backgroundColor")]
        public string BackgroundColor
        {
            set { this.SetProperty(ref this._backgroundColor, value); }
            get { return _backgroundColor; }
        }
        private string _backgroundColor;

        [JsonProperty("backgroundDrawable")]
        public string BackgroundDrawable
        {
            set { this.SetProperty(ref this._backgroundDrawable, value); }
            get { return _backgroundDrawable; }
        }
        private string _backgroundDrawable;

        [JsonProperty("backgroundMusic")]
        public string BackgroundMusic
        {
            set { this.SetProperty(ref this._backgroundMusic, value); }
            get { return _backgroundMusic; }
        }
        private string _backgroundMusic;

        /// <summary>
        /// 组件折叠属性
        /// </summary>
        [JsonProperty("fold")]
        public FoldModel Fold
        {
            // The backing field is nullable, so Fold can read null when JSON has no "fold" key.
            set { this.SetProperty(ref this._fold, value); }
            get { return _fold; }
        }
        private FoldModel? _fold;

        /// <summary>
        /// 检测修改节目时用于临时对比的原始源文件
        /// </summary>
        [JsonIgnore]
        public string? TemporiginalDataSource { set; get; }

        /// <summary>
        /// 查看次序
        /// </summary>
        [JsonIgnore]
        public int? ViewOrder
        {
            // Display-only ordering, excluded from JSON.
            set { this.SetProperty(ref this._viewOrder, value); }
            get { return _viewOrder; }
        }
        private int? _viewOrder;

        /// <summary>
        /// 布局
        /// </summary>
        [JsonProperty("layout")]
        public Brireria.Core.Program.Models.JsonModel.Layout Layout
        {
            set
            {
                // The new layout is stored first, then OldLayout takes only the width or height it
                // still lacks; later layout changes leave an already-set OldLayout size unchanged.
                this.SetProperty(ref this._layout, value);
                // Example: OldLayout.width is null and the first layout has width 1920, so
                // OldLayout.width becomes 1920; a later layout of width 1280 leaves it at 1920.
                if (this.OldLayout.width == null)
                    this.OldLayout.width = this._layout.width;
                if (this.OldLayout.height == null)
                    this.OldLayout.height = this._layout.height;
            }
            get { return _layout; }
        }
        private Brireria.Core.Program.Models.JsonModel.Layout? _layout;

        [JsonIgnore]
        public Brireria.Core.Program.Models.JsonModel.Layout OldLayout
        {
            // Not serialised; it exists only while the object lives, seeded by the Layout setter
            // as well as this setter.
            set { this.SetProperty(ref this._oldLayout, value); }
            get { return _oldLayout; }
        }
        private Brireria.Core.Program.Models.JsonModel.Layout? _oldLayout;

        /// <summary>
        /// 入场动画
        /// </summary>
        [JsonProperty("inAnimation")]
        public Brireria.Core.Program.Models.JsonModel.InAnimation InAnimation
        {
            set { this.SetProperty(ref this._inAnimation, value); }
            get { return _inAnimation; }
        }
        private Brireria.Core.Program.Models.JsonModel.InAnimation _inAnimation;

        /// <summary>
        /// 出场动画
        /// </summary>
        [JsonProperty("outAnimation")]
        public Brireria.Core.Program.Models.JsonModel.OutAnimation OutAnimation
        {
            set { this.SetProperty(ref this._outAnimation, value); }
            get { return _outAnimation; }
        }
        private Brireria.Core.Program.Models.JsonModel.OutAnimation _outAnimation;

        /// <summary>
        /// 边框设置
        /// </summary>
        [JsonProperty("border")]
        public Brireria.Core.Program.Models.JsonModel.Border Border
        {
            set { this.SetProperty(ref this._border, value); }
            get { return _border; }
        }
        private Brireria.Core.Program.Models.JsonModel.Border _border;

        /// <summary>
        /// 该组件的互斥约束
        /// </summary>
        [JsonProperty("constraints")]
        public List<Brireria.Core.Program.Models.JsonModel.Constraints> Constraints
        {
            set { this.SetProperty(ref this._constraints, value); }
            get { return _constraints; }
        }
        private List<Brireria.Core.Program.Models.JsonModel.Constraints> _constraints;

        /// <summary>
        /// rss/rtMediaModel的类型,播通用数据
        /// </summary>
        [JsonProperty("metadata")]
        public object? Metadata
        {
            set
            {
                // Clearing a non-null value writes a debug entry with the previous runtime type
                // name and the current stack trace before the store, so the caller that dropped
                // the metadata can be found.
                if (value == null && _metadata != null)
                {
                    // 追踪metadata被置为null的调用栈
                    Brireria.Base.Log.NLogHelper.LogDebug(Brireria.Base.Log.LogModuleType.Program, $"[WidgetData.Metadata] Widget({this.Uuid}) metadata 被置为 null，类型={_metadata?.GetType().Name}，调用栈：{Environment.StackTrace}");
                }
                this.SetProperty(ref this._metadata, value);
            }
            get { return _metadata; }
        }
        private object? _metadata;

        /// <summary>
        /// Typed counterpart of the Metadata setter with the same null-clearing trace; the value is
        /// written to the backing field and then passed through SetProperty.
        /// </summary>
        public void SetMetadata<T>(T? value)
        {
            if (value == null && _metadata != null)
            {
                // 追踪metadata被置为null的调用栈
                Brireria.Base.Log.NLogHelper.LogDebug(Brireria.Base.Log.LogModuleType.Program, $"[WidgetData.SetMetadata] Widget({this.Uuid}) metadata 通过 SetMetadata 被置为 null，原类型={_metadata?.GetType().Name}，调用栈：{Environment.StackTrace}");
            }
            this._metadata = value;
            this.SetProperty(ref this._metadata, value);
        }

        /// <summary>
        /// Returns default for null metadata and the stored object when it is already a T; anything
        /// else (for example a JToken left by Newtonsoft deserialising an object-typed member) is
        /// turned to text, deserialised as T, and written back through the Metadata setter, so
        /// later calls for the same T take the direct path.
        /// </summary>
        public T? GetMetadata<T>()
        {
            if (this.Metadata == null)
                return default;
            else if (this.Metadata is T t)
                return t;
            else
                this.Metadata = iJsonConvert.DeserializeObject<T>(this.Metadata.ToString()!);
            // If the conversion yields null, the setter above logs the clear and this returns
            // default.
            return (T?)this.Metadata;
        }

        /// <summary>
        /// 是否选择本组件，用于批量安装资源时过滤
        /// </summary>
        [JsonIgnore]
        public bool IsSelected
        {
            // Runtime-only selection flag, excluded from JSON.
            set { this.SetProperty(ref this._isSelected, value); }
            get { return _isSelected; }
        }
        private bool _isSelected;

        [JsonIgnore]
        public bool IsCanXYZWH
        {
            // Runtime-only flag, excluded from JSON.
            set { this.SetProperty(ref this._isCanXYZWH, value); }
            get { return _isCanXYZWH; }
        }
        private bool _isCanXYZWH;

        /// <summary>
        /// 缩略图地址
        /// </summary>
        [JsonIgnore]
        public string ShowPic
        {
            set
            {
                // A new raw value clears any resolved path so a video widget resolves it again on
                // the next read.
                this.InvalidateShowPicDisplayCache();
                this.SetProperty(ref this._showPic, value);
            }
            get
            {
                // 视频：若 ShowPic 仍为仅文件名，在首次读取时解析到 Medias/Thumbnail 下绝对路径。
                if (this.Type == MediaTypeEnum.VIDEO.ToString() && !this._showPicResolved)
                {
                    // Resolution runs at most once per invalidation for VIDEO widgets; the result,
                    // which may be the stored value, a thumbnail found on disk, or the default
                    // placeholder, goes to the display cache and the flag stops repeated file
                    // checks on every binding read.
                    this._showPicDisplayCache = ResolveVideoShowPic(this._showPic);
                    this._showPicResolved = true;
                }

                // Non-video widgets never fill the cache, so they fall through to the raw stored
                // value.
                var showPic = this._showPicDisplayCache ?? this._showPic;
                if (!string.IsNullOrWhiteSpace(showPic))
                    return showPic;

                // Arch text and colorful text widgets with no thumbnail show their type icon
                // instead of an empty path.
                if (this.Type == MediaTypeEnum.ARCH_TEXT.ToString() ||
                    this.Type == MediaTypeEnum.COLORFUL_TEXT.ToString())
                    return this.IconSource;

                // Any other type without a thumbnail returns the blank or null value unchanged.
                return showPic;
            }
        }
        private string? _showPic;
        private string? _showPicDisplayCache;
        private bool _showPicResolved;

        /// <summary>
        /// Private member mapped to the JSON key "ShowPic" so the public ShowPic can stay
        /// JsonIgnore while still round-tripping.
        /// </summary>
        [JsonProperty("ShowPic")]
        private string? ShowPicPersisted
        {
            get
            {
                // Video widgets persist the raw stored value, not the resolved absolute path or
                // placeholder; other types persist what the getter returns, which for the two text
                // types can be an IconSource pack URI.
                if (this.Type == MediaTypeEnum.VIDEO.ToString())
                    return this._showPic;
                return this.ShowPic;
            }
            set
            {
                // 旧 JSON 可能为仅文件名，属性 getter 会做解析
                this.ShowPic = value;
            }
        }

        /// <summary>
        /// Called by every setter that can change the thumbnail result; the reset flag sends the
        /// next video read back through ResolveVideoShowPic.
        /// </summary>
        private void InvalidateShowPicDisplayCache()
        {
            this._showPicResolved = false;
            this._showPicDisplayCache = null;
        }

        /// <summary>
        /// 将 JSON 中的 ShowPic 转为可直接使用的绝对路径；无可用缩略图时返回默认占位图。
        /// </summary>
        private string? ResolveVideoShowPic(string? stored)
        {
            // When the original source file is missing, the stored value is returned as it is,
            // with no thumbnail lookup and no placeholder.
            if (!System.IO.File.Exists(this.OriginalDataSource))
                return stored;

            // An existing stored thumbnail is kept unless it is the DeleteMedia.png placeholder.
            if (IsUsableStoredThumb(stored))
                return stored;

            // The thumbnail name is the DataSource file name with its extension swapped to .jpg,
            // for example "clip.mp4" gives "clip.jpg"; an empty DataSource skips the disk lookup.
            var thumbName = string.IsNullOrEmpty(this.DataSource)
                ? ""
                : System.IO.Path.GetFileNameWithoutExtension(this.DataSource) + ".jpg";
            if (!string.IsNullOrEmpty(thumbName))
            {
                // The helper builds the thumbnail location from the file name; the result is used
                // only if it exists and is not the placeholder.
                var onDisk = CommonFolderHelper.GetMediasThumbnailPath(thumbName, "");
                if (IsUsableStoredThumb(onDisk))
                    return onDisk;
            }

            // 无缩略图时用默认占位
            return CommonAppConfig.DefaultMediaPicPath;
        }

        /// <summary>
        /// 占位图不是有效缩略图。
        /// </summary>
        private static bool IsUsableStoredThumb(string? path)
        {
            // A path is usable only when it is non-blank, names an existing file, and does not end
            // with DeleteMedia.png, compared case-insensitively.
            return !string.IsNullOrWhiteSpace(path)
                && File.Exists(path)
                && !path.EndsWith("DeleteMedia.png", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 左侧节目树缩略占位图路径（按媒体类型选占位图）
        /// </summary>
        [JsonIgnore]
        public string IconSource
        {
            get
            {
                // Types are compared against enum member names as strings; each listed type maps
                // to a WPF pack URI in the UI.Resource assembly.
                if (this.Type == MediaTypeEnum.ARCH_TEXT.ToString())
                    return "pack://application:,,,/UI.Resource;component/Image/Common/MultilineText.png";
                if (this.Type == MediaTypeEnum.COLORFUL_TEXT.ToString())
                    return "pack://application:,,,/UI.Resource;component/Image/Common/MultilineColorfulText.png";
                if (this.Type == MediaTypeEnum.TABLE.ToString())
                    return "pack://application:,,,/UI.Resource;component/Image/Common/Widget_Table.png";
                if (this.Type == MediaTypeEnum.RT_MEDIA.ToString())
                    return "pack://application:,,,/UI.Resource;component/Image/Common/widget_realtime.png";
                if (this.Type == MediaTypeEnum.SIMPLE_WEATHER.ToString())
                    return "pack://application:,,,/UI.Resource;component/Image/Common/widget_weather.png";
                if (this.Type == MediaTypeEnum.HTML.ToString())
                    return "pack://application:,,,/UI.Resource;component/Image/Common/widget_Html.png";
                if (this.Type == MediaTypeEnum.STREAM_MEDIA.ToString())
                    return "pack://application:,,,/UI.Resource;component/Image/Common/widget_stream_video.png";
                if (this.Type == MediaTypeEnum.HDMI.ToString())
                    return "pack://application:,,,/UI.Resource;component/Image/Common/widget_HDMIIN.png";
                if (this.Type == MediaTypeEnum.SIMPLE_RSS.ToString())
                    return "pack://application:,,,/UI.Resource;component/Image/Common/widget_RSS.png";
                if (this.Type == MediaTypeEnum.DIGITAL_CLOCK.ToString())
                    return "pack://application:,,,/UI.Resource;component/Image/Common/Widget_DigitalClock.png";
                if (this.Type == MediaTypeEnum.ANALOG_CLOCK.ToString())
                    return "pack://application:,,,/UI.Resource;component/Image/Common/Widget_AnalogClock.png";
                if (this.Type == MediaTypeEnum.COUNT_DOWNER.ToString())
                    return "pack://application:,,,/UI.Resource;component/Image/Common/Widget_Countdown.png";
                // Every type not listed above, including null, gets the generic icon.
                return "pack://application:,,,/UI.Resource;component/Image/Common/widget_icon_none.png";
            }
        }

        /// <summary>
        /// Carries no JsonProperty or JsonIgnore attribute, unlike its neighbours.
        /// </summary>
        public string? AudioGroup { get => _audioGroup; set => SetProperty(ref this._audioGroup, value); }
        string? _audioGroup;

        [JsonIgnore]
        public bool CanModifyDuration
        {
            // Runtime-only flag, excluded from JSON.
            set { this.SetProperty(ref this._canModifyDuration, value); }
            get { return _canModifyDuration; }
        }
        bool _canModifyDuration;

        //视频专属

        [JsonIgnore]
        public SpecMediaTranscodingReJson? specMediaTranscodingReJson { get; set; }

        /// <summary>
        /// 时间分片 从0开始
        /// </summary>
        [JsonProperty("segments")]
        public List<Brireria.ProgramManager.Models.JsonModel.VideoSegment> Segments { get; set; }

        /// <summary>
        /// 空内容提示
        /// </summary>
        [JsonProperty("emptyContent")]
        public string EmptyContent
        {
            // Text shown when the widget has no content.
            set { this.SetProperty(ref this._emptyContent, value); }
            get { return _emptyContent; }
        }
        private string _emptyContent;

        [JsonProperty("emptyPixelSize")]
        public int EmptyPixelSize
        {
            // Paired with EmptyContent.
            set { this.SetProperty(ref this._emptyPixelSize, value); }
            get { return _emptyPixelSize; }
        }
        private int _emptyPixelSize;

        /// <summary>
        /// 卡拉OK单行模式开关
        /// </summary>
        [JsonProperty("singleLine")]
        public bool singleLine
        {
            set { this.SetProperty(ref this._singleLine, value); }
            get { return _singleLine; }
        }
        private bool _singleLine;

        /// <summary>
        /// 是否由 AI 生成
        /// </summary>
        [JsonProperty("aiGenerated")]
        public bool AiGenerated { get; set; }

        /// <summary>
        /// 旋转角度（0/90/180/270）
        /// </summary>
        [JsonProperty("rotationAngle")]
        public int RotationAngle { get; set; }
    }

    #region 节目转码

    /// <summary>
    /// Transcoding request: source and target paths plus the source media properties; mediaInfo
    /// carries no JsonProperty attribute, unlike the two paths.
    /// </summary>
    public class SpecMediaTranscodingReJson
    {
        /// <summary>
        /// 源文件路径
        /// </summary>
        [JsonProperty("inputFilePath")]
        public string InputFilePath { get; set; }

        /// <summary>
        /// 输出文件路径
        /// </summary>
        [JsonProperty("outputFilePath")]
        public string OutputFilePath { get; set; }

        /// <summary>
        /// 媒体信息(对源文件属性的需求)
        /// </summary>
        public MediaInfo mediaInfo { get; set; }
    }

    /// <summary>
    /// Media properties of a source file; width, height, frame rate and byte rate are kept as
    /// strings, while bit depth is an integer and the VFR and HDR markers are booleans.
    /// </summary>
    public class MediaInfo
    {
        /// <summary>
        /// 宽
        /// </summary>
        [JsonProperty("width")]
        public string Width { get; set; }

        /// <summary>
        /// 高
        /// </summary>
        [JsonProperty("height")]
        public string Height { get; set; }

        /// <summary>
        /// 帧率 FPS
        /// </summary>
        [JsonProperty("FPS")]
        public string FPS { get; set; }

        /// <summary>
        /// 码率
        /// </summary>
        [JsonProperty("byteRate")]
        public string ByteRate { get; set; }

        /// <summary>
        /// 编码格式
        /// </summary>
        [JsonProperty("codec")]
        public string Codec { get; set; }

        /// <summary>
        /// 文件后缀名
        /// </summary>
        [JsonProperty("postfix")]
        public string Postfix { get; set; }

        /// <summary>
        /// 可变帧率
        /// </summary>
        [JsonProperty("isVFR")]
        public bool IsVFR { get; set; }

        /// <summary>
        /// 色度采样
        /// </summary>
        [JsonProperty("chromaSubsampling")]
        public string ChromaSubsampling { get; set; }

        /// <summary>
        /// 色深位数
        /// </summary>
        [JsonProperty("bitDepth")]
        public int BitDepth { get; set; }

        /// <summary>
        /// 动态范围
        /// </summary>
        [JsonProperty("isHdr")]
        public bool IsHdr { get; set; }
        /// <summary>
        /// 音频编码方式
        /// </summary>
        [JsonProperty("audioCodec")]
        public string AudioCodec { get; set; } = string.Empty;
    }
    #endregion
}
