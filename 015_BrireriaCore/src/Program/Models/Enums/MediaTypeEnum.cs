namespace Brireria.Core.Program.Models.Enums
{
    /// <summary>
    /// Byte-backed, so every value must fit 0–255, and None uses 255. Gaps such as 13–19, 22–24 and
    /// 35–99 are unassigned. A new member needs an unused explicit number.
    /// Other names for a type share its value. ToString() (the stored widget type) finds a value by
    /// binary search over more than 32 names, so each run of names is ordered to put the type's own
    /// name where that search lands.
    /// </summary>
    public enum MediaTypeEnum : byte
    {
        Picture = PICTURE,
        PICTURE = 0,       //图片
        Image = PICTURE,
        IMAGE = PICTURE,
        VIDEO = 1,         //视频
        Video = VIDEO,
        VIDEOM = VIDEO,
        GIF = 2,           //gif动画文件
        GIFANDPIC = GIF,
        H5 = HTML,
        HTML = 3,          //网页
        Html = HTML,
        RICH_TEXT = 4,     //富文本
        Rich = ARCH_TEXT,
        RICHTEXT = ARCH_TEXT,
        ARCH_TEXT = 5,     //艺术字
        Text = ARCH_TEXT,
        TEXT = ARCH_TEXT,
        TextProperty = ARCH_TEXT,
        MultilineText = ARCH_TEXT,
        Image_Text = ARCH_TEXT,
        ANALOG_CLOCK = 6,  //模拟时间
        AnalogClock = ANALOG_CLOCK,
        CLOCK = ANALOG_CLOCK,
        DIGITAL_CLOCK = 7, //数字时间
        Rss = SIMPLE_RSS,
        SIMPLE_RSS = 8,    //简易RSS
        RSS = SIMPLE_RSS,
        WIDGET_RSS = SIMPLE_RSS,
        Weather = SIMPLE_WEATHER,
        WEATHER = SIMPLE_WEATHER,
        WIDGET_SIMPLEWEATHER = SIMPLE_WEATHER,
        SIMPLE_WEATHER = 9, //简易天气
        Environmental = SIMPLE_WEATHER,
        BORDER = 10,  //边框
        STREAM_VIDEO = 11,  //网络视频
        StreamVideo = STREAM_VIDEO,
        PICTURE_GROUP = 12,  //图片组
        PIC_GROUP = PICTURE_GROUP,
        RealTime = RT_MEDIA,
        RT_MEDIA = 20,  //实时媒体
        WIDGET_REALTIME = RT_MEDIA,
        TrueRich = COLORFUL_TEXT,
        COLORFUL_TEXT = 21,//文本元素
        WIDGET_COLOR_TEXT = COLORFUL_TEXT,
        MultilineColorfulText = COLORFUL_TEXT,
        TimerMedia = COUNT_TIMER,
        TIMERMEDIA = COUNT_TIMER,
        COUNT_TIMER = 25,  //计时器
        AUDIO = 26, //音频
        SOURCE = STREAM_MEDIA,
        STREAM_MEDIA = 27,  //流媒体
        HDMIIN = HDMI,
        HDMI_IN = HDMI,
        HDMI = 28,   //HDMI
        Switcher = HDMI,
        SCREENSHOT = HDMI,
        COUNT_DOWNER = 29, //倒计时组件
        WIDGET_COUNTDOWN = COUNT_DOWNER,
        Bin = 30,  //升级/局部更新用的 bin 文件
        MedialistMedia = 31,  //媒体列表中的媒体
        JT437 = 32,  //JT437 协议组件
        ModelJT437 = 33,  //JT437 协议模板组件
        SPLIT_SYNC_PICTURE = 34,  //分屏同步图片

        All = 100,
        WidgetContainer = 101,
        DEFAULT = WidgetContainer,
        WidgetContainerFold = 102,
        CrossLineWidgetContainer = 103,
        Excel = OfficeControl,
        OfficeControl = 201,
        OFFICETEXT = OfficeControl,
        Office = OfficeControl,
        DOCUMENT = OfficeControl,
        PPT = OfficeControl,
        Table = TABLE,
        TABLE = 202,
        SingleLineText = 205,
        SingleLineColorfulText = 206,
        TimerCountDown = 207,
        TimerCountUp = 208,
        DATABASE = 209,
        DataBase = DATABASE,
        BIG_DATA = DATABASE,
        FONT = 253,
        Page = 254,
        None = 0xFF,
    }
}
