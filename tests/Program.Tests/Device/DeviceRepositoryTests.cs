using brireria.Core.Device;
using brireria.Core.Device.Control.CommonModel.CommonEnum;
using brireria.Core.Device.Control.ScreenStatus.Model;
using brireria.Core.Device.Control.VideoSource.Model;
using brireria.Core.Device.Control.DisplayEcho.Model;
using brireria.Core.Device.Model.Constant;
using brireria.Core.Device.Model.Protocol;
using brireria.Core.Device.Model.Publish;
using brireria.Core.Device.Model.Publish.Enum;
using Brireria.Core.Device.Control.ScreenConfig.Model;
using Brireria.Core.Device.Control.ServerConfig;
using Brireria.Core.Device.Control.ServerConfig.Model;
using Brireria.Core.Device.Control.Tools.Model;
using Brireria.Core.Device.Program.Model;
using CloudPlatform.Standin;
using Device.Standin;
using Xunit;
using static Program.Tests.Device.StandinDevice;
using FileInfo = brireria.Core.Device.Model.Publish.FileInfo;

namespace Program.Tests.Device
{
    public class DeviceRepositoryTests : IDisposable
    {
        private readonly DeviceStandin _gateway = new("SN-REPO") { Token = "tok-9" };
        private readonly DeviceControlRepositories _repositories;
        /// <summary>
        /// A new GUID for each test instance keeps parallel runs from sharing a folder.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "devicerepo-" + Guid.NewGuid().ToString("N"));

        public DeviceRepositoryTests()
        {
            // All repositories are bound to the device model the gateway builds for "SN-REPO", so
            // their requests land on this gateway.
            _repositories = new DeviceControlRepositories(_gateway.Model("SN-REPO"));
            Directory.CreateDirectory(_folder);
        }

        public void Dispose()
        {
            _gateway.Dispose();
            // The recursive delete removes whatever files a test wrote into the folder.
            Directory.Delete(_folder, true);
        }

        [Fact]
        public async Task ScreenStateIsReadAndTheLayoutIsSentWithItsLoadCheck()
        {
            _gateway.Store("/terminal/core/v1/screen/status", "{\"status\":\"CLOSE\"}");
            // The PUT handler returns a fixed overload answer with errorCode 2 and one port entry.
            // The test then checks that these numbers pass through unchanged into OverLoadInfo.
            _gateway.Map("PUT", "/terminal/core/v1/screen/config", _ => DeviceResponse.Raw(200,
                "{\"errorCode\":2,\"portsLoadInfo\":[{\"portIndex\":0,\"portMaxLoad\":650000,\"loadRate\":1.2}]}"));
            var status = _repositories.ScreenStatusRepository;
            var screen = _repositories.ScreenControlRepository;

            Assert.Equal("CLOSE", (await Call<ScreenStatusData>(status.GetScreenState)).Data.Status);
            // The mode is sent and read back as TIMING.
            var mode = await Call<ScreenStatusMode>(cb => status.SetModel(new ScreenStatusMode { AdjustModel = AdjustModel.TIMING }, cb));
            Assert.Equal(AdjustModel.TIMING, mode.Data.AdjustModel);
            // The enum goes over the wire as its name, "TIMING", not as a number.
            Assert.Equal("TIMING", (string)_gateway.RequestsTo("/terminal/core/v1/screen/status/mode").Single().Json()["adjustModel"]);

            var config = new ScreenConfigInfo { IsCheckPortLoad = true };
            config.ScreenAttributes.Add(new ScreenInfo { XCount = 2, YCount = 1, ScanInfos = { new ScanBoardInfo { PortIndex = 0, Width = 128, XInPort = 1 } } });
            // With IsCheckPortLoad set, the reply to the layout is a port-load report instead of
            // an empty result.
            var load = await Call<OverLoadInfo>(cb => screen.SetScreenConfigInfo(config, cb));

            Assert.Equal((2, 650000, 1.2f), (load.Data.ErrorCode, load.Data.portsLoadInfo[0].PortMaxLoad, load.Data.portsLoadInfo[0].LoadRate));
            var sent = _gateway.RequestsTo("/terminal/core/v1/screen/config").Single();
            Assert.Equal(("PUT", "tok-9"), (sent.Method, sent.Token));
            Assert.True((bool)sent.Json()["isCheckPortLoad"]);
            Assert.Equal(1, (int)sent.Json()["screenAttributes"][0]["scanInfos"][0]["xInPort"]);
            // a refused request comes back as the gateway's status code
            Assert.Equal(404, (await Call<ScreenSize>(screen.GetRealScreenResolution)).Code);
        }

