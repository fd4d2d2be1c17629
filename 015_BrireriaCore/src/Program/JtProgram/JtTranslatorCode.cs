namespace Brireria.Core.Program.JtProgram;

/// <summary>
/// 交通协议转换器错误码
/// 000~100
/// </summary>
public enum JtTranslatorCode
{
    /// <summary>
    /// Success is implicitly 0 and later codes count up in declaration order. Inserting a member
    /// shifts every code after it.
    /// </summary>
    Success,
    SUCCESS = Success,
    /// <summary>
    /// 播放时间是空
    /// </summary>
    PageDurationIsNull,
    /// <summary>
    /// 不是播放列表组件
    /// </summary>
    IsNotPlayListData,
    /// <summary>
    /// 不是页面组件
    /// </summary>
    IsNotPageData,
    /// <summary>
    /// 原有组件数据为空
    /// </summary>
    OriginalDataSourceIsNull,
    /// <summary>
    /// 不是组件组件
    /// </summary>
    IsNotWidgetData,
    /// <summary>
    /// 非数据容器类型
    /// </summary>
    WidgetContainerError,
    /// <summary>
    /// 重复次数是空
    /// </summary>
    RepeatCountIsNull,
    /// <summary>
    /// 布局错误(手动异常返回)
    /// </summary>
    LayoutError,
    /// <summary>
    /// 数据源是空
    /// </summary>
    DataSourceIsNull,
    /// <summary>
    /// 组件类型没有交通协议转换
    /// </summary>
    WidgetTypeNotSupported
}
