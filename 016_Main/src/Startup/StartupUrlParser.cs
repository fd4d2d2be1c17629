using System;
using System.Collections.Specialized;
using System.Web;
using Brireria.Base.Log;

namespace Main.Startup
{
    /// <summary>
    /// 启动链接（viplex://action?参数）解析
    /// </summary>
    public static class StartupUrlParser
    {
        /// <summary>
        /// 解析出动作（主机名，小写）与查询参数；不是有效的绝对 URL 时返回 false
        /// </summary>
        public static bool TryParse(string url, out string action, out NameValueCollection queryParams)
        {
            url = url.Replace("/?", "?");
            // Only the part before '?' is logged, so the token and the key stay out of the
            // log.
            NLogHelper.LogInfo(LogModuleType.CloudPlatformLogin, "开始处理 URL: " + url.Split('?')[0]);
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri))
            {
                NLogHelper.LogError(LogModuleType.CloudPlatformLogin, "无效的 URL 格式: " + url.Split('?')[0], null);
                action = null;
                queryParams = null;
                return false;
            }

            // The host carries the action and is compared in lower case. Only "login" is
            // handled, and anything else is logged as unknown.
            action = uri.Host.ToLowerInvariant();
            queryParams = HttpUtility.ParseQueryString(uri.Query);
            return true;
        }
    }
}
