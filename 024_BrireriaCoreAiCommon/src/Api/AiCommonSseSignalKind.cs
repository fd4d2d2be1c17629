namespace Brireria.Core.AiCommon.Api;

/// <summary>
/// SSE 信号分类（对齐 <c>Brireria.Base.Network.Http.Sse.SseReader.EndReason</c> 的轻量自定义版）。
/// </summary>
public enum AiCommonSseSignalKind
{
    /// <summary>非业务帧（pulse/heartbeat/preview_partial 及未知事件），由 session 选择性吞掉。</summary>
    Ignored,

    /// <summary>业务进度事件（stage_start/stage_done/narration）。</summary>
    Progress,

    /// <summary>流以 done 帧正常结束。</summary>
    DoneHint,

    /// <summary>流以 error 帧意外结束。</summary>
    ErrorHint,
}
