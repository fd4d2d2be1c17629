namespace Brireria.Core.AiCommon.Model;

/// <summary>
/// 任务历史业务状态码（与 Flutter <c>AICommonHomeTaskStatus</c> 一致）。
/// </summary>
public static class AiCommonHistoryStatusCodes
{
    /// <summary>成功终态，数值 5（与 <c>AICommonHomeTaskStatus.success.status</c> 一致）。</summary>
    public const int Success = 5;

    /// <summary>失败终态，数值 6（与 <c>AICommonHomeTaskStatus.failed.status</c> 一致）。</summary>
    public const int Failed = 6;
}
