namespace Brireria.UI.Common.View;

/// <summary>
/// 批量操作结果浮窗（由 BatchOperationResultManager 显示）
/// </summary>
public static class BatchOperationResultBox
{
    /// <summary>
    /// 浮窗显示的结果状态
    /// </summary>
    public enum OperationStatus
    {
        Success = 0,
        Failed,
        Warning,
        Error,

        // 同义名称
        Fail = Failed,
    }
}
