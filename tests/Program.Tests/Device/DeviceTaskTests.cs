using System.Reflection;
using Brireria.Base.DB.DAL.DapperData;
using Brireria.Base.Utils.Models;
using brireria.Core.Device;
using brireria.Core.Device.Control.Publish;
using brireria.Core.Device.Model.Constant;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;
using brireria.Core.Device.Model.Publish;
using brireria.Core.Device.Model.Publish.Enum;
using Brireria.Core.Device.Control.TbPublicSdk;
using Brireria.Core.Device.Model.JTTraffic;
using Brireria.Core.Device.Model.TbPublicSdk;
using Brireria.Core.TaskCenter;
using Brireria.Core.TaskCenter.Models.Entity;
using Device.Standin;
using Newtonsoft.Json;
using Program.Tests.DB;
using Xunit;
using DownLoadLogTask = Brireria.Core.Device.DownLoadLog.DownLoadLog;

namespace Program.Tests.Device
{
    [Collection(LocalDbCollection.Name)]
    public class DeviceTaskTests : IDisposable
    {
        private readonly DeviceDb _db = new();
        private readonly DeviceStandin _device = new();
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "devicetask-" + Guid.NewGuid().ToString("N"));

        public DeviceTaskTests() => Directory.CreateDirectory(_folder);

        public void Dispose()
        {
            _device.Dispose();
            _db.Dispose();
            Directory.Delete(_folder, true);
        }

        [Fact]
        public async Task ThePublicSdkServerIsStartedStoppedAndRead()
        {
            var device = _device.Model("SN-SDK");
            var core = TbPublicSdkCoreFactory.Create();

            // The config arguments are host, port, timeout in milliseconds and the encryption
            // flag. Each of these is read back below.
            var started = await core.StartAsync(device, new TbPublicSdkConfig("10.0.0.9", 9000, 2500, true), CancellationToken.None);
            Assert.Equal(("10.0.0.9", 9000, 2500L), (started.Data.Host, started.Data.Port, started.Data.Timeout));
            var read = await core.GetAsync(device, CancellationToken.None);
            Assert.Equal(("10.0.0.9", true), (read.Data.Host, read.Data.IsEncrypt));
            // a stopped server is no longer read
            Assert.True((await core.StopAsync(device, CancellationToken.None)).IsSuccess);
            // Once the server is stopped, reading it fails.
            Assert.False((await core.GetAsync(device, CancellationToken.None)).IsSuccess);

            // the start request waits config.Timeout milliseconds
            _device.Map("PUT", "/terminal/core/v1/server/start/reverse", r => { Thread.Sleep(1500); return DeviceResponse.Ok(new { }); });
            // The handler sleeps 1500 ms and the timeout is 200 ms. The start gives up first and
            // reports SDK_LOGIN_FAIL_NETWORK_ERROR.
            var late = await core.StartAsync(device, new TbPublicSdkConfig("10.0.0.9", 9000, 200, false), CancellationToken.None);
            Assert.Equal((int)ErrorCode.SDK_LOGIN_FAIL_NETWORK_ERROR, late.Code);
        }

        [Fact]
        public async Task AJtProgramIsPublishedAfterItsMediaWithAnUploadRetry()
        {
            var media = Path.Combine(_folder, "clip.mp4");
            File.WriteAllBytes(media, new byte[4096]);
            // Counts every upload request. The handler fails requests 1 and 2 with 500 and accepts
            // request 3.
            var uploads = 0;
            // the device fails the first two uploads
            _device.Map("PUT", DeviceStandin.UploadPath, r => ++uploads < 3 ? DeviceResponse.Json(500, new { }) : DeviceResponse.Ok(new { filePath = "/sdcard/x" }));
            var device = _device.Model("SN-PUB");
            device.SFConfig = new SupportedFunctionConfig { ConfigInfo = new() { Traffic = new() } };
            var done = new TaskCompletionSource<ResultData<string>>();
            var progress = new List<double>();

            new DeviceControlRepositories(device).PublishRepository.Publish((_, p) => { lock (progress) progress.Add(p); }, r => done.TrySetResult(r),
                new List<FileDetailInfo>
                {
                    new(FileType.MEDIA, new brireria.Core.Device.Model.Publish.FileInfo(media, "md5", 4096, "")),
                    new(FileType.MEDIA, new brireria.Core.Device.Model.Publish.FileInfo(media, "md5", 4096, "")),
                },
                new JtPublishRequest(5, "[program]", false));

            var result = await done.Task.WaitAsync(TimeSpan.FromSeconds(20));
            Assert.True(result.IsSuccess);
            // the duplicate file is sent once; the failed tries do not count twice
            Assert.Equal(3, uploads);
            // With an empty name given, the media goes up under its local file name into the media
            // folder. This target path has no leading slash.
            Assert.Equal("?targetDir=sdcard%2fnova%2fviplex_terminal%2fmedia&fileName=clip.mp4", _device.RequestsTo(DeviceStandin.UploadPath).Last().Query);
            Assert.Equal(100, progress.Max());
            // Only the first byte of each frame's TrafficData is compared, in the order the frames
            // were sent.
            var frames = _device.RequestsTo("/terminal/core/v1/traffic/tcp").Select(r => JsonConvert.DeserializeObject<JTData>(r.Body)!.TrafficData[0]);
            Assert.Equal(new byte[] { 0x11, 0xF8, 0x1B }, frames);
        }