        [Fact]
        public void SyncPlayAndThePlayerVersionAreReadSynchronously()
        {
            // Both paths are stored up front, because the two calls below are synchronous and
            // return ResultData directly.
            _gateway.Store("/terminal/core/v1/play/sync", "{\"enable\":true}");
            _gateway.Store("/terminal/core/v1/play/version", "{\"value\":\"V2.0\"}");
            var play = _repositories.PlayRepository;

            Assert.True(play.GetSyncPlay().Data.enable);
            Assert.Equal("V2.0", play.GetPlayVersion().Data.Value);
        }

        [Fact]
        public void ACloudServerBindGetsItsTokenFromTheServerThenBindsTheDevice()
        {
            using var cloud = new CloudPlatformStandin();
            var baseUrl = cloud.BaseUrl;
            cloud.Map("POST", "v1/player/token", r => (string)Newtonsoft.Json.Linq.JToken.Parse(r.Body)["password"] == "pw"
                ? CloudResponse.Ok(new { token = "cloud-tok" }) : CloudResponse.Json(401, new { }));
            cloud.Map("GET", "v1/player/exist", _ => CloudResponse.Ok(new { status = new[] { 1 } }));
            // The bind handler echoes the request's "data" field back. So the token and player
            // list in bound.Data show what the repository sent under "data".
            _gateway.Map("POST", "/terminal/core/v1/server/calrano/bind", r => DeviceResponse.Raw(200, r.Json()["data"].ToString()));
            var server = _repositories.ServerConfigRepository;

            // GetPlayerToken returns the token string from the cloud response as Data.
            Assert.Equal("cloud-tok", server.GetPlayerToken(baseUrl, new GetPlayerInfo("user", "pw", 2)).Data);
            Assert.Equal(IServerConfigRepository.RequestFail_PwdFail, server.GetPlayerToken(baseUrl, new GetPlayerInfo("user", "bad", 2)).Code);
            var exist = server.GetPlayerExist(baseUrl, "Hall A", "cloud-tok");
            Assert.Equal(IServerConfigRepository.RequestFail_PlayerNameExsit, exist.Data.Status[0]);
            var query = cloud.Requests.Single(r => r.Path == "v1/player/exist");
            // The player name travels in the query string, where form encoding turns its space
            // into '+', so the test turns it back. The token travels in a "token" header.
            Assert.Equal(("Hall A", "cloud-tok"), (query.Query["name"].Replace('+', ' '), query.Header("token")));

            var bound = server.BindServer(new MessData
            {
                baseUrl = baseUrl,
                data = new MessData.PlayerListData { token = "cloud-tok", playerList = { new MessData.PlayerData { name = "Hall A", identifier = "id##Hall+A" } } }
            });
            Assert.Equal(("cloud-tok", "Hall A"), (bound.Data.token, bound.Data.playerList.Single().name));
            // no server at the address: a network error, not a password error
            Assert.Equal((int)ErrorCode.SDK_LOGIN_FAIL_NETWORK_ERROR,
                server.GetPlayerToken($"http://127.0.0.1:{Network.LocalHttpServer.FreePort()}", new GetPlayerInfo("user", "pw", 2)).Code);
        }

        [Fact]
        public async Task AScreenshotIsTakenOnTheDeviceThenReadBack()
        {
            // A screenshot takes two steps: the POST returns a path on the device, and the image
            // bytes are then read from that path. Files supplies those bytes here.
            _gateway.Map("POST", "/terminal/core/v1/screenshot", _ => DeviceResponse.Ok(new { path = "/sdcard/shot/1.jpg" }));
            _gateway.Files["/sdcard/shot/1.jpg"] = new byte[] { 0xFF, 0xD8, 0x01 };
            var echo = _repositories.DisplayEchoRepository;

            var bytes = await echo.GetScreenShotV2(new ScreenShotRequestData(960, 540, "jpg"), CancellationToken.None);

            // The bytes come back exactly as stored.
            Assert.Equal(new byte[] { 0xFF, 0xD8, 0x01 }, bytes);
            var request = _gateway.RequestsTo("/terminal/core/v1/screenshot").Single().Json();
            Assert.Equal((960, 540, "jpg"), ((int)request["width"], (int)request["height"], (string)request["suffix"]));
            // a screenshot the device refuses, or one whose file is missing, gives no image
            _gateway.Map("POST", "/terminal/core/v1/screenshot", _ => DeviceResponse.Ok(new { path = "/sdcard/shot/gone.jpg" }));
            // The POST succeeds, but no file exists at the returned path, so the result is null.
            Assert.Null(await echo.GetScreenShotV2(new ScreenShotRequestData(960, 540, "jpg"), CancellationToken.None));
            _gateway.Map("POST", "/terminal/core/v1/screenshot", _ => DeviceResponse.Json(500, new { }));
            // A 500 from the screenshot POST also gives null and not an exception.
            Assert.Null(await echo.GetScreenShotV2(new ScreenShotRequestData(960, 540, "jpg"), CancellationToken.None));
        }

