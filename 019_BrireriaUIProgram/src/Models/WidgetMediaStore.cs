/*
 * Represents an imported media file in the widget library. CreateByFile reads the type, size and
 * modification time from disk and derives an MD5-based GuidStr, while duration, width, height and
 * the processing flags are assigned later. These inputs feed IsVideoAbnormal, IsAvailable and
 * CanAddToScreen. Every setter that affects them calls NotifyAvailabilityChanged, so the bindings
 * and the cached add-to-screen command's CanExecute refresh together. The command publishes
 * "AddMediaToScreenMessage" only when CanAddToScreen holds, and IconSource picks a thumbnail, a
 * document icon or the base media-type icon.
 */
using Brireria.Base.Utils.Helper;
using Newtonsoft.Json;
using Brireria.Base.Uitls;
using Brireria.Core.Program.Models.Enums;
using Microsoft.Practices.Composite.Presentation.Commands;
using Brireria.UI.Program.DataAccess;
using System;
using System.IO;
using System.Windows.Input;
using Base.MessageCenter;
using Brireria.Base.Utils.Models.Enum;

namespace Brireria.UI.Program.Models;

public class WidgetMediaStore : DragItemData
{
    private string _guidStr;
    private long _durationTimeNum;
    private string _durationTimeStr;
    private MediaStoreType _fileExtendType;
    private bool _isProcessed;
    private bool _isVisDurationTime;
    /// <summary>
    /// Defaults to true, so an item built without CreateByFile counts as existing until told
    /// otherwise.
    /// </summary>
    private bool _isExist = true;
    private bool _isLoadcompleted;
    private int _width;
    private int _height;
    private bool _isChecked;

    /// <summary>
    /// Chains to the main constructor with media type value 255 and an empty name.
    /// </summary>
    public WidgetMediaStore() : this((MediaTypeEnum)255, "") { }

    public string FilePath { get; set; } = "";
    public string FileName { get; set; } = "";
    private string _resolution = "";
    private string _thumbnailPath = "";
    public string Md5 { get; set; } = "";
    public string ExtraJson { get; set; } = "";

    public WidgetMediaStore(MediaTypeEnum mediaType, string name) : base(mediaType, name)
    {
        // CreateByFile overwrites this with the file's modification time.
        LastUpdateTime = DateTime.Now;
    }
    /// <summary>
    /// With needLoading true, the item starts as processing and not loaded, so a video cannot be
    /// added until IsProcessed is cleared and IsLoadcompleted is set; with false, the item counts
    /// as already loaded.
    /// </summary>
    public static WidgetMediaStore CreateByFile(string filePath, bool needLoading = true)
    {
        var fileType = FileHelper.GetFileType(filePath, false);
        MediaTypeEnum mediaType = ConvertMediaModel.ConvertMediaType(fileType);
        var fileName = Path.GetFileName(filePath);
        var mediaData = new WidgetMediaStore(mediaType, fileName)
        {
            FilePath = filePath,
            FileName = fileName,
            FileSize = FileManager.GetFileSizeByFilePath(filePath), //文件大小
            LastUpdateTime = FileHelper.GetFileLastUpdateTime(filePath), //文件修改日期
            ImportTime = DateTime.Now,
            FileExtendType = fileType, //文件类型
            IsProcessed = needLoading,
            IsLoadcompleted = !needLoading,
            IsExist = File.Exists(filePath),
            IsVisDurationTime = fileType == MediaStoreType.VIDEO_TYPE
        };
        // The GUID is computed only after FilePath, LastUpdateTime and FileSize are set, because
        // CreateGuid hashes them.
        mediaData.GuidStr = mediaData.CreateGuid();
        return mediaData;
    }
    public string CreateGuid()
    {
        // Hashes the path, the millisecond part (0–999) of LastUpdateTime and the size, e.g.
        // "C:\a.mp4-250-1024", and also stores the MD5 result in GuidStr.
        string allStr = $"{FilePath}-{LastUpdateTime.Millisecond}-{FileSize}";
        GuidStr = FileManager.GetMD5WithString(allStr);
        return GuidStr;
    }
    public string GuidStr
    {
        get => _guidStr;
        set
        {
            if (_guidStr != value)
            {
                _guidStr = value;
                RaisePropertyChanged("GuidStr");
            }
        }
    }
    public DateTime LastUpdateTime { get; set; }
    public long DurationTimeNum
    {
        get => _durationTimeNum;
        set
        {
            if (_durationTimeNum != value)
            {
                _durationTimeNum = value;
                // The hh format shows only the hours within a day: 90061000 ms becomes "01:01:01".
                DurationTimeStr = DurationTime.ToString(@"hh\:mm\:ss");
                NotifyAvailabilityChanged();
                RaisePropertyChanged("DurationTimeNum");
            }
        }
    }
    public DateTime ImportTime { get; set; }

    /// <summary>
    /// Derived values are left out of JSON; DurationTimeNum itself is serialized.
    /// </summary>
    [JsonIgnore]
    public TimeSpan DurationTime => TimeSpan.FromMilliseconds(DurationTimeNum);

    [JsonIgnore]
    public string DurationTimeStr { get => _durationTimeStr; set => SetProperty(ref _durationTimeStr, value); }
    public string Resolution { get => _resolution; set => SetProperty(ref _resolution, value); }
    public string ThumbnailPath { get => _thumbnailPath; set => SetProperty(ref _thumbnailPath, value); }
    public MediaStoreType FileExtendType
    {
        get => _fileExtendType;
        set
        {
            // SetProperty's result gates the notification, so assigning the same type raises
            // nothing extra.
            if (SetProperty(ref _fileExtendType, value))
                NotifyAvailabilityChanged();
        }
    }

