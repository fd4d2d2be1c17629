/*
 * Fetches template lists, template details and similar-template recommendations from a cloud
 * platform node, and applies a chosen template to one scene of a playlist. Each fetch method
 * resolves a server node through ResolveTemplateServerNodeAsync and sends a GET with the current
 * cloud language. It maps the response into a result object whose ErrorMessage holds short codes
 * such as network_error or unauthorized. Failures inside the try blocks become these codes, while
 * OperationCanceledException is rethrown. ApplyTemplateAsync chains the steps: fetch the detail,
 * obtain the template JSON locally, convert it into a scene with the injected transform service,
 * swap it into the playlist through the scene core, then save the playlist, reporting progress
 * from 5 to 100.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Brireria.Base.Log;
using Brireria.Base.Utils.Helper;
using Brireria.Base.Utils.Models;
using Config;
using Newtonsoft.Json;
using Brireria.BLL.Cloud.Login.Models;
using Brireria.BLL.Cloud.Login.Services;
using Brireria.BLL.Cloud.Request;
using Brireria.Core.TemplateAi;
using Brireria.Core.Program.PolotnoImport;
using Brireria.Core.Program.PolotnoImport.Model;
using Brireria.Core.Program.Model.Data;

namespace Brireria.BLL.Cloud.Template
{
    /// <summary>
    /// Inherits the server-node lookup, LogoutAsync and the other cloud helpers it calls from
    /// AbsCloudService.
    /// </summary>
    public sealed class TemplateService : Login.Services.AbsCloudService, ITemplateService
    {
        /// <summary>
        /// Performs the page replacement inside the playlist during ApplyTemplateAsync.
        /// </summary>
        private readonly ITemplateSceneCore _sceneCore;
        /// <summary>
        /// Turns a downloaded template JSON file into an in-memory scene sized to the target
        /// canvas.
        /// </summary>
        private readonly PolotnoSceneTransformService _transformService;

        /// <summary>
        /// Wires the default scene core and transform service, so callers can construct the service
        /// without dependencies.
        /// </summary>
        public TemplateService()
            : this(new TemplateSceneCore(), new PolotnoSceneTransformService())
        {
        }

        /// <summary>
        /// Lets tests or callers inject their own scene core and transform service. Neither
        /// argument is null-checked here, so a null only fails later inside ApplyTemplateAsync.
        /// </summary>
        public TemplateService(
            ITemplateSceneCore sceneCore,
            PolotnoSceneTransformService transformService)
        {
            _sceneCore = sceneCore;
            _transformService = transformService;
        }

        public async Task<TemplateListResult> GetListAsync(TemplateListQuery query, CancellationToken cancellationToken = default)
        {
            // Cancellation is checked before any network work. It sits outside the try, so it
            // throws straight to the caller.
            cancellationToken.ThrowIfCancellationRequested();
            var node = await ResolveTemplateServerNodeAsync();
            if (node == null)
            {
                NLogHelper.LogWarn(LogModuleType.ScreenDesign, "模版列表：无可用服务器节点");
                return new TemplateListResult { ErrorMessage = "network_error" };
            }

            // Page and page size are clamped to at least 1, so a zero or negative request becomes
            // page 1 with one item. This keeps the paging arithmetic below from producing negative
            // offsets.
            var page = Math.Max(1, query.Page);
            var pageSize = Math.Max(1, query.PageSize);
            // A blank language falls back to the app's current cloud language tag. The same value
            // is later passed to ToModel, so localized fields match the language that was
            // requested.
            var language = string.IsNullOrWhiteSpace(query.Language)
                ? LanguageHelper.GetCurrentCloudLanguageTag()
                : query.Language.Trim();
            // An unspecified status defaults to published.
            var status = string.IsNullOrWhiteSpace(query.Status) ? "published" : query.Status.Trim();
            // When no region is given, the resolved node's Key is used, so results follow the
            // node's region. An empty key leaves regionCode blank, and the parameter is then
            // omitted below.
            var regionCode = string.IsNullOrWhiteSpace(query.RegionCode)
                ? (node.Key ?? string.Empty).Trim()
                : query.RegionCode.Trim();

            // Orientation is passed as given, even when it is null or blank, unlike
            // GetSimilarTemplatesAsync, which only adds it when non-blank.
            var queryParams = new Dictionary<string, object>
            {
                ["page"] = page,
                ["pageSize"] = pageSize,
                ["status"] = status,
                ["language"] = language,
                ["orientation"] = query.Orientation
            };
            // The recommended flag is sent only when true, so false and absent mean the same to
            // the server.
            if (query.Recommended)
                queryParams["recommended"] = true;
            if (!string.IsNullOrWhiteSpace(regionCode))
                queryParams["regionCode"] = regionCode;

            var module = LogModuleType.ScreenDesign;
            NLogHelper.LogInfo(
                module,
                $"模版列表请求 page={page} pageSize={pageSize} status={status} language={language} regionCode={(string.IsNullOrWhiteSpace(regionCode) ? "全部" : regionCode)} orientation={query.Orientation} recommended={(query.Recommended ? "true" : "omit")}");

            try
            {
                var result = await CloudPlatformClient.ForNode(node)
                    .GetAsync<CreatorHubTemplateListData>(
                        "v1/web-backend-service/creatorhub/templates",
                        queryParam: queryParams);

                // A 401 logs the user out and returns IsUnauthorized, so the UI can react to the
                // lost session rather than treat it as a network error.
                if (result.Code == 401)
                {
                    NLogHelper.LogWarn(module, "模版列表：401，触发登出");
                    LogoutAsync();
                    return new TemplateListResult { IsUnauthorized = true, ErrorMessage = "unauthorized" };
                }

                if (!result.IsSuccess || result.Data == null)
                {
                    NLogHelper.LogWarn(module, $"模版列表失败 code={result.Code} message={result.Message}");
                    return new TemplateListResult { ErrorMessage = "network_error" };
                }

                // Items without an Id are dropped, because callers use the Id to fetch details and
                // apply a template.
                var rawDtos = result.Data.ResolveItems();
                var items = rawDtos
                    .Select(x => x.ToModel(language))
                    .Where(x => !string.IsNullOrWhiteSpace(x.Id))
                    .ToList();

                // When the server returned rows but every mapped item lacks an Id, the page would
                // come back empty. Instead, all raw rows are remapped, and blank Ids get
                // placeholders by position. For example, three rows with no Id become idx-0, idx-1
                // and idx-2, while rows that do map an Id keep it.
                if (items.Count == 0 && rawDtos.Count > 0)
                {
                    NLogHelper.LogWarn(module, $"模版列表有 {rawDtos.Count} 条原始数据但 Id 为空，检查 DTO 字段映射");
                    items = rawDtos.Select((x, i) => { var m = x.ToModel(language); if (string.IsNullOrWhiteSpace(m.Id)) m.Id = $"idx-{i}"; return m; }).ToList();
                }

                var apiTotal = result.Data.Total;
                // An empty page is logged with the server's published count, which helps tell a
                // filter mismatch such as orientation apart from an empty catalogue.
                if (items.Count == 0 && result.Data.Stats != null)
                {
                    NLogHelper.LogWarn(module,
                        $"模版列表为空 total={apiTotal} stats.published={result.Data.Stats.Published} " +
                        $"orientation={query.Orientation}");
                }

                // Paging rule: with a server total, more pages exist while the rows loaded so far
                // are below it. For example, page 3 with size 20 and 20 items gives 60 loaded, and
                // a total of 65 means HasMore is true. Without a total (0 or less), a full page is
                // taken to mean more may follow.
                var loadedSoFar = (page - 1) * pageSize + items.Count;
                var hasMore = apiTotal > 0
                    ? loadedSoFar < apiTotal
                    : items.Count >= pageSize;
                NLogHelper.LogInfo(module, $"模版列表成功 count={items.Count} total={apiTotal} loaded={loadedSoFar} hasMore={hasMore}");

                // Total falls back to this page's count when the server reports no positive total.
                return new TemplateListResult
                {
                    Items = items,
                    Total = apiTotal > 0 ? apiTotal : items.Count,
                    HasMore = hasMore
                };
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(module, "模版列表异常", ex);
                return new TemplateListResult { ErrorMessage = "network_error" };
            }
        }

        public async Task<TemplateDetailResult> GetTemplateDetailAsync(
            string templateId,
            CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A blank id is rejected before any node lookup or request.
            if (string.IsNullOrWhiteSpace(templateId))
            {
                return new TemplateDetailResult { ErrorMessage = "invalid_id" };
            }

            var node = await ResolveTemplateServerNodeAsync();
            if (node == null)
            {
                return new TemplateDetailResult { ErrorMessage = "network_error" };
            }

            var language = LanguageHelper.GetCurrentCloudLanguageTag();
            // The trimmed id is appended directly to the path without URL encoding.
            var path = "v1/web-backend-service/creatorhub/templates/" + templateId.Trim();
            var query = new Dictionary<string, object> { ["language"] = language };

            NLogHelper.LogInfo(LogModuleType.ScreenDesign, "模版详情请求 id=" + templateId + " language=" + language);

            try
            {
                var result = await CloudPlatformClient.ForNode(node)
                    .GetAsync<CreatorHubTemplateDetailData>(
                        path,
                        queryParam: query);

                if (result.Code == 401)
                {
                    NLogHelper.LogWarn(LogModuleType.ScreenDesign, "模版详情：401，触发登出");
                    LogoutAsync();
                    return new TemplateDetailResult { IsUnauthorized = true, ErrorMessage = "unauthorized" };
                }

                // A 404 is checked before the generic success test, so a missing template reports
                // not_found rather than network_error.
                if (result.Code == 404)
                {
                    return new TemplateDetailResult { ErrorMessage = "not_found" };
                }

                if (!result.IsSuccess || result.Data == null)
                {
                    NLogHelper.LogWarn(LogModuleType.ScreenDesign, $"模版详情失败 code={result.Code} message={result.Message}");
                    return new TemplateDetailResult { ErrorMessage = "network_error" };
                }

                // ResolveDetail can yield null even on a successful response, and that case is
                // reported separately as empty_detail.
                var dto = result.Data.ResolveDetail();
                if (dto == null)
                {
                    return new TemplateDetailResult { ErrorMessage = "empty_detail" };
                }

                var detail = dto.ToDetailModel(language);
                // If the payload has no Id, the requested id is filled in, so later steps and logs
                // always have one.
                if (string.IsNullOrWhiteSpace(detail.Id))
                {
                    detail.Id = templateId.Trim();
                }

                // A detail without a template file URL is still returned alongside the
                // missing_template_file code. Callers can display it, but ApplyTemplateAsync
                // cannot download it.
                if (string.IsNullOrWhiteSpace(detail.TemplateFileUrl))
                {
                    NLogHelper.LogWarn(LogModuleType.ScreenDesign, "模版详情无 templateFiles URL id=" + detail.Id);
                    return new TemplateDetailResult { Detail = detail, ErrorMessage = "missing_template_file" };
                }

                // Only the URL length is logged, not the URL itself.
                NLogHelper.LogInfo(LogModuleType.ScreenDesign, $"模版详情成功 id={detail.Id} fileUrlLen={detail.TemplateFileUrl.Length}");
                return new TemplateDetailResult { Detail = detail };
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.ScreenDesign, "模版详情异常", ex);
                return new TemplateDetailResult { ErrorMessage = "network_error" };
            }
        }

        /// <summary>
        /// Reuses the list result shape for recommendations tied to one template. It applies the
        /// same clamping, 401 handling and HasMore rule as GetListAsync, but has no placeholder-Id
        /// fallback, so rows without an Id are simply dropped.
        /// </summary>
        public async Task<TemplateListResult> GetSimilarTemplatesAsync(
            string templateId,
            int page,
            int pageSize,
            string? orientation,
            CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (string.IsNullOrWhiteSpace(templateId))
            {
                return new TemplateListResult { ErrorMessage = "invalid_id" };
            }

            var node = await ResolveTemplateServerNodeAsync();
            if (node == null)
            {
                return new TemplateListResult { ErrorMessage = "network_error" };
            }

            var safePage = Math.Max(1, page);
            var safePageSize = Math.Max(1, pageSize);
            var language = LanguageHelper.GetCurrentCloudLanguageTag();
            var path = "v1/web-backend-service/creatorhub/recommend/" + templateId.Trim();
            var query = new Dictionary<string, object>
            {
                ["page"] = safePage,
                ["pageSize"] = safePageSize,
                ["language"] = language
            };
            // Orientation is sent only when non-blank and is trimmed first.
            if (!string.IsNullOrWhiteSpace(orientation))
            {
                query["orientation"] = orientation.Trim();
            }

            NLogHelper.LogInfo(
                LogModuleType.ScreenDesign,
                $"模版相似推荐请求 id={templateId} page={safePage} " +
                $"pageSize={safePageSize} orientation={orientation} language={language}");

            try
            {
                var result = await CloudPlatformClient.ForNode(node)
                    .GetAsync<CreatorHubTemplateListData>(
                        path,
                        queryParam: query);

                if (result.Code == 401)
                {
                    NLogHelper.LogWarn(LogModuleType.ScreenDesign, "模版相似推荐：401，触发登出");
                    LogoutAsync();
                    return new TemplateListResult { IsUnauthorized = true, ErrorMessage = "unauthorized" };
                }

                if (!result.IsSuccess || result.Data == null)
                {
                    NLogHelper.LogWarn(LogModuleType.ScreenDesign, $"模版相似推荐失败 code={result.Code} message={result.Message}");
                    return new TemplateListResult { ErrorMessage = "network_error" };
                }

                var items = result.Data.ResolveItems()
                    .Select(x => x.ToModel(language))
                    .Where(x => !string.IsNullOrWhiteSpace(x.Id))
                    .ToList();

                var apiTotal = result.Data.Total;
                // Worked the same way as the main list. For example, page 1, size 10 and 10 items
                // with no server total gives HasMore true, because the page is full.
                var loadedSoFar = (safePage - 1) * safePageSize + items.Count;
                var hasMore = apiTotal > 0
                    ? loadedSoFar < apiTotal
                    : items.Count >= safePageSize;
                NLogHelper.LogInfo(
                    LogModuleType.ScreenDesign,
                    $"模版相似推荐成功 id={templateId} count={items.Count} hasMore={hasMore}");

                return new TemplateListResult
                {
                    Items = items,
                    Total = apiTotal > 0 ? apiTotal : items.Count,
                    HasMore = hasMore
                };
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.ScreenDesign, "模版相似推荐异常", ex);
                return new TemplateListResult { ErrorMessage = "network_error" };
            }
        }

        /// <summary>
        /// Validation failures return Fail codes instead of throwing. The scene index must address
        /// an existing entry in playList.SceneItems, and both canvas sides must be positive.
        /// Cancellation is not checked until the detail fetch.
        /// </summary>
        public async Task<TemplateApplyResult> ApplyTemplateAsync(
            string templateId,
            PlayListData playList,
            int sceneIndex,
            int canvasWidth,
            int canvasHeight,
            IProgress<TemplateApplyProgress>? progress = null,
            CancellationToken cancellationToken = default)
        {
            if (playList == null)
            {
                return TemplateApplyResult.Fail("playlist_null");
            }

            if (canvasWidth <= 0 || canvasHeight <= 0)
            {
                return TemplateApplyResult.Fail("invalid_canvas");
            }

            if (sceneIndex < 0 || sceneIndex >= playList.SceneItems.Count)
            {
                return TemplateApplyResult.Fail("invalid_scene_index");
            }

            var totalSw = Stopwatch.StartNew();
            NLogHelper.LogInfo(LogModuleType.ScreenDesign,
                $"模版应用开始 id={templateId} sceneIndex={sceneIndex} " +
                $"canvas={canvasWidth}x{canvasHeight}");

            try
            {
                // Progress bands: 5 before the detail fetch, 35 once the JSON is read, 35 to 85
                // during import, 90 before replacement, 95 before saving and 100 when done. The
                // download itself receives the same progress reporter.
                progress?.Report(new TemplateApplyProgress(5, string.Empty));
                var detailResult = await GetTemplateDetailAsync(templateId, cancellationToken).ConfigureAwait(false);
                // The detail step's error code is passed through, so the caller sees not_found,
                // unauthorized or missing_template_file directly.
                if (!detailResult.IsSuccess || detailResult.Detail == null)
                {
                    NLogHelper.LogWarn(LogModuleType.ScreenDesign, $"模版应用：详情失败 id={templateId} err={detailResult.ErrorMessage}");
                    return TemplateApplyResult.Fail(detailResult.ErrorMessage ?? "detail_failed");
                }

                // Fetches the template JSON into a local file, or reuses one, as the method name
                // states. Either a false Success or an empty LocalPath counts as failure.
                var downloadOutcome = await TemplateJsonDownloader
                    .DownloadOrReuseAsync(detailResult.Detail.TemplateFileUrl, progress, cancellationToken)
                    .ConfigureAwait(false);

                if (downloadOutcome.Success == false || string.IsNullOrWhiteSpace(downloadOutcome.LocalPath))
                {
                    return TemplateApplyResult.Fail(downloadOutcome.ErrorCode ?? "download_failed");
                }

                cancellationToken.ThrowIfCancellationRequested();

                // The raw text is kept so it can be returned with a successful result.
                string? rawJson = null;
                // A read failure gets its own code, read_json_failed, instead of the outer generic
                // exception code.
                try
                {
                    rawJson = await File.ReadAllTextAsync(downloadOutcome.LocalPath, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    NLogHelper.LogWarn(LogModuleType.ScreenDesign, $"模版应用：读取 JSON 失败 {ex.Message}");
                    return TemplateApplyResult.Fail("read_json_failed");
                }

                progress?.Report(new TemplateApplyProgress(35, string.Empty));

                var fontFolder = CommonFolderHelper.GetTemplateAiFolder("font");
                var imageFolder = CommonFolderHelper.GetTemplateAiFolder("image");

                // Maps the import's 0 to 100 range into the 35 to 85 band. For example, 0 becomes
                // 35, 50 becomes 60 and 100 becomes 85, and the clamp guards values outside 0 to
                // 100. Progress<T> posts to the synchronization context captured here, so it is
                // built on the calling thread.
                var importProgress = new Progress<PolotnoTransformProgress>(p =>
                {
                    var mapped = 35 + (int)Math.Round(p.Percent * 0.5);
                    progress?.Report(new TemplateApplyProgress(Math.Clamp(mapped, 35, 85), string.Empty));
                });

                // The scene is built in memory only and is neither persisted nor registered in the
                // media library, because it is stored through the playlist save below. Any failed
                // font or media download aborts the import. Fonts and images are cached in the
                // template-AI folders.
                var importOptions = new ImportSceneFromJsonOptions
                {
                    OutputWidth = canvasWidth,
                    OutputHeight = canvasHeight,
                    Persist = false,
                    RegisterToMediaLibrary = false,
                    FailOnDownloadError = true,
                    FontCacheDirectory = fontFolder,
                    MediaCacheDirectory = imageFolder,
                    CancellationToken = cancellationToken,
                    Progress = importProgress
                };

                var importResult = await _transformService
                    .ImportSceneFromJsonAsync(downloadOutcome.LocalPath, importOptions)
                    .ConfigureAwait(false);

                // A result marked successful but carrying no scene is also treated as failure. The
                // error code takes precedence over the message, which takes precedence over
                // import_failed.
                if (!importResult.Success || importResult.Value?.Scene == null)
                {
                    var warn = importResult.Warnings.Count > 0
                        ? string.Join(" | ", importResult.Warnings)
                        : "(no warnings)";
                    NLogHelper.LogWarn(
                        LogModuleType.ScreenDesign,
                        $"模版应用：Import 失败 id={templateId} code={importResult.ErrorCode} " +
                        $"msg={importResult.ErrorMessage} warnings={warn}");
                    return TemplateApplyResult.Fail(importResult.ErrorCode
                        ?? importResult.ErrorMessage
                        ?? "import_failed");
                }

                // Warnings from a successful import are logged under the TemplateAi module and
                // also returned to the caller.
                if (importResult.Warnings.Count > 0)
                {
                    NLogHelper.LogInfo(
                        LogModuleType.TemplateAi,
                        $"模版应用 Import 警告 id={templateId}: {string.Join("; ", importResult.Warnings)}");
                }

                progress?.Report(new TemplateApplyProgress(90, string.Empty));
                // Replacement must happen before UpdatePlayList, because the save persists the
                // playlist object passed in here. The call also asks for child templates to be
                // converted.
                if (!_sceneCore.ReplacePageContent(playList, sceneIndex, importResult.Value!.Scene, convertChildTemplates: true))
                {
                    return TemplateApplyResult.Fail("replace_failed");
                }

                progress?.Report(new TemplateApplyProgress(95, string.Empty));
                // Saving goes through the shared PlayListService singleton. A false return is
                // reported as save_failed.
                var saveOk = NormalSingleton<global::BLL.Program.PlayListService>.Instance.UpdatePlayList(playList);
                if (!saveOk)
                {
                    NLogHelper.LogWarn(LogModuleType.ScreenDesign, $"模版应用：UpdatePlayList 失败 id={templateId}");
                    return TemplateApplyResult.Fail("save_failed");
                }

                progress?.Report(new TemplateApplyProgress(100, string.Empty));

                totalSw.Stop();
                NLogHelper.LogInfo(
                    LogModuleType.ScreenDesign,
                    $"模版应用成功 id={templateId} sceneIndex={sceneIndex} elapsedMs={totalSw.ElapsedMilliseconds}");

                return TemplateApplyResult.Ok(rawJson, importResult.Warnings);
            }
            catch (OperationCanceledException)
            {
                NLogHelper.LogInfo(LogModuleType.ScreenDesign, $"模版应用已取消 id={templateId}");
                throw;
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.ScreenDesign, $"模版应用异常 id={templateId}", ex);
                return TemplateApplyResult.Fail("exception");
            }
        }

        /// <summary>
        /// Picks the node for template requests. It first tries the cached current node if it has a
        /// platform host, then the node resolved for the cn key and app language. If that fails, it
        /// takes the first address with a host from the language-matched list (English for
        /// non-Chinese apps, otherwise Chinese), then from the Chinese list, then from the English
        /// list. As a final fallback it builds a fixed cn node. Every path returns a node.
        /// </summary>
        private async Task<ServerNode?> ResolveTemplateServerNodeAsync()
        {
            var cached = await GetCurrentServerNodeAsync();
            // A cached node without a PlatformHost is skipped, because requests need the host.
            if (cached != null && !string.IsNullOrWhiteSpace(cached.PlatformHost))
                return cached;

            var node = await GetServerAddress();
            var appLang = Config.CommonAppConfig.AppCurrentLanguage;
            var resolved = ResolveCurrentServerNode(node, "cn", appLang);
            if (resolved == null)
            {
                var vn = node.CalranoConfig;
                // Only zh_cn and zh_hk count as Chinese here. Every other language prefers the
                // English address list.
                if (appLang != Config.LanguageType.zh_cn &&
                    appLang != Config.LanguageType.zh_hk)
                {
                    resolved = vn?.EnAddress?.FirstOrDefault(n => !string.IsNullOrWhiteSpace(n.PlatformHost));
                }
                else
                {
                    resolved = vn?.ZhAddress?.FirstOrDefault(n => !string.IsNullOrWhiteSpace(n.PlatformHost));
                }

                // Runs only when the preferred list had no usable entry, so the opposite list is
                // still searched before falling back.
                resolved ??= vn?.ZhAddress?.FirstOrDefault(n => !string.IsNullOrWhiteSpace(n.PlatformHost))
                    ?? vn?.EnAddress?.FirstOrDefault(n => !string.IsNullOrWhiteSpace(n.PlatformHost));
            }

            if (resolved != null)
                return resolved;

            // Last resort, a fixed node with key cn. GetListAsync would then send regionCode cn
            // unless the query sets one.
            return new ServerNode { Key = "cn", Node = "cn.cloud.example", PlatformHost = "https://cn.cloud.example" };
        }
    }
}