        [Fact]
        public async Task TheHdmiConfigIsWrittenBackWithTheItemsItWasReadWith()
        {
            // A stored HDMI config with three fields. Only isScale is changed before it is written
            // back.
            _gateway.Store("/terminal/core/v1/video/hdmi", "{\"videoSource\":1,\"isScale\":true,\"edidMode\":3}");
            var video = _repositories.VideoSourceRepository;

            var config = (await Call<VideoSourceConfigData>(video.GetHDMIConfig)).Data;
            config.IsScale = false;
            await Call<VideoSourceConfigData>(cb => video.SetHDMIConfig(config, cb));

            var written = _gateway.RequestsTo("/terminal/core/v1/video/hdmi").Single(r => r.Method == "PUT").Json();
            // videoSource and edidMode go out with the values that were read. This shows the whole
            // object is written back, not only the changed field.
            Assert.Equal((1, false, 3), ((int)written["videoSource"], (bool)written["isScale"], (int)written["edidMode"]));
            var all = (await Call<AllVideoSourceInfo>(video.GetALLVideoSourceInfo)).Data;
            // The current source is found by matching SourceNum to CurrentSource.
            Assert.Equal("Player", all.VideoSourceList.Single(x => x.SourceNum == all.CurrentSource).Name);
            // The zoom value sent, here -1, comes back as Data.
            Assert.Equal(-1, (await Call<int>(cb => video.SetVideoZoom(-1, cb))).Data);
        }

        [Fact]
        public async Task DeviceProgramsAreListedWithTheCallersQueryAndDeletedByIdentifier()
        {
            // a device's own programs of kinds a publish does not make
            _gateway.Map("GET", "/terminal/core/v1/program/list", _ => DeviceResponse.Raw(200,
                "{\"programInfos\":[{\"id\":\"p1\",\"identifier\":\"id-1\",\"name\":\"Menu\",\"statusCode\":1,\"source\":4,\"programType\":\"schedule\"," +
                "\"thumbnailUrl\":\"/thumb/1.png\",\"programBaseInfo\":{\"uuid\":\"u1\",\"width\":1920,\"height\":1080,\"size\":2048,\"duration\":15000,\"isSchedule\":true}}," +
                "{\"name\":\"7\",\"programType\":\"partialUpdate\"}]}"));
            // The first listed program is complete. The second has only a name "7" and a type, so
            // its programBaseInfo must parse to null and not fail the list.
            var programs = _repositories.DeviceProgramRepository;

            var list = await Call<DevicePlayListData>(cb => programs.GetDeviceProgramList(cb, new Dictionary<string, string> { ["page"] = "2", ["programType"] = "all" }));

            // The caller's query dictionary is appended to the path in insertion order.
            Assert.Equal("?page=2&programType=all", _gateway.RequestsTo("/terminal/core/v1/program/list").Single().Query);
            var first = list.Data.programInfos[0];
            // The programType strings "schedule" and "partialUpdate" parse into enum values, and
            // duration and size parse as long.
            Assert.Equal((DeviceProgramType.Schedule, 4, 15000L, 2048L), (first.programType, first.source, first.programBaseInfo.duration, first.programBaseInfo.size));
            Assert.Equal((DeviceProgramType.PartialUpdate, null), (list.Data.programInfos[1].programType, list.Data.programInfos[1].programBaseInfo));

            var delete = new SolutionListData { Solutions = { new SolutionData { name = "Menu", identifier = "id-1" } }, PartialUpdates = { 7 } };
            Assert.True((await Call<object>(cb => programs.Delete(delete, cb))).IsSuccess);
            var body = _gateway.RequestsTo("/terminal/core/v1/program/delete").Single().Json();
            Assert.Equal(("id-1", 7), ((string)body["solutions"][0]["identifier"], (int)body["partialUpdates"][0]));
        }

