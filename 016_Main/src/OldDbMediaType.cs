namespace Main
{
    /// <summary>
    /// 旧版数据库中组件的类型名（旧库的 widget.Type 为这些中文名，与节目 JSON 所用的 MediaTypeEnum 不同）；
    /// 仅供旧库迁移时按类型整理组件数据
    /// </summary>
    public enum OldDbMediaType
    {
        图片,
        视频,
        动图,
        实时媒体,
        天气,
        富文本,
        Office,
        多彩文本,
        指针时钟,
        翻页时钟,
        RSS,
        表格,
        数据表,
        石英时钟,
        电子时钟,
        倒计时,
    }
}
