namespace Brireria.Base.Threading;

/// <summary>
/// UI调度优先级
/// </summary>
public enum UiDispatchPriority
{
    /// <summary>
    /// 空闲
    /// </summary>
    Idle = 0,
    
    /// <summary>
    /// 后台
    /// </summary>
    Low = 1,
    
    /// <summary>
    /// 普通
    /// </summary>
    Normal = 2,
    
    /// <summary>
    /// 用户输入相关 - 高优先级
    /// </summary>
    High = 3,
    UserInteraction = High,
    
    /// <summary>
    /// 立即执行 - 最高优先级
    /// </summary>
    Send = 4,

    /// <summary>
    /// 非活动 - 应用空闲时执行
    /// </summary>
    Inactive = 5,

    /// <summary>
    /// 后台 - 其他非空闲操作完成后执行
    /// </summary>
    Background = 6,
    Background1 = Background,
    UiRealtimeHint = Background,

    /// <summary>
    /// 渲染相关
    /// </summary>
    Render = 7,

    /// <summary>
    /// 输入相关
    /// </summary>
    Input = 8
}
