namespace Brireria.Core.Program.Models.Enums
{
    /// <summary>
    /// Byte-backed, so every value must fit 0–255, and None uses 255. Gaps such as 13–19, 22–24 and
    /// 30–99 are unassigned. A new member needs an unused explicit number.
    /// </summary>
    public enum MediaTypeEnum : byte
    {
        PICTURE = 0,       //图片
        VIDEO = 1,         //视频
        GIF = 2,           //gif动画文件
        HTML = 3,          //网页
        RICH_TEXT = 4,     //富文本
        ARCH_TEXT = 5,     //艺术字
        ANALOG_CLOCK = 6,  //模拟时间
        DIGITAL_CLOCK = 7, //数字时间
        SIMPLE_RSS = 8,    //简易RSS
        SIMPLE_WEATHER = 9, //简易天气
        BORDER = 10,  //边框
        STREAM_VIDEO = 11,  //网络视频
        PICTURE_GROUP = 12,  //图片组
        RT_MEDIA = 20,  //实时媒体
        COLORFUL_TEXT = 21,//文本元素
        COUNT_TIMER = 25,  //计时器
        AUDIO = 26, //音频
        STREAM_MEDIA = 27,  //流媒体
        HDMI = 28,   //HDMI
        COUNT_DOWNER = 29, //倒计时组件

        All = 100,
        WidgetContainer = 101,
        WidgetContainerFold = 102,
        CrossLineWidgetContainer = 103,
        OfficeControl = 201,
        TABLE = 202,
        SingleLineText = 205,
        SingleLineColorfulText = 206,
        TimerCountDown = 207,
        TimerCountUp = 208,
        DATABASE = 209,
        FONT = 253,
        Page = 254,
        None = 0xFF,
    }
}
