namespace Brireria.Core.Program.Models.Enums
{
    /// <summary>
    /// Byte-backed, so every value must fit 0–255, and None uses 255. Gaps such as 13–19, 22–24 and
    /// 36–99 are unassigned. A new member needs an unused explicit number.
    /// Other names for a type share its value. ToString() (the stored widget type) sorts the names by
    /// value (an unstable sort, as the declarations are not in value order) and then finds a value by
    /// binary search over more than 32 names, so each run of names is placed to put the type's own
    /// name where that search lands: ToString() gives PICTURE, VIDEO, HTML, ARCH_TEXT and so on, never
    /// an alias such as Image or Text. 120–133 are the old database's type names.
    /// </summary>
    public enum MediaTypeEnum : byte
    {
        Picture = PICTURE,
        Image = PICTURE,
        PICTURE = 0,       //图片
        IMAGE = PICTURE,
        Video = VIDEO,
        VIDEO = 1,         //视频
        VIDEOM = VIDEO,
        GIFANDPIC = GIF,
        GIF = 2,           //gif动画文件
        H5 = HTML,
        Html = HTML,
        URL = HTML,
        HTML = 3,          //网页
        RICH_TEXT = 4,     //富文本
        TEXT = ARCH_TEXT,
        Image_Text = ARCH_TEXT,
        MultilineText = ARCH_TEXT,
        Rich = ARCH_TEXT,
        ARCH_TEXT = 5,     //艺术字
        Text = ARCH_TEXT,
        TextProperty = ARCH_TEXT,
        RICHTEXT = ARCH_TEXT,
        AnalogClock = ANALOG_CLOCK,
        ANALOG_CLOCK = 6,  //模拟时间
        CLOCK = ANALOG_CLOCK,
        DIGITAL_CLOCK = 7, //数字时间
        SIMPLE_RSS = 8,    //简易RSS
        WIDGET_RSS = SIMPLE_RSS,
        RSS = SIMPLE_RSS,
        Rss = SIMPLE_RSS,
        Weather = SIMPLE_WEATHER,
        SIMPLE_WEATHER = 9, //简易天气
        WEATHER = SIMPLE_WEATHER,
        WIDGET_SIMPLEWEATHER = SIMPLE_WEATHER,
        Environmental = SIMPLE_WEATHER,
        BORDER = 10,  //边框
        STREAM_VIDEO = 11,  //网络视频
        StreamVideo = STREAM_VIDEO,
        PIC_GROUP = PICTURE_GROUP,
        PICTURE_GROUP = 12,  //图片组
        RT_MEDIA = 20,  //实时媒体
        RealTime = RT_MEDIA,
        WIDGET_REALTIME = RT_MEDIA,
        TrueRich = COLORFUL_TEXT,
        WIDGET_COLOR_TEXT = COLORFUL_TEXT,
        COLORFUL_TEXT = 21,//文本元素
        MultilineColorfulText = COLORFUL_TEXT,
        COUNT_TIMER = 25,  //计时器
        TimerMedia = COUNT_TIMER,
        TIMERMEDIA = COUNT_TIMER,
        Audio = AUDIO,
        AUDIO = 26, //音频
        SOURCE = STREAM_MEDIA,
        STREAM_MEDIA = 27,  //流媒体
        HDMIIN = HDMI,
        HDMI_IN = HDMI,
        Switcher = HDMI,
        SCREENSHOT = HDMI,
        HDMI = 28,   //HDMI
        COUNT_DOWNER = 29, //倒计时组件
        WIDGET_COUNTDOWN = COUNT_DOWNER,
        Bin = 30,  //升级/局部更新用的 bin 文件
        MedialistMedia = 31,  //媒体列表中的媒体
        JT437 = 32,  //JT437 协议组件
        ModelJT437 = 33,  //JT437 协议模板组件
        SPLIT_SYNC_PICTURE = 34,  //分屏同步图片
        AIWeather = 35,  //AI 天气

        // 旧版数据库中组件的类型名（旧库 widget.Type 存这些中文名；Office、RSS 即上方同名成员）
        图片 = 120,
        视频 = 121,
        动图 = 122,
        实时媒体 = 123,
        天气 = 124,
        富文本 = 125,
        多彩文本 = 126,
        指针时钟 = 127,
        翻页时钟 = 128,
        表格 = 129,
        数据表 = 130,
        石英时钟 = 131,
        电子时钟 = 132,
        倒计时 = 133,

        All = 100,
        DEFAULT = WidgetContainer,
        WidgetContainer = 101,
        WidgetContainerFold = 102,
        CrossLineWidgetContainer = 103,
        Excel = OfficeControl,
        OFFICETEXT = OfficeControl,
        Office = OfficeControl,
        DOCUMENT = OfficeControl,
        PPT = OfficeControl,
        OfficeControl = 201,
        Table = TABLE,
        TABLE = 202,
        SingleLineText = 205,
        SingleLineColorfulText = 206,
        TimerCountDown = 207,
        TimerCountUp = 208,
        DATABASE = 209,
        BIG_DATA = DATABASE,
        DataBase = DATABASE,
        FONT = 253,
        Page = 254,
        None = 0xFF,
        Unknown = None,
    }
}
