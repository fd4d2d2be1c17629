using Brireria.Core.Program.Models.Enums;

namespace Brireria.Core.Program.Helper;

/// <summary>
/// 组件类型的树节点占位图标（UI.Resource 中的图片），与 WidgetData.IconSource 一致。
/// </summary>
public static class IconHelper
{
    private const string ImageRoot = "pack://application:,,,/UI.Resource;component/Image/Common/";

    public static string GetIconPath(MediaTypeEnum mediaType)
    {
        return ImageRoot + mediaType switch
        {
            MediaTypeEnum.ARCH_TEXT => "MultilineText.png",
            MediaTypeEnum.COLORFUL_TEXT => "MultilineColorfulText.png",
            MediaTypeEnum.TABLE => "Widget_Table.png",
            MediaTypeEnum.RT_MEDIA => "widget_realtime.png",
            MediaTypeEnum.SIMPLE_WEATHER => "widget_weather.png",
            MediaTypeEnum.HTML => "widget_Html.png",
            MediaTypeEnum.STREAM_MEDIA => "widget_stream_video.png",
            MediaTypeEnum.HDMI => "widget_HDMIIN.png",
            MediaTypeEnum.SIMPLE_RSS => "widget_RSS.png",
            MediaTypeEnum.DIGITAL_CLOCK => "Widget_DigitalClock.png",
            MediaTypeEnum.ANALOG_CLOCK => "Widget_AnalogClock.png",
            MediaTypeEnum.COUNT_DOWNER => "Widget_Countdown.png",
            _ => "widget_icon_none.png"
        };
    }
}
