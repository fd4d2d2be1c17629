/*
 * Enumerates the problems a program check can report before publishing, from over-spec and missing
 * media to empty pages and widgets, text-area changes and broadcast or holiday conditions, plus
 * four alias names for existing entries.
 */
namespace Brireria.Core.Program.ProgramCheck.Models
{
    public enum PublishErrorType
    {
        /// <summary>
        /// Values are implicit and count up from 0 in declared order, so inserting a member shifts
        /// every later value and the aliases that point at them.
        /// </summary>
        OverSpec,
        UnSupportHDMI,
        UnSupportNoEnvironmentMedia,
        MediaNotExist,
        PageExistEmpty,
        WidgetExistEmpty,
        ScheduleProgramNotExist,
        HtmlAddressIsEmpty,
        StreamMediaAddressIsEmpty,
        RssAddressIsEmpty,
        OfficeAnalysisFailed,

        /// <summary>节目含 office 媒体且分析仍在进行中。</summary>
        OfficeAnalysisInProgress,

        /// <summary>组件转换失败</summary>
        TransformError,
        /// <summary>组件附加信息为空</summary>
        ExtraInfoNull,
        /// <summary>未定义</summary>
        Undefined,
        /// <summary>文本区域变化：横竖排</summary>
        TextAreaChange_VerticalHorizontal,
        /// <summary>文本区域变化：间距未定义</summary>
        TextAreaChange_DistanceUndefined,
        /// <summary>文本区域变化：内容数据错误</summary>
        TextAreaChange_ContentDataError,
        /// <summary>文本区域变化：无具体数据</summary>
        TextAreaChange_NoSpecificData,
        /// <summary>文本区域变化：时间不匹配</summary>
        TextAreaChange_TimeMismatch,
        /// <summary>文本区域变化：播报缺失</summary>
        TextAreaChange_BroadcastMissing,
        /// <summary>页面生效时间范围</summary>
        EffectiveTimeRange,
        /// <summary>今日播报缺失</summary>
        TodayBroadcastMissing,
        /// <summary>今日为节假日</summary>
        TodayIsAHoliday,
        /// <summary>今日为指定日期</summary>
        TodayIsADate,
        /// <summary>更换主题</summary>
        ChangeTheme,

        // 排程检查与节目编辑中对同一错误的叫法
        ProgramNotExist = ScheduleProgramNotExist,
        /// <summary>
        /// An alias shares the numeric value of its target, so the two names compare equal and a
        /// switch cannot use both as separate case labels.
        /// </summary>
        PageEmpty = PageExistEmpty,
        WidgetEmpty = WidgetExistEmpty,
        /// <summary>
        /// Turning one of these shared values into a string may give either name, since both stand
        /// for the same number.
        /// </summary>
        MediaCannotLocated = MediaNotExist,
    }
}
