using System;
using Microsoft.Web.WebView2.Core;

namespace Brireria.UI.Cloud.AIAgent
{
    /// <summary>
    /// AI 智能体窗口的运行环境检查：窗口由 WebView2 承载，打开前确认本机已安装 WebView2 运行时
    /// </summary>
    public static class AiAgentRuntimeCheck
    {
        /// <summary>
        /// 未安装 WebView2 运行时时抛出 WebView2RuntimeNotFoundException
        /// </summary>
        public static void EnsureInstalled()
        {
            CoreWebView2Environment.GetAvailableBrowserVersionString();
        }

        /// <summary>
        /// 打开失败的提示文本资源键：缺少运行时单独提示，其余按 AI 任务失败提示
        /// </summary>
        public static string GetErrorResourceKey(Exception exception)
        {
            return exception is WebView2RuntimeNotFoundException
                ? "AiAgent_WebView2Missing"
                : "AiCommon_Error_Failed";
        }
    }
}
