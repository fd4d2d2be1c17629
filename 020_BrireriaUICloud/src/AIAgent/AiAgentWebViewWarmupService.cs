/*
 * Keeps one shared WebView2 environment and an optional hidden host so the agent page can be
 * loaded ahead of use. A caller registers the host. TryStart then creates the environment, binds
 * the host to it, and navigates to the agent URL when a server node is known. AiAgentWindow also
 * calls GetEnvironmentAsync, so both controls share one user data folder. UnregisterHost stops and
 * blanks the page only for the registered host.
 */
using Brireria.Base.Log;
using Brireria.Base.Utils.Helper;
using Brireria.BLL.Cloud.Login.Models;
using Brireria.BLL.Cloud.Login.Services;
using Config;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace Brireria.UI.Cloud.AIAgent
{
    /// <summary>
    /// AI 智能体 WebView2 预热：主窗口里放一个 1x1 的隐藏 WebView2 作为宿主，空闲时先启动 WebView2
    /// 运行环境并加载智能体页面，之后打开智能体窗口时共用同一运行环境（用户数据目录）与页面缓存。
    /// </summary>
    public static class AiAgentWebViewWarmupService
    {
        /// <summary>
        /// The hidden warm-up control; it is null when no host is registered or after it is
        /// unregistered.
        /// </summary>
        private static WebView2 _host;
        /// <summary>
        /// The cached creation task that all callers share.
        /// </summary>
        private static Task<CoreWebView2Environment> _environmentTask;
        /// <summary>
        /// True while a warm-up is running or after one has succeeded; it is reset on failure.
        /// </summary>
        private static bool _started;

        /// <summary>
        /// 智能体页面在节点域名下的路径
        /// </summary>
        private const string AgentPagePath = "/#/ai-agent?source=brireria-pc";

        /// <summary>
        /// 预热与智能体窗口共用的 WebView2 运行环境（用户数据目录 WebView2Data），只创建一次
        /// </summary>
        internal static Task<CoreWebView2Environment> GetEnvironmentAsync()
        {
            // The ??= operator caches the first task, so callers arriving while creation is still
            // running await the same environment; a failed task stays cached as well.
            return _environmentTask ??= CoreWebView2Environment.CreateAsync(null, CommonFolderHelper.WebView2DataFolder);
        }

        /// <summary>
        /// 智能体页面地址：https://{节点域名}/#/ai-agent?source=brireria-pc&amp;lang={云端语言标签}
        /// </summary>
        internal static string BuildAgentUrl(ServerNode node)
        {
            return "https://" + node.Node + AgentPagePath + "&lang=" + LanguageHelper.GetCurrentCloudLanguageTag();
        }

        public static void RegisterHost(WebView2 host)
        {
            _host = host;
        }

        /// <summary>
        /// 宿主卸载时停止加载并清空页面；控件本身归主窗口释放
        /// </summary>
        public static void UnregisterHost(WebView2 host)
        {
            // Ignores a host that is no longer the registered one, so an old control's unload
            // cannot clear a newer registration.
            if (_host != host)
            {
                return;
            }

            // Cleared before the WebView2 calls, so the host is unregistered even if stopping
            // throws.
            _host = null;
            try
            {
                host.CoreWebView2?.Stop();
                host.CoreWebView2?.Navigate("about:blank");
            }
            catch (Exception ex)
            {
                NLogHelper.LogWarn(LogModuleType.AiAgent, "AI agent warm-up host stop error: " + ex.Message);
            }
        }

        /// <summary>
        /// 有宿主时预热一次：启动运行环境，已知当前节点时加载智能体页面。失败（如未安装 WebView2 运行时）只记日志。
        /// </summary>
        public static async Task TryStart()
        {
            var host = _host;
            // Without a host nothing happens and _started stays false, so a later call can still
            // warm up.
            if (_started || host == null)
            {
                return;
            }

            // Set before the first await, so a second call during warm-up returns at once instead
            // of starting twice.
            _started = true;
            try
            {
                await host.EnsureCoreWebView2Async(await GetEnvironmentAsync());
                var node = await new CloudAiAgentService().GetCurrentServerNodeAsync();
                // With no node, the environment is warmed but no page is loaded.
                if (node != null && host.CoreWebView2 != null)
                {
                    host.CoreWebView2.Navigate(BuildAgentUrl(node));
                }

                NLogHelper.LogInfo(LogModuleType.AiAgent, "AI agent WebView2 warm-up done, node=" + node?.Key);
            }
            catch (Exception ex)
            {
                // Reset so that a later TryStart can retry after a failure.
                _started = false;
                NLogHelper.LogWarn(LogModuleType.AiAgent, "AI agent WebView2 warm-up failed: " + ex.Message);
            }
        }
    }
}
