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
    NotStarted = 6,
    FontMissing = 7,
    CreditRefused = 8,
    BiggerThanOriginal = 9,
    Canceled = 10,
    MissingOriginalAsset = 11,
    Pending = 12,
    Submitting = 13,

    // Other names the callers use for the same stored states.
    Processing = Running,
    LocalizeFailed = DownloadRetry,
    Succeeded = Ready,
    Success = Ready,
    Completed = Ready,
    BeautifyLayoutDone = Ready,
    Unbeautified = NotStarted,
}

/// <summary>通知状态机。</summary>
public enum AiNotifyState
{
    None = 0,
    SucceededUnread = 1,
    FailedUnread = 2,
    Read = 3,
    InProgress = 4,
    Unread = 5,

    // Other names the callers use for the same stored states.
    Succeeded = SucceededUnread,
    Ready = SucceededUnread,
    Failed = FailedUnread,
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
    /// <summary>不指定功能类型</summary>
    None = -1,
    Beautify = 0,
    Resize = 1,
    Asr = 2,

    // Other names the callers use for the beautify page kind.
    AiBeautify = Beautify,
    BeautifyImage = Beautify,
    Material = Beautify,
}
