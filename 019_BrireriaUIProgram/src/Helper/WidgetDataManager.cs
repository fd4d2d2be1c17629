/*
 * Builds default WidgetData for media library items and widget library items, registers each one
 * under its Uuid string in a concurrent dictionary, and hands it back once when asked.
 * CreateWidgetData picks a media type, fills the common fields through NewWidget, adds
 * type-specific metadata (from NewWidgetMetadata for widget-tab items), and finishes with
 * Register. GetWidgetData removes the entry, so each Uuid can be fetched only once. UpdateMetaData
 * takes the window layout and refits auto font sizes, real-time media visibility and document page
 * images. GetAutoFontSize and GetWidgetWidthAndHeight share the 0.72 height ratio, so a default
 * single-line window fits its default font.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using Brireria.Base.Log;
using Brireria.Base.Utils.Helper;
using Brireria.Base.Utils.Helper.Office;
using Brireria.Base.Utils.Models;
using Brireria.Base.Utils.Models.Enum;
using Brireria.Core.Program.Helper;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.Enums;
using Brireria.Core.Program.Models.JsonModel;
using Brireria.Core.Program.Models.JsonModel.AnalogClockMedia;
using Brireria.Core.Program.Models.JsonModel.ColorfulText;
using Brireria.Core.Program.Models.JsonModel.CountdownMedia;
using Brireria.Core.Program.Models.JsonModel.DigitalClockMedia;
using Brireria.Core.Program.Models.JsonModel.HtmlMedia;
using Brireria.Core.Program.Models.JsonModel.Office;
using Brireria.Core.Program.Models.JsonModel.RichText;
using Brireria.Core.Program.Models.JsonModel.RSS;
using Brireria.Core.Program.Models.JsonModel.TimerMedia;
using Brireria.Core.Program.Models.JsonModel.WeatherMedia;
using Brireria.Core.Program.Models.JsonModel.WeatherMedia.RealTimeMedia;
using Brireria.UI.Program.Models;
using Brireria.UI.Program.qt;
using Brireria.UI.Program.qt.widgets;

namespace Brireria.UI.Program.Helper;

/// <summary>
/// 组件数据管理：按媒体类型建组件的默认数据，并按 Uuid 登记；拖放到画布后渲染端回报 Uuid，再由此取回。
/// </summary>
public class WidgetDataManager : NormalSingleton<WidgetDataManager>
{
    /// <summary>
    /// 组件默认播放时长（毫秒）
    /// </summary>
    private const long DefaultDuration = 10000;

    /// <summary>
    /// 文字默认字号
    /// </summary>
    private const int DefaultFontSize = 20;

    /// <summary>
    /// 自动字号：字号为窗口高度的 0.72 倍，限制在 8～512
    /// </summary>
    private const double AutoFontSizeScale = 0.72;
    /// <summary>
    /// With the 0.72 scale, heights under about 11.1 get the floor of 8, and heights from about
    /// 711.2 upward give 512.
    /// </summary>
    private const int MinFontSize = 8;
    private const int MaxFontSize = 512;

    /// <summary>
    /// 单行文字默认高度：恰好容下默认字号（20 / 0.72 向上取整为 28）
    /// </summary>
    private static readonly int SingleLineHeight = (int)Math.Ceiling(DefaultFontSize / AutoFontSizeScale);

    /// <summary>
    /// Pending widgets keyed by Uuid string; an entry stays until GetWidgetData removes it, so a
    /// widget that is never fetched remains registered.
    /// </summary>
    private readonly ConcurrentDictionary<string, WidgetData> _widgets = new();

    /// <summary>
    /// 取回登记的组件并移出登记；没有登记时为 null
    /// </summary>
    public WidgetData? GetWidgetData(string uuid)
    {
        // A null or empty uuid returns null without touching the registry.
        if (string.IsNullOrEmpty(uuid))
        {
            return null;
        }
        // TryRemove makes retrieval one-shot: a second call with the same uuid returns null.
        return _widgets.TryRemove(uuid, out var widget) ? widget : null;
    }

    /// <summary>
    /// 自动字号：窗口高度 × 0.72，限制在 8～512
    /// </summary>
    public static int GetAutoFontSize(double height)
    {
        // The product is truncated rather than rounded: height 28 gives 20.16 and then 20, while
        // height 5 gives 3, which is raised to 8.
        return Math.Max(MinFontSize, Math.Min(MaxFontSize, (int)(height * AutoFontSizeScale)));
    }

    /// <summary>
    /// 组件默认大小：节目宽高各一半；单行文字的高度为容下默认字号的一行（不超过节目高度一半）。
    /// </summary>
    public (int, int) GetWidgetWidthAndHeight(MediaTypeEnum mediaType, int programWidth, int programHeight)
    {
        // These are integer halves, so a 1921 px wide program gives 960.
        var width = programWidth / 2;
        var height = programHeight / 2;
        if (mediaType is MediaTypeEnum.SingleLineText or MediaTypeEnum.SingleLineColorfulText)
        {
            // For a 1920x1080 program, the half-height 540 is cut to 28, the height whose auto
            // font size is the default 20; a program 40 px high keeps its half-height of 20.
            height = Math.Min(height, SingleLineHeight);
        }
        return (width, height);
    }

    /// <summary>
    /// 媒体库素材（图片、GIF、视频、Word/Excel/PPT/PDF 文档）的组件数据。
    /// DataSource 为素材 md5 加扩展名，即下发到设备的文件名。其他类型返回 null。
    /// </summary>
    public WidgetData? CreateWidgetData(DragWidgetItem<WidgetMediaStore> item)
    {
        var media = item?.ItemData;
        if (media == null)
        {
            return null;
        }

        // Only pictures, GIFs, videos and the four document types map to a widget; anything else
        // gives None and is logged.
        var type = media.FileExtendType switch
        {
            MediaStoreType.PICTURE => MediaTypeEnum.PICTURE,
            MediaStoreType.GIF => MediaTypeEnum.GIF,
            MediaStoreType.VIDEO => MediaTypeEnum.VIDEO,
            MediaStoreType.WORD or MediaStoreType.EXCEL or MediaStoreType.PPT or MediaStoreType.PDF => MediaTypeEnum.OfficeControl,
            _ => MediaTypeEnum.None
        };
        if (type == MediaTypeEnum.None)
        {
            NLogHelper.LogWarn(LogModuleType.Program, $"WidgetDataManager: no widget for media type {media.FileExtendType}");
            return null;
        }

        // A missing md5 is computed from the file. GetExtension keeps the extension's case, so
        // clip.MP4 becomes the md5 followed by .MP4.
        var md5 = string.IsNullOrEmpty(media.Md5) ? media.FilePath.GetMD5WithFilePath() : media.Md5;
        var widget = NewWidget(type, media.FileName);
        widget.OriginalDataSource = media.FilePath;
        widget.DataSource = md5 + System.IO.Path.GetExtension(media.FilePath);
        widget.FileSize = media.FileSize;
        widget.AiGenerated = media.IsAiGenerated;
        // A picture is its own thumbnail; video and documents use the library thumbnail.
        widget.ShowPic = type == MediaTypeEnum.PICTURE ? media.FilePath : media.ThumbnailPath;
        switch (type)
        {
            case MediaTypeEnum.VIDEO:
                // A video whose length is unknown or zero gets the 10000 ms default.
                widget.Duration = media.DurationTimeNum > 0 ? media.DurationTimeNum : DefaultDuration;
                widget.Metadata = new VideoMediaData();
                break;
            case MediaTypeEnum.GIF:
                widget.Metadata = new GifMetadata();
                break;
            case MediaTypeEnum.OfficeControl:
                // Guid ties the metadata to this widget's Uuid. ImagePaths starts empty, and
                // UpdateMetaData reads it after document conversion to set the duration and the
                // preview.
                widget.Metadata = new OfficeData
                {
                    Guid = widget.Uuid.ToString(),
                    OfficeType = media.FileExtendType switch
                    {
                        MediaStoreType.EXCEL => OfficeDataType.Excel,
                        MediaStoreType.PPT => OfficeDataType.Ppt,
                        MediaStoreType.PDF => OfficeDataType.Pdf,
                        _ => OfficeDataType.Word
                    },
                    OfficeOrgPath = media.FilePath,
                    Type = SwitchingType.PAGE_SWITCH,
                    OnePageDuration = DefaultDuration,
                    ImagePaths = new List<string>()
                };
                break;
        }
        // Registering makes the widget retrievable by Uuid once the canvas reports it.
        return Register(widget);
    }

    /// <summary>
    /// 组件库条目的组件数据：文字页签的单行/多行文字、单行/多行炫彩字（单行文字字号随窗口高度 height 自动适配；
    /// JT 节目的文字带语音播报设置），组件页签的时钟、天气、实时数据、网页、资讯、HDMI 输入、推流、倒计时与计时器
    /// （各取其元数据类的默认值，文字用默认字体）。其他类型返回 null。
    /// </summary>
    public WidgetData? CreateWidgetData(DragWidgetItem<DragItemData> item, int pageExtent, ProgramType programType, int height)
    {
        // A null item or null item data gives a null mediaType, which falls to the default branch
        // and returns null.
        var mediaType = item?.ItemData?.MediaType;
        var singleLine = mediaType is MediaTypeEnum.SingleLineText or MediaTypeEnum.SingleLineColorfulText;
        // Only single-line types size the font from the window height, so height 50 gives 36;
        // multi-line types use 20.
        var fontSize = singleLine ? GetAutoFontSize(height) : DefaultFontSize;
        // NewFont builds a fresh CustomFont on each call, so text parts of one widget never share
        // a font instance and changing one part's font leaves the others alone.
        CustomFont NewFont() => new CustomFont { Family = new ObservableCollection<string> { CustomFontManager.DefaultFontName }, Size = fontSize };
        var font = NewFont();
        WidgetData widget;
        switch (mediaType)
        {
            case MediaTypeEnum.SingleLineText:
            case MediaTypeEnum.ARCH_TEXT:
                // Single-line and multi-line text both become ARCH_TEXT widgets; only the
                // singleLine flag, set at the end, tells them apart.
                widget = NewWidget(MediaTypeEnum.ARCH_TEXT, item.ItemData.WidgetName);
                var rich = new RichTextInfo(ResourceDictionaryManager.GetResource("Program_Text_PleaseInput"), fontSize)
                {
                    IsAutoFontSize = singleLine,
                    VerTextAlignment = "CENTER"
                };
                // Relies on the constructor having created at least one TextAttribute; its style
                // is overwritten with the default font, red text and a transparent background.
                var text = rich.Content.TextAttributes[0].TextInfo;
                text.Font = font;
                text.TextColor = "#FFFF0000";
                text.BackgroundColor = "#00000000";
                foreach (var paragraph in rich.Content.Paragraphs)
                {
                    paragraph.HorizontalAlignment = "LEFT";
                    paragraph.VerticalAlignment = "CENTER";
                    paragraph.BackgroundColor = "#00000000";
                }
                // Text starts static, with a page-switch stay time of 10000 ms and left-marquee
                // scroll settings already filled in.
                rich.Content.DisplayStyle = new DisplayStyle(singleLine)
                {
                    Type = SwitchingType.STATIC,
                    PageSwitchAttributes = new PageSwitchAttributes { RemainDuration = (int)DefaultDuration },
                    ScrollAttributes = new ScrollAttributes { Effect = { MoveType = MoveType.MARQUEE_LEFT, Speed = 3 } }
                };
                // Speech settings are added only for JT programs; other programs keep whatever
                // AudioAttribute the constructor set.
                if (programType.IsJtProgram())
                {
                    rich.Content.AudioAttribute = new AudioAttribute { PlayCount = 1, Volume = 100, Speed = 50, Intonation = 50 };
                }
                widget.Metadata = rich;
                break;
            case MediaTypeEnum.SingleLineColorfulText:
            case MediaTypeEnum.COLORFUL_TEXT:
                // Both colourful text types become COLORFUL_TEXT, with IsAutoFontSize recording
                // whether the font follows the window height.
                widget = NewWidget(MediaTypeEnum.COLORFUL_TEXT, item.ItemData.WidgetName);
                widget.Metadata = new ColorfulTextMediaInfo
                {
                    Type = SwitchingType.STATIC.ToString(),
                    IsAutoFontSize = singleLine,
                    ContentInfo = new ColorfulTextContent
                    {
                        Type = SwitchingType.STATIC.ToString(),
                        TextProperty = { Font = font },
                        PageSwitchAttributes = new PageSwitchAttributes { RemainDuration = (int)DefaultDuration },
                        ScrollAttributes = new ScrollAttributes { Effect = { MoveType = MoveType.MARQUEE_LEFT, Speed = 3 } }
                    }
                };
                break;
            // Widget-tab types keep their own media type and take their metadata from
            // NewWidgetMetadata; HDMI gets null metadata.
            case MediaTypeEnum.ANALOG_CLOCK or MediaTypeEnum.DIGITAL_CLOCK or MediaTypeEnum.SIMPLE_WEATHER or MediaTypeEnum.RT_MEDIA
                or MediaTypeEnum.HTML or MediaTypeEnum.SIMPLE_RSS or MediaTypeEnum.HDMI or MediaTypeEnum.STREAM_MEDIA
                or MediaTypeEnum.COUNT_DOWNER or MediaTypeEnum.COUNT_TIMER:
                widget = NewWidget(mediaType.Value, item.ItemData.WidgetName);
                widget.Metadata = NewWidgetMetadata(mediaType.Value, NewFont);
                if (mediaType == MediaTypeEnum.HTML)
                {
                    // 网页地址在属性面板中填写；面板与发布检查都读它
                    widget.DataSource = string.Empty;
                }
                break;
            default:
                NLogHelper.LogWarn(LogModuleType.Program, $"WidgetDataManager: no widget for {mediaType}");
                return null;
        }
        // UpdateMetaData checks singleLine to decide whether to refit the font to the window
        // height.
        widget.singleLine = singleLine;
        // The icon is looked up by the requested type rather than the stored Type, for example
        // SingleLineText rather than ARCH_TEXT.
        widget.ShowPic = IconHelper.GetIconPath(mediaType.Value);
        return Register(widget);
    }

    /// <summary>
    /// 组件放入窗口后按窗口布局更新元数据：自动字号的单行文字按窗口高度定字号；实时媒体按窗口高度判断能否显示；
    /// 文档按窗口大小转换为页面图片（完成后刷新预览、缩略图与翻页时长）。
    /// </summary>
    public void UpdateMetaData(WidgetData widget, Layout layout)
    {
        if (widget == null || layout == null)
        {
            return;
        }

        // Types are compared as strings, because NewWidget stores the enum name in Type.
        if (widget.Type == MediaTypeEnum.ARCH_TEXT.ToString() && widget.singleLine)
        {
            var rich = widget.GetMetadata<RichTextInfo>();
            var font = rich?.Content?.TextAttributes.FirstOrDefault()?.TextInfo?.Font;
            // Only widgets still flagged for auto size are refit; a window 100 px high gives font
            // size 72.
            if (rich?.IsAutoFontSize == true && font != null)
            {
                font.Size = GetAutoFontSize(layout.heightNum);
            }
        }
        else if (widget.Type == MediaTypeEnum.COLORFUL_TEXT.ToString() && widget.singleLine)
        {
            var info = widget.GetMetadata<ColorfulTextMediaInfo>();
            var font = info?.ContentInfo?.TextProperty?.Font;
            if (info?.IsAutoFontSize == true && font != null)
            {
                font.Size = GetAutoFontSize(layout.heightNum);
            }
        }
        else if (widget.Type == MediaTypeEnum.RT_MEDIA.ToString())
        {
            var info = widget.GetMetadata<RealTimeMediaInfo>();
            if (info != null)
            {
                // The new window height is stored before CalcRTVisible, so the visibility check
                // uses it.
                info._height = (int)layout.heightNum;
                info.CalcRTVisible();
            }
        }
        else if (widget.Type == MediaTypeEnum.OfficeControl.ToString() && widget.GetMetadata<OfficeData>() is { } office)
        {
            // On a failed conversion, the callback only logs, and the widget keeps its previous
            // thumbnail, duration and preview.
            OfficeToImageGroupHelper.OfficeToImageGroup(widget, code =>
            {
                if (code != OfficeHelperResultCode.Success)
                {
                    NLogHelper.LogWarn(LogModuleType.Program, $"WidgetDataManager: document conversion failed {code}, {office.OfficeOrgPath}");
                    return;
                }
                widget.ShowPic = office.GetShowPic();
                // Scroll playback keeps its duration; page playback lasts one page time per page.
                if (office.Type != SwitchingType.SCROLL)
                {
                    // For example, 5 page images at a 10000 ms page time give a 50000 ms duration,
                    // and no images give 0.
                    widget.Duration = office.OnePageDuration * (office.ImagePaths?.Count ?? 0);
                }
                (PreviewManager.Instance.GetWidgetPreview(widget.Uuid.ToString()) as DocumentWidgetPreview)?.SetPictureList(office.ImagePaths);
            });
        }
    }

    /// <summary>
    /// 组件页签各组件的元数据：其类的默认值，文字用默认字体；天气的显示格式为空串（JT 协议转换读它），
    /// 资讯带翻页与滚动设置（属性面板读它）。HDMI 输入没有元数据。
    /// </summary>
    private static object? NewWidgetMetadata(MediaTypeEnum type, Func<CustomFont> font)
    {
        // Each text part calls font() separately, so each gets its own CustomFont; types not
        // listed here, including HDMI, return null.
        return type switch
        {
            MediaTypeEnum.ANALOG_CLOCK => new AnalogClock { Text = { TextAttributes = { Font = font() } }, Date = { TextAttributes = { Font = font() } } },
            MediaTypeEnum.DIGITAL_CLOCK => new DigitalClock { TextAttributes = { Font = font() } },
            MediaTypeEnum.SIMPLE_WEATHER => new WeatherMediaInfo { Regular = string.Empty, TextInfo = { Font = font() } },
            MediaTypeEnum.RT_MEDIA => new RealTimeMediaInfo { TextInfo = { Font = font() } },
            MediaTypeEnum.HTML => new HtmlMediaInfo(),
            MediaTypeEnum.SIMPLE_RSS => new RssMediaInfo
            {
                DisplayStyle = { PageSwitchAttributes = new PageSwitchAttributes(), ScrollAttributes = new ScrollAttributes() },
                TextAttributes = { Title = { Font = font() }, PubTime = { Font = font() }, Body = { Font = font() } }
            },
            MediaTypeEnum.STREAM_MEDIA => new SteamMediaData(),
            MediaTypeEnum.COUNT_DOWNER => new Countdown { TextAttributes = { Font = font() } },
            MediaTypeEnum.COUNT_TIMER => new TimerMedia { TextInfo = { Font = font() } },
            _ => null
        };
    }

    /// <summary>
    /// Common defaults for every new widget: Type and OriginalType start as the same enum name,
    /// with one repeat, 10000 ms duration, a transparent background and enabled set.
    /// </summary>
    private static WidgetData NewWidget(MediaTypeEnum type, string name)
    {
        return new WidgetData
        {
            Name = name,
            Type = type.ToString(),
            OriginalType = type.ToString(),
            Duration = DefaultDuration,
            RepeatCount = 1,
            BackgroundColor = "#00000000",
            Enable = true,
            IsLoadingInfo = false
        };
    }

    private WidgetData Register(WidgetData widget)
    {
        // The indexer overwrites any entry with the same Uuid instead of failing.
        _widgets[widget.Uuid.ToString()] = widget;
        return widget;
    }
}
