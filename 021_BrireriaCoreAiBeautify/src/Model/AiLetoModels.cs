using Brireria.Core.AiCommon.Model;
using System.Collections.Concurrent;
using System.Text.Json.Serialization;

namespace Brireria.Core.AiBeautify.Model;

/// <summary>本地任务状态。</summary>
public enum BeautifyStatus
{
    /// <summary>
    /// Values are explicit, so changing them alters the meaning of any stored numbers.
    /// </summary>
    Running = 0,
    Downloading = 1,
    Failed = 2,
    DownloadRetry = 3,
    DownloadExpired = 4,
    Ready = 5,
}

/// <summary>通知状态机。</summary>
public enum AiNotifyState
{
    None = 0,
    SucceededUnread = 1,
    FailedUnread = 2,
    Read = 3,
}

/// <summary>AI 可还原图层的可还原状态。</summary>
public static class AiBeautifyCanRevert
{
    /// <summary>
    /// Zero is Marked, so an unset int reads as Marked.
    /// </summary>
    public const int Marked = 0;
    public const int Allowed = 1;
}

/// <summary>素材页功能类型：去痕 / 改尺寸。</summary>
public enum AiPageFeatureKind
{
    Beautify = 0,
    Resize = 1,
}
