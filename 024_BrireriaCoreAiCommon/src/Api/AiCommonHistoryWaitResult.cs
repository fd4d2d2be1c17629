using Brireria.Core.AiCommon.Error;
using Brireria.Core.AiCommon.Model;

namespace Brireria.Core.AiCommon.Api;

/// <summary>
/// 历史记录结果（等待终态 / 提交）：成功时 Record 非空且 Error 为空。
/// </summary>
public sealed class AiCommonHistoryWaitResult
{
    public AiCommonHistoryRecord? Record { get; init; }

    public AiCommonErrorDto? Error { get; init; }

    public bool IsSuccess => Error is null && Record is not null;
}
