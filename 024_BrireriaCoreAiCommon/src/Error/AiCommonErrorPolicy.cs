/*
 * Maps a business or HTTP code, plus optional detail text, to an error DTO whose kind tells the
 * caller how to react.
 */
namespace Brireria.Core.AiCommon.Error;

/// <summary>
/// 业务码 → <see cref="AiCommonErrorKind"/> 映射（与 Flutter AICommonErrorCode 一致）。
/// </summary>
public static class AiCommonErrorPolicy
{
    public static AiCommonErrorDto Map(int code, string? detail)
    {
        // Codes 50130 through 50139 inclusive all map to AuditToast, and every unlisted code falls
        // back to Toast.
        var kind = code switch
        {
            AiCommonCloudHttpCodes.Http401 => AiCommonErrorKind.Relogin,
            102002 => AiCommonErrorKind.Busy,
            12003 => AiCommonErrorKind.MutexDialog,
            13100 => AiCommonErrorKind.Upgrade,
            13301 => AiCommonErrorKind.Credit,
            >= 50130 and <= 50139 => AiCommonErrorKind.AuditToast,
            _ => AiCommonErrorKind.Toast,
        };
        return new AiCommonErrorDto { Code = code, Kind = kind, MessageKey = detail };
    }
}
