namespace Brireria.Bll.ProgramScheduleCommon;

/// <summary>
/// 导入结果
/// </summary>
public enum BatchImportExportOutcome
{
    /// <summary>
    /// 结果成功
    /// </summary>
    Success,
    /// <summary>
    /// 执行失败了
    /// </summary>
    Failed,
    Failure = Failed,
    Error = Failed,
    /// <summary>
    /// 用户取消
    /// </summary>
    Canceled,
    Cancelled = Canceled
}