    /// <summary>视频解码/元数据读取失败判定：文件类型为视频、已加载完成、未在转码中、且（时长≤0 或 宽/高 ≤ 0）。</summary>
    [JsonIgnore]
    public bool IsVideoAbnormal =>
        FileExtendType == MediaStoreType.VIDEO_TYPE
        && IsLoadcompleted
        && !IsProcessed
        && (DurationTimeNum <= 0 || Width <= 0 || Height <= 0);

    /// <summary>聚合可用性，被物理存在 (<see cref="IsExist"/>) 与内容异常 (<see cref="IsVideoAbnormal"/>) 共同决定。</summary>
    [JsonIgnore]
    public bool IsAvailable => IsExist && !IsVideoAbnormal;

    /// <summary>
    /// 是否允许拖入屏幕做素材：综合可用性，且视频仍在转码/元数据读取中时禁止。
    /// </summary>
    [JsonIgnore]
    public bool CanAddToScreen =>
        IsAvailable
        && (FileExtendType != MediaStoreType.VIDEO_TYPE || (IsLoadcompleted && !IsProcessed));

    /// <summary>状态变化后同步通知可用性相关属性 + 强制刷新"拖入屏幕"按钮的 CanExecute，让 UI 即时反映。</summary>
    private void NotifyAvailabilityChanged()
    {
        RaisePropertyChanged(nameof(IsVideoAbnormal));
        RaisePropertyChanged(nameof(IsAvailable));
        RaisePropertyChanged(nameof(CanAddToScreen));
        // The null-conditional skips the refresh when the command has never been requested.
        _mediaAddToScreenCommand?.RaiseCanExecuteChanged();
    }
    /// <summary>
    /// These setters notify even when the value is unchanged. Example: a loaded video with
    /// IsProcessed false and DurationTimeNum 0 is abnormal, so IsAvailable and CanAddToScreen are
    /// false. While IsProcessed is true, it is not abnormal, but it still cannot be added.
    /// </summary>
    public bool IsProcessed { get => _isProcessed; set { _isProcessed = value; RaisePropertyChanged("IsProcessed"); NotifyAvailabilityChanged(); } }
    public bool IsVisDurationTime { get => _isVisDurationTime; set { _isVisDurationTime = value; RaisePropertyChanged("IsVisDurationTime"); } }
    public bool IsExist { get => _isExist; set { _isExist = value; RaisePropertyChanged("IsExist"); NotifyAvailabilityChanged(); } }
    public bool IsLoadcompleted { get => _isLoadcompleted; set { _isLoadcompleted = value; RaisePropertyChanged("IsLoadcompleted"); NotifyAvailabilityChanged(); } }
    public int Width { get => _width; set { if (SetProperty(ref _width, value)) NotifyAvailabilityChanged(); } }
    public int Height { get => _height; set { if (SetProperty(ref _height, value)) NotifyAvailabilityChanged(); } }
    public bool IsChecked
    {
        get => _isChecked;
        set
        {
            if (_isChecked != value)
            {
                _isChecked = value;
                RaisePropertyChanged("IsChecked");
            }
        }
    }

    private DelegateCommand<object> _mediaAddToScreenCommand;
    /// <summary>
    /// The command is created lazily once and cached, so NotifyAvailabilityChanged refreshes the
    /// same instance the UI is bound to.
    /// </summary>
    public ICommand MediaAddToScreenCommand => _mediaAddToScreenCommand
        ?? (_mediaAddToScreenCommand = new DelegateCommand<object>(OnMediaAddToScreen, _ => CanAddToScreen));
    private void OnMediaAddToScreen(object obj)
    {
        // Checks again because Execute can be called without consulting CanExecute first.
        if (!CanAddToScreen) return;
        MessageCenter.Instance.Publish(this,
                        new MessageEventArgs("AddMediaToScreenMessage", this));
    }

    public long FileSize { get; set; }
    public bool IsAiGenerated { get; set; }
    public override string IconSource
    {
        get
        {
            // Audio, image and video show their thumbnail path, which is an empty string until
            // assigned.
            if (FileExtendType == MediaStoreType.AUDIO_TYPE ||
                FileExtendType == MediaStoreType.IMG_TYPE ||
                FileExtendType == MediaStoreType.VIDEO_TYPE)
            {
                return ThumbnailPath;
            }
            else if (FileExtendType == MediaStoreType.WORD_TYPE)
            {
                return "pack://application:,,,/UI.Resource;component/Image/Common/widget_icon_word.png";
            }
            else if (FileExtendType == MediaStoreType.XLS_EXTEND_TYPE ||
                     FileExtendType == MediaStoreType.XLSX_EXTEND_TYPE)
            {
                return "pack://application:,,,/UI.Resource;component/Image/Common/widget_icon_excel.png";
            }
            else if (FileExtendType == MediaStoreType.PPT_TYPE)
            {
                return "pack://application:,,,/UI.Resource;component/Image/Common/widget_icon_ppt.png";
            }
            else if (FileExtendType == MediaStoreType.PDF_TYPE)
            {
                return "pack://application:,,,/UI.Resource;component/Image/Common/widget_icon_pdf.png";
            }
            else
            {
                // Any other file type falls back to the icon chosen from MediaType.
                return base.IconSource;
            }
        }
    }
}
