namespace Brireria.UI.Program.AiCommon;

/// <summary>AI 任务业务码（云端码与本地负码）。</summary>
public static class AiCommonBusinessCodes
{
    /// <summary>令牌失效，需重新登录。</summary>
    public const int Business401TokenExpired = 401;

    /// <summary>未登录。</summary>
    public const int Business60008NotLogin = 60008;

    /// <summary>登录校验未通过（客户端版本过低）。</summary>
    public const int Business60009LoginVerificationFailed = 60009;

    /// <summary>已有 AI 任务在进行，需等待上一任务结束。</summary>
    public const int Business60012WaitPreviousTask = 60012;

    /// <summary>本地字体补下载失败。</summary>
    private const int LocalFontMissing = -996;

    /// <summary>本地结果下载 / 本地化失败（可重新下载）。</summary>
    private const int LocalLocalizeFailed = -997;

    /// <summary>结果已在云端、本地下载阶段失败的码（-995 图片过期另行处理，需重新美化）。</summary>
    public static bool IsLocalDownloadFailCode(int code) => code is LocalLocalizeFailed or LocalFontMissing;
}
