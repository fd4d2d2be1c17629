using Brireria.Base.Network.Http.Sse;
using Brireria.Bll.Impl.AiBeautify;
using Brireria.Bll.Interface.AiBeautify;
using Brireria.Core.AiBeautify.Api;
using Brireria.Core.AiBeautify.Asset;
using Brireria.Core.AiBeautify.Model;
using Brireria.Core.AiBeautify.Repository;
using Brireria.Core.AiCommon.Api;
using Brireria.Core.AiCommon.Slot;
using CloudPlatform.Standin;
using Config;
using Config.Cloud;
using Config.Models;
using Program.Tests.AiBeautify;
using Program.Tests.DB;

namespace Program.Tests.Bll.AiBeautify
{
    /// <summary>
    /// The AI beautify services joined as the program joins them (its composition is not in the build):
    /// a temp database at version 11, a temp asset root, the cloud stand-in reached through the
    /// program's cloud transport with a signed-in token, SSE on the node's apis route, and an OSS
    /// upload that puts the file on the stand-in's object store.
    /// </summary>
    internal sealed class AiBeautifyRig : IDisposable
    {
        /// <summary>
        /// One HttpClient shared by every rig, used only for the OSS PUT.
        /// </summary>
        private static readonly HttpClient Http = new();
        /// <summary>
        /// Owns the temp app data folder that holds the database; disposed with the rig.
        /// </summary>
        private readonly TempAppData _appData = new();

        public CloudPlatformStandin Cloud { get; } = new();
        /// <summary>
        /// A Guid in the folder name gives each rig its own asset files.
        /// </summary>
        public string Root { get; } = Path.Combine(Path.GetTempPath(), "aibeautify-bll-" + Guid.NewGuid().ToString("N"));
        public AiBeautifyPageRepository Repo { get; }
        public AiBeautifyPageMemoryCache Cache { get; } = new();
        public AiBeautifyAssetStore Store { get; }
        public AiCommonGateway Gateway { get; }
        public AiCommonTaskSlot Slot { get; } = new();
        public AiBeautifyTaskExecutor Executor { get; }
        public AiBeautifyPageQueryService Query { get; }
        public AiBeautifyPageCommandService Commands { get; }
        public List<AiBeautifyTaskProgressEvent> Events { get; } = new();

        public AiBeautifyRig()
        {
            Repo = new AiBeautifyPageRepository(TempAppData.NewDbAtVersion11(_appData));
            Store = new AiBeautifyAssetStore(Root);
            var token = new UserTokenModel { AccessToken = Cloud.AccessToken };
            token.UpdateExpiresDate(3600);
            // The signed-in user lives in static CommonAppConfig; Dispose resets it to an empty
            // CloudUserInfo.
            CommonAppConfig.UpdateCurrentUserInfo(new CloudUserInfo { UserToken = token }, false);

            Gateway = new AiCommonGateway((method, path, json, ct) => AiBeautifyCloudApisTransport.InvokeAsync(Cloud.BaseUrl, "", method, path, json, ct));
            var sse = new SseClient();
            // The waiter reads SSE from the beautify history route with the signed-in token and
            // uses a 50 ms poll interval.
            var waiter = new AiCommonHistoryWaiter(Gateway,
                (hid, ct) => sse.ReadEventsAsync(CloudGatewayUrlBuilder.BuildPlatformApisUrl(Cloud.BaseUrl, $"v1/web-backend-service/aigc/beautify/{hid}/sse"),
                    new Dictionary<string, string> { ["authorization"] = Cloud.AccessToken }, ct),
                pollInterval: TimeSpan.FromMilliseconds(50));
            var converter = new AiBeautifySubmitConverter(new AiCommonOssUploader(UploadAsync));
            var localizer = new AiBeautifyResourceLocalizer(Store, new FakeFontRegistrar(), new AiBeautifyHtmlDocumentProcessor());
            Executor = new AiBeautifyTaskExecutor(Repo, Cache, Gateway, waiter, converter, Store, localizer, Slot);
            // The lock here pairs with the one in Terminal.
            Executor.ProgressChanged += e => { lock (Events) Events.Add(e); };
            Query = new AiBeautifyPageQueryService(Repo, Cache, Store);
            Commands = new AiBeautifyPageCommandService(Repo, Cache, Store);
        }

        private async Task<string> UploadAsync(string localPath, CancellationToken ct)
        {
            var url = Cloud.BaseUrl + "oss/" + Guid.NewGuid().ToString("N") + Path.GetExtension(localPath);
            using var response = await Http.PutAsync(url, new StringContent(await File.ReadAllTextAsync(localPath, ct)), ct);
            return response.IsSuccessStatusCode ? url : null;
        }

        /// <summary>A local file holding the given text.</summary>
        public string LocalFile(string name, string text)
        {
            // All files share one src folder under Root, so reusing a name overwrites the earlier
            // file.
            Directory.CreateDirectory(Path.Combine(Root, "src"));
            var path = Path.Combine(Root, "src", name);
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// Requests always use a 1920 by 1080 canvas and the "auto" style.
        /// </summary>
        public static AiBeautifySubmitRequest Request(string pl, string page, params AiBeautifySubmitNode[] nodes) => new()
        {
            PlayListUuid = pl,
            PageUuid = page,
            CanvasWidth = 1920,
            CanvasHeight = 1080,
            Nodes = nodes,
            StyleId = "auto",
        };

        public static AiBeautifySubmitNode Text(string text) => new() { Kind = "text", Text = text, X = 10, Y = 20, Width = 300, Height = 40, FontSize = 32 };

        /// <summary>
        /// The file holds "bytes of &lt;name&gt;", which tests compare against the uploaded and
        /// localized copies.
        /// </summary>
        public AiBeautifySubmitNode Image(string name) => new() { Kind = "image", LocalPath = LocalFile(name, "bytes of " + name), Width = 1920, Height = 1080 };

        /// <summary>A page row as the executor leaves it.</summary>
        public void Row(string pl, string page, BeautifyStatus status, string taskId = null, string md5 = null, int canRevert = 1,
            AiPageFeatureKind kind = AiPageFeatureKind.Beautify, AiNotifyState notify = AiNotifyState.None) =>
            Repo.Upsert(new AiBeautifyPageEntity
            {
                PlayListUuid = pl, PageUuid = page, Kind = kind, BeautifyStatus = status, TaskId = taskId,
                PageImageMd5 = md5, CanRevertToOriginal = canRevert, AiNotifyState = notify,
            });

        public AiBeautifyTaskProgressEvent[] Terminal()
        {
            lock (Events)
                return Events.Where(e => e.Kind is AiBeautifyTaskProgressKind.Ready or AiBeautifyTaskProgressKind.Failed or AiBeautifyTaskProgressKind.Cancelled).ToArray();
        }

        public void Dispose()
        {
            CommonAppConfig.UpdateCurrentUserInfo(new CloudUserInfo(), false);
            Cloud.Dispose();
            _appData.Dispose();
            // An IOException while deleting the asset root is ignored.
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }
}
