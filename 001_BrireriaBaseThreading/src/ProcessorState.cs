namespace Brireria.Base.Threading;

/// <summary>
/// 任务处理器状态
/// </summary>
public enum ProcessorState
{
    /// <summary>
    /// 空闲
    /// </summary>
    Idle = 0,
    
    /// <summary>
    /// 运行中
    /// </summary>
    Running = 1,
    
    /// <summary>
    /// 停止中
    /// </summary>
    Stopping = 2,
    
    /// <summary>
    /// 已停止
    /// </summary>
    Stopped = 3
}