        [Fact]
        public async Task InstalledAppsAreListedAndOneIsStartedByPackageName()
        {
            // The gateway's InstalledApps maps a package name to whether it is running, so false
            // must read back as SoftwareStatus.NotRunning.
            _gateway.InstalledApps["com.example.player"] = false;
            var tools = _repositories.ToolsRepository;

            var app = (await Call<InstalledAppInfoList>(tools.GetInstalledSoftwareInfo)).Data.AppInfos.Single();
            Assert.Equal(("com.example.player", SoftwareStatus.NotRunning), (app.Label, app.Status));
            // The package name read from the list is the one sent to the run endpoint.
            Assert.True((await Call<object>(cb => tools.RunSoftware(new RunSoftwareRequest { PackageName = app.PackageName }, cb))).IsSuccess);
            Assert.Equal("com.example.player", (string)_gateway.RequestsTo("/terminal/core/v1/tools/app/run").Single().Json()["packageName"]);

            // The 485 value sent comes back as Data.
            var serial = await Call<Serial485Model>(cb => tools.SetSerial485StateInfo(new Serial485Model { Value = Serial485Model.SERIAL_485_DISABLE }, cb));
            Assert.Equal(Serial485Model.SERIAL_485_DISABLE, serial.Data.Value);
        }

        [Fact]
        public async Task TheOtaUpgradeStateIsPolledFromTheDevice()
        {
            var ota = _repositories.OtaUpgradeRespository;
            // With nothing stored for the state path, the first poll fails.
            Assert.False((await Call<Brireria.Core.Device.Model.Upgrade.OtaUpgradeState>(ota.GetUpgradeState)).IsSuccess);

            _gateway.Store("/terminal/core/v1/upgrade/ota/state", "{}");
            Assert.True((await Call<Brireria.Core.Device.Model.Upgrade.OtaUpgradeState>(ota.GetUpgradeState)).IsSuccess);
            // Both polls reach the device, so the failed first poll was not served again from
            // memory.
            Assert.Equal(2, _gateway.RequestsTo("/terminal/core/v1/upgrade/ota/state").Length);
        }

        [Fact]
        public async Task ALanProgramIsPublishedAfterItsFilesAreUploaded()
        {
            // The plan JSON and a 2048-byte media file are written to the test folder, because
            // uploads read the real files.
            var plan = Path.Combine(_folder, "planlist.json");
            var media = Path.Combine(_folder, "clip.mp4");
            File.WriteAllText(plan, "{}");
            File.WriteAllBytes(media, new byte[2048]);
            // The third entry repeats the second file and name, to check that duplicates are sent
            // only once.
            var files = new List<FileDetailInfo>
            {
                new(FileType.JSON, new FileInfo(plan, "m0", 2)),
                new(FileType.MEDIA, new FileInfo(media, "m1", 2048, "m1.mp4")),
                new(FileType.MEDIA, new FileInfo(media, "m1", 2048, "m1.mp4")),
            };
            // Publish reports through callbacks. The completion source turns the final one into
            // something to await.
            var done = new TaskCompletionSource<ResultData<string>>();
            var progress = new List<double>();

            // Progress may be reported from other threads, so the list is locked while adding.
            _repositories.PublishRepository.Publish((s, p) => { lock (progress) progress.Add(p); }, r => done.TrySetResult(r), files,
                new PublishRequest(new programInfoData { uuid = "u-1", programName = "Menu", width = 1920, height = 1080 }) { SolutionType = SolutionType.DISCOVER });

            // The 20-second cap makes a publish that never calls back fail the test instead of
            // hanging it.
            Assert.True((await done.Task.WaitAsync(TimeSpan.FromSeconds(20))).IsSuccess);
            // the duplicate file is uploaded once, media under its given name
            Assert.Equal(new[] { "fileName=planlist.json", "fileName=m1.mp4" },
                _gateway.RequestsTo("/terminal/tools/v1/file/uploadUseBinary").Select(r => r.Query.Split('&').Last()));
            // The LAN upload target starts with a slash and is URL-encoded with lowercase %2f.
            Assert.StartsWith("?targetDir=%2fsdcard%2fnova%2fviplex_terminal%2fprogram", _gateway.RequestsTo("/terminal/tools/v1/file/uploadUseBinary")[0].Query);
            // The largest progress value reported must reach 100.
            Assert.Equal(100, progress.Max());
            // The publish command is checked after the uploads. It carries the program uuid,
            // SolutionType as its name, and one typed file entry for each distinct file.
            var command = _gateway.RequestsTo("/terminal/core/v1/program/publish").Single().Json();
            Assert.Equal(("u-1", "DISCOVER"), ((string)command["programInfo"]["uuid"], (string)command["solutionType"]));
            Assert.Equal(new[] { "JSON", "MEDIA" }, command["files"].Select(f => (string)f["type"]));
        }
    }
}
