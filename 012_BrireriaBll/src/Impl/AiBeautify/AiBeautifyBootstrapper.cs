/*
 * Builds the AI beautify services once per process under a lock and publishes them on the static
 * AiBeautifyServices properties. The gateway, history waiter and uploader get delegates instead of
 * fixed endpoints. Each delegate looks up the current server node when it runs, so requests follow
 * whichever node is current at call time. _localizer is kept after Run so that
 * EnsurePageFontsAsync can reach it. Until Run has completed, font preparation does nothing.
 */
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using BLL.Program;
using Brireria.Base.Log;
using Brireria.Base.Network.Http.Sse;
using Brireria.Base.Utils.Models;
using Brireria.BLL.Cloud.Login.Models;
using Brireria.BLL.Cloud.Login.Services;
using Brireria.Core.AiBeautify.Api;
using Brireria.Core.AiBeautify.Asset;
using Brireria.Core.AiBeautify.Repository;
using Brireria.Core.AiCommon.Api;
using Config;
using Config.Cloud;

namespace Brireria.Bll.Impl.AiBeautify
{
    /// <summary>
    /// AI 美化服务装配：进程内只装配一次并发布到 <see cref="AiBeautifyServices"/>；
    /// 云端请求按当前登录节点（平台地址 + Domain + 令牌）发送。
    /// </summary>
    public static class AiBeautifyBootstrapper
    {
        /// <summary>
        /// Filled with the history id in OpenSseOnCurrentNodeAsync; for id 42 it becomes
        /// v1/web-backend-service/aigc/beautify/42/sse.
        /// </summary>
        private const string SsePathFormat = "v1/web-backend-service/aigc/beautify/{0}/sse";

        /// <summary>
        /// One client serves every upload; each request sets its own authorization header.
        /// </summary>
        private static readonly HttpClient OssHttpClient = new();
        private static readonly object Gate = new();
        /// <summary>
        /// Both fields are written only inside the Gate lock in Run. A non-null _runtime means the
        /// services are already built.
        /// </summary>
        private static AiBeautifyRuntimeServices _runtime;
        private static AiBeautifyResourceLocalizer _localizer;

        /// <summary>
        /// The first call builds every service on the shared database, the default asset root and
        /// the current cloud node; later calls return the same runtime services.
        /// </summary>
        public static AiBeautifyRuntimeServices Run()
        {
            // The check and the build happen under the same lock. Concurrent first calls therefore
            // build once, and every caller gets the same instance.
            lock (Gate)
            {
                if (_runtime != null)
                {
                    return _runtime;
                }

                var repo = new AiBeautifyPageRepository();
                var cache = new AiBeautifyPageMemoryCache();
                var assets = new AiBeautifyAssetStore();
                // Passed as method groups, not as node data, so each request resolves the node
                // when it is sent.
                var gateway = new AiCommonGateway(InvokeOnCurrentNodeAsync);
                var waiter = new AiCommonHistoryWaiter(gateway, OpenSseOnCurrentNodeAsync);
                var converter = new AiBeautifySubmitConverter(new AiCommonOssUploader(UploadToObjectStoreAsync));
                _localizer = new AiBeautifyResourceLocalizer(assets, new AiBeautifyFontRegistrar(), new AiBeautifyHtmlDocumentProcessor());
                var playLists = NormalSingleton<PlayListService>.Instance;
                var editorAssets = new AiBeautifyEditorAssetService(assets);

                // The query, command and task services share one repo, one cache and one asset
                // store instance, so they see the same cached pages.
                AiBeautifyServices.PageQuery = new AiBeautifyPageQueryService(repo, cache, assets);
                AiBeautifyServices.PageCommand = new AiBeautifyPageCommandService(repo, cache, assets);
                AiBeautifyServices.Task = new AiBeautifyTaskExecutor(repo, cache, gateway, waiter, converter, assets, _localizer);
                AiBeautifyServices.StyleQuery = new AiBeautifyStyleQueryService(gateway);
                AiBeautifyServices.AiStatusFeed = new AiStatusFeedService(repo);
                // Materialize receives two methods of the PlayListService singleton as delegates.
                AiBeautifyServices.Materialize = new AiBeautifyMaterializeService(repo, assets, playLists.UpdatePlayList, playLists.GetPlayListDataByUuid);
                AiBeautifyServices.EditorAssets = editorAssets;
                // _runtime is assigned last, after every AiBeautifyServices property has been set.
                _runtime = new AiBeautifyRuntimeServices(editorAssets, new AiBeautifyEditorMediaService(assets));
                NLogHelper.LogInfo(LogModuleType.AiBeautify, "【AiBeautify】Bootstrapper services ready root=" + assets.Root);
                return _runtime;
            }
        }

