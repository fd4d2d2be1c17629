namespace Brireria.Base.Threading;

/// <summary>
/// 任务优先级
/// </summary>
public enum TaskPriority
{
    /// <summary>
    /// 低优先级
    /// </summary>
    Low = 0,
    
    /// <summary>
    /// 普通优先级
    /// </summary>
    Normal = 1,
    Medium = Normal,
    
    /// <summary>
    /// 高优先级
    /// </summary>
    High = 2,
    UserAction = High,

    /// <summary>
    /// 默认通道（即普通优先级）
    /// </summary>
    DefaultLane = Normal
}