        [Fact]
        public async Task ASecondJtPublishOnTheSameRepositoryRunsWithItsOwnProgress()
        {
            var media = Path.Combine(_folder, "again.mp4");
            File.WriteAllBytes(media, new byte[4096]);
            var device = _device.Model("SN-PUB2");
            device.SFConfig = new SupportedFunctionConfig { ConfigInfo = new() { Traffic = new() } };
            var repository = new DeviceControlRepositories(device).PublishRepository;

            // The same repository publishes twice. The second run must also finish and report 100,
            // so the first run must leave nothing that blocks or skews it.
            for (var run = 0; run < 2; run++)
            {
                // Each run gets its own completion source and progress list, so its results are
                // judged alone.
                var done = new TaskCompletionSource<ResultData<string>>();
                var progress = new List<double>();
                repository.Publish((_, p) => { lock (progress) progress.Add(p); }, r => done.TrySetResult(r),
                    new List<FileDetailInfo> { new(FileType.MEDIA, new brireria.Core.Device.Model.Publish.FileInfo(media, "md5", 4096, "")) },
                    new JtPublishRequest(5, "[program]", false));

                Assert.True((await done.Task.WaitAsync(TimeSpan.FromSeconds(20))).IsSuccess);
                Assert.Equal(100, progress.Max());
            }
        }

        [Fact]
        public void ASystemLogIsPackedOnTheDeviceThenDownloaded()
        {
            _device.LoggedIn("SN-LOG", name: "Screen");

            // the task center the download reads from is the one on this test's database
            typeof(DataAccessBase<TaskCenterEntity>).GetField("_dbPath", BindingFlags.NonPublic | BindingFlags.Instance)!
                .SetValue(NormalSingleton<TaskCenterDB>.Instance, _db.DbPath);
            // The task content asks for the system log to be saved into the test folder. It is
            // stored as JSON in TaskContent.
            var content = new DownLoadLogTask.DownloadModel { DownloadType = DownLoadLogTask.DownloadType.SystemLog, FileFolder = _folder };
            Assert.True(new TaskCenterDB().AddTask(new CustomTask
            {
                TaskId = "log-1", TaskType = TaskType.Download, DeviceSn = "SN-LOG", TaskContent = JsonConvert.SerializeObject(content), TaskTime = DateTime.Now
            }));
            var statuses = new List<CustomTaskStatus>();
            ResultData<string> finished = null;

            // The results are checked right after this call, with no wait, so the download has
            // finished by the time it returns. Status changes go to the list and the final result
            // to finished.
            var ok = new DownLoadLogTask().DownLoadingLogNew("log-1", "SN-LOG", new CancellationTokenSource(), (s, _) => statuses.Add(s), r => finished = r);

            Assert.True(ok);
            Assert.Equal(_device.Files["/sdcard/logs/system.zip"], File.ReadAllBytes(Path.Combine(_folder, "system.zip")));
            Assert.True(finished.IsSuccess);
            Assert.Contains(CustomTaskStatus.Running, statuses);
            Assert.Contains(CustomTaskStatus.Transfer, statuses);
            // After the download, the stored task content records the file name it was saved
            // under.
            Assert.Equal("system.zip", JsonConvert.DeserializeObject<DownLoadLogTask.DownloadModel>(new TaskCenterDB().QueryTaskByGuid("log-1").TaskContent).FileName);
            // An unknown task id returns false, even with null callbacks.
            Assert.False(new DownLoadLogTask().DownLoadingLogNew("no-such-task", "SN-LOG", new CancellationTokenSource(), null, null));
        }
    }
}