        /// <summary>打开编辑器页前补齐页面引用的字体；服务未装配时不做任何事。</summary>
        public static Task EnsurePageFontsAsync(string indexHtmlPath, CancellationToken cancellationToken = default)
        {
            // Before Run, _localizer is null and the ?? yields a completed task instead of
            // throwing.
            return _localizer?.EnsurePageFontsAsync(indexHtmlPath, cancellationToken) ?? Task.CompletedTask;
        }

        private static async Task<AiCommonRawHttpResult> InvokeOnCurrentNodeAsync(
            AiCommonHttpMethod method, string resourcePath, string jsonBody, CancellationToken cancellationToken)
        {
            // Without a node the transport gets a blank host and reports its local failure code.
            var node = await GetCurrentNodeAsync().ConfigureAwait(false);
            return await AiBeautifyCloudApisTransport.InvokeAsync(
                node?.PlatformHost, node?.Node, method, resourcePath, jsonBody, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>任务进度事件流：{平台}/apis 路由，带当前令牌与节点 Domain。</summary>
        private static async IAsyncEnumerable<SseEvent> OpenSseOnCurrentNodeAsync(
            long historyId, [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            // A missing node, or a node with a blank platform host, ends the stream with no events
            // instead of throwing.
            var node = await GetCurrentNodeAsync().ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(node?.PlatformHost))
            {
                yield break;
            }

            var url = CloudGatewayUrlBuilder.BuildPlatformApisUrl(node.PlatformHost, string.Format(SsePathFormat, historyId));
            // A missing token or node domain goes out as an empty header value.
            var headers = new Dictionary<string, string>
            {
                ["authorization"] = CommonAppConfig.CloudUserInfo?.UserToken?.AccessToken ?? string.Empty,
                ["Domain"] = node.Node ?? string.Empty,
            };
            // Events are relayed one at a time as they arrive. The token given to the enumerator
            // cancels the read through EnumeratorCancellation.
            await foreach (var sseEvent in new SseClient().ReadEventsAsync(url, headers, cancellationToken).ConfigureAwait(false))
            {
                yield return sseEvent;
            }
        }

        /// <summary>本地素材上传到对象存储（{CommonUrl.OssUrl}/{随机名}），成功返回可访问地址，失败或未取到存储地址时为 null。</summary>
        private static async Task<string> UploadToObjectStoreAsync(string localFilePath, CancellationToken cancellationToken)
        {
            // The object store address comes with the node answer at start (CommonUrl.OssUrl).
            var ossUrl = CommonUrl.OssUrl;
            // No known store address means no upload, and the result is null.
            if (string.IsNullOrWhiteSpace(ossUrl))
            {
                return null;
            }

            // For a base address ending in "/" and a file photo.PNG, the URL becomes base/{32 hex
            // digits}.PNG. Because the name is random, every upload of the same file gets a new
            // address.
            var url = ossUrl.Trim().TrimEnd('/') + "/" + Guid.NewGuid().ToString("N") + Path.GetExtension(localFilePath);
            // The whole file is read into memory before the PUT is sent.
            using var content = new ByteArrayContent(await File.ReadAllBytesAsync(localFilePath, cancellationToken).ConfigureAwait(false));
            using var request = new HttpRequestMessage(HttpMethod.Put, url) { Content = content };
            request.Headers.TryAddWithoutValidation("authorization", CommonAppConfig.CloudUserInfo?.UserToken?.AccessToken ?? string.Empty);
            // Failures to read or send are thrown to the caller; only an unsuccessful HTTP status
            // maps to null below.
            using var response = await OssHttpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
            NLogHelper.LogInfo(LogModuleType.AiBeautify, $"【AiBeautify】OSS upload status={(int)response.StatusCode} file={Path.GetFileName(localFilePath)}");
            return response.IsSuccessStatusCode ? url : null;
        }

        private static Task<ServerNode> GetCurrentNodeAsync()
        {
            // Creates a new AbsCloudService for every lookup.
            return new AbsCloudService().GetCurrentServerNodeAsync();
        }
    }
}
