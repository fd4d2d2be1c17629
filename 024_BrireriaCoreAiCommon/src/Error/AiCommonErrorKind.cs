namespace Brireria.Core.AiCommon.Error;

/// <summary>
/// AI 通用错误分类（与 Flutter AICommonErrorCode 一致）。
/// </summary>
public enum AiCommonErrorKind
{
    /// <summary>中度拥堵 Toast（102002）。</summary>
    Busy,

    /// <summary>互斥任务确认（12003）→ 显示"前往查看"弹窗。</summary>
    MutexDialog,

    /// <summary>试用次数耗尽（13100）→ 升级 Toast。</summary>
    Upgrade,

    /// <summary>灵豆不足（13301）→ 升级 Toast。</summary>
    Credit,

    /// <summary>一般错误 Toast（999 或未知）。</summary>
    Toast,

    /// <summary>401 重登录 / SessionOut。</summary>
    Relogin,

    /// <summary>审核不通过（5013x 范围）→ 由 AuditDeniedToastPipeline 统一处理。</summary>
    AuditToast,
}
