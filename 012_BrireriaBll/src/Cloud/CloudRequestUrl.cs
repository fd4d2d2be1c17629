namespace Brireria.Bll.Cloud;

/// <summary>
/// 云平台请求URL
/// </summary>
public class CloudRequestUrl
{
    // 登录接口
    public const string LoginEndpoint = "v1/web-backend-service/authenticate/password/puzzle";
    /// <summary>
    /// 刷新Token接口
    /// </summary>
    public const string RefreshToken = "v1/web-backend-service/authorize/refresh";
    /// <summary>
    /// 获取用户信息接口
    /// </summary>
    public const string GetUserInfo = "v1/web-backend-service/account/token";

    /// <summary>
    /// AI水印接口
    /// </summary>
    public const string WatermarkEndpoint = "v1/web-backend-service/aigc/watermark";

    /// <summary>
    /// AIGC 排队查询接口
    /// </summary>
    public const string QueryAigcWaitStatus = "v1/web-backend-service/aigc/queue-status";

    /// <summary>
    /// AIGC 取消排队接口
    /// </summary>
    public const string CancelAigcWaitTask = "v1/web-backend-service/aigc/cancel";

    /// <summary>
    /// 创作者中心模板列表接口
    /// </summary>
    public const string CreatorHubTemplates = "v1/web-backend-service/creatorhub/templates";

    /// <summary>
    /// 创作者中心模板详情接口
    /// </summary>
    public const string CreatorHubTemplateDetail = "v1/web-backend-service/creatorhub/templates";

    /// <summary>
    /// 创作者中心推荐模板接口
    /// </summary>
    public const string CreatorHubRecommend = "v1/web-backend-service/creatorhub/recommend";

    /// <summary>
    /// AIGC 尺寸调整同步接口
    /// </summary>
    public const string AigcResize = "v1/web-backend-service/aigc/resize";

    /// <summary>
    /// AIGC 历史记录状态流式接口（跨调整/创建共用）
    /// </summary>
    public const string AigcHistoryStatus = "v1/web-backend-service/aigc/history/status";

    /// <summary>
    /// AIGC 尺寸调整 SSE 接口（与 <c>AigcResize</c> 地址相同）
    /// </summary>
    public const string AigcResizeSse = "v1/web-backend-service/aigc/resize";

    /// <summary>
    /// AIGC 删除历史记录接口
    /// </summary>
    public const string AigcHistoryDelete = "v1/web-backend-service/aigc/history";
}
