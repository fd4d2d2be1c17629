using System.IO.Compression;
using System.Reflection;
using System.Text;
using Brireria.Base.DB.DAL.DapperData;
using Brireria.Base.Utils.Models;
using Brireria.Bll.Program;
using brireria.Core.Device;
using brireria.Core.Device.Model.Device;
using Brireria.Core.TaskCenter;
using Brireria.Core.TaskCenter.Models.Entity;
using Brireria.UI.Toolsmenu.Download;
using Brireria.UI.Toolsmenu.ViewModel;
using Config;
using Device.Standin;
using Newtonsoft.Json;
using Program.Tests.DB;
using Program.Tests.Device;
using Xunit;
using static Program.Tests.Device.StandinDevice;
using DownLoadLogTask = Brireria.Core.Device.DownLoadLog.DownLoadLog;

namespace Program.Tests.UIToolsmenu
{
    /// <summary>
    /// Log downloads queued from the debug tools run through the download center's executor, against the
    /// device stand-in (the task manager's queue itself dispatches to WPF and is not run here).
    /// </summary>
    [Collection(LocalDbCollection.Name)]
    public class LogDownloadTests : IDisposable
    {
        /// <summary>
        /// Temporary database whose path the task-center singleton is pointed at.
        /// </summary>
        private readonly DeviceDb _db = new();
        private readonly DeviceStandin _device = new();
        /// <summary>
        /// A unique destination folder for downloaded files; Dispose deletes it recursively.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "toolslog-" + Guid.NewGuid().ToString("N"));

        public LogDownloadTests()
        {
            Directory.CreateDirectory(_folder);
            // Overwrites the private _dbPath of the TaskCenterDB singleton so its task records go
            // to this test's database.
            typeof(DataAccessBase<TaskCenterEntity>).GetField("_dbPath", BindingFlags.NonPublic | BindingFlags.Instance)!
                .SetValue(NormalSingleton<TaskCenterDB>.Instance, _db.DbPath);
        }

        public void Dispose()
        {
            _device.Dispose();
            _db.Dispose();
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// Collects every (status, progress, reason) update for one task and returns once the task
        /// completes or fails; waiting fails with a timeout after 30 seconds.
        /// </summary>
        private static async Task<List<(CustomTaskStatus Status, int Progress, string Reason)>> Run(CustomTask task, Action<TaskMetadata> whileRunning = null)
        {
            // The task is stored first, so the executor works on a task that exists in the
            // database.
            Assert.True(new TaskCenterDB().AddTask(task));
            var updates = new List<(CustomTaskStatus, int, string)>();
            var finished = new TaskCompletionSource<bool>();
            var metadata = new TaskMetadata(task);
            // ExecuteAsync is not awaited; the end of the task is detected through its updates
            // instead.
            new LogDownloadTaskExecutor().ExecuteAsync(metadata, update =>
            {
                // Locked because the updates may arrive on other threads while this list is being
                // filled.
                lock (updates) updates.Add(update);
                if (update.Status is CustomTaskStatus.Completed or CustomTaskStatus.Failed)
                {
                    // TrySetResult tolerates several final updates without throwing.
                    finished.TrySetResult(true);
                }
            });
            // Lets a test act on the running task, for example to cancel it, after the executor
            // has started.
            whileRunning?.Invoke(metadata);
            await finished.Task.WaitAsync(TimeSpan.FromSeconds(30));
            return updates;
        }

        /// <summary>
        /// A 4G log task for device SN-4G, with the download model serialized into its content.
        /// </summary>
        private CustomTask FourGTask(DownLoadLogTask.DownloadModel content) => new()
        {
            TaskId = Guid.NewGuid().ToString(), TaskType = TaskType.DynamicTime, DeviceSn = "SN-4G", TaskTime = DateTime.Now,
            TaskContent = JsonConvert.SerializeObject(content),
        };

        [Fact]
        public async Task ASystemLogTaskBuiltByTheDebugToolsIsDownloadedFromTheDevice()
        {
            // Built by the same static helper the debug tools use; the device is logged in under
            // the name "Screen".
            var task = DebugToolsViewModel.BuildLogDownloadTask(_device.LoggedIn("SN-LOG", name: "Screen"), _folder, DownLoadLogTask.DownloadType.SystemLog, "System log");

            var updates = await Run(task);

            // The builder fills in type, serial number and device name.
            Assert.Equal((TaskType.Download, "SN-LOG", "Screen"), (task.TaskType, task.DeviceSn, task.DeviceName));
            Assert.Equal(CustomTaskStatus.Completed, updates.Last().Status);
            // The file saved as system.zip holds exactly the bytes the device serves at
            // /sdcard/logs/system.zip.
            Assert.Equal(_device.Files["/sdcard/logs/system.zip"], File.ReadAllBytes(Path.Combine(_folder, "system.zip")));
        }

        [Fact]
        public async Task TheProgramProtocolOfAJtDevicesPartialUpdateIsDownloaded()
        {
            _device.AnswerAsJt();
            var device = _device.LoggedIn("SN-PROTOCOL");
            // a partial update the traffic platform sent the device
            Assert.True((await Call<bool>(cb => new DeviceControlRepositories(device).JTRepository.SendPartialUpdate(3, Encoding.UTF8.GetBytes("[update]"), cb))).Data);

            // what the debug tools resolve, then the task they queue (OnProgramProtocolDownLoadCommand)
            var context = await ProgramProtocolPlaybackResolver.ResolveAsync(device);
            var task = new CustomTask
            {
                TaskId = Guid.NewGuid().ToString(), TaskType = TaskType.Single, TaskTime = DateTime.Now, DeviceSn = "SN-PROTOCOL", TaskStatus = CustomTaskStatus.InitStatus,
                TaskContent = JsonConvert.SerializeObject(new DownLoadLogTask.DownloadModel { DownloadType = DownLoadLogTask.DownloadType.ProgramProtocol, FileFolder = _folder, FileName = "", Identifier = context.Identifier }),
            };

            // This device has only a partial update, no full program.
            Assert.True(context.IsPartialUpdateOnly);
            Assert.Equal(CustomTaskStatus.Completed, (await Run(task)).Last().Status);
            using var zip = ZipFile.OpenRead(Path.Combine(_folder, "protocol.zip"));
            // The entry carries the number passed with the partial update and holds its exact
            // content.
            using var reader = new StreamReader(zip.GetEntry("3")!.Open());
            Assert.Equal("[update]", reader.ReadToEnd());
        }

        [Fact]
        public async Task ThePcLogTaskZipsTheLocalLogFolderKeepingAnEarlierExportInside()
        {
            // A log file in the app's log folder, which the PC-log task zips.
            File.WriteAllText(Path.Combine(CommonFolderHelper.LogFilesFolder, "a.log"), "a");
            // the task the PC-log button queues (DebugToolsViewModel.OnViplexLogDownLoadCommand)
            var now = DateTime.Now;
            // Named from the app-data folder name and the task time formatted as yyyyMMddHHmmss.
            var zipName = $"{CommonAppConfig.DefaultAppDataFolderName}_{now:yyyyMMddHHmmss}.zip";
            // A file with the same name already sits in the destination before the task runs.
            File.WriteAllText(Path.Combine(_folder, zipName), "earlier export");
            var task = new CustomTask
            {
                TaskId = Guid.NewGuid().ToString(), TaskType = TaskType.Single, TaskTime = now, DeviceSn = "SN-PC", TaskStatus = CustomTaskStatus.InitStatus,
                TaskContent = JsonConvert.SerializeObject(new DownLoadLogTask.DownloadModel { DownloadType = DownLoadLogTask.DownloadType.ViplexLog, FileFolder = _folder, FileName = zipName }),
            };

            Assert.Equal(CustomTaskStatus.Completed, (await Run(task)).Last().Status);

            using var zip = ZipFile.OpenRead(Path.Combine(_folder, zipName));
            // Entry separators are normalized so the path check does not depend on how the archive
            // stored them.
            var names = zip.Entries.Select(e => e.FullName.Replace('\\', '/')).ToList();
            // The log folder's content sits under LogFiles/.
            Assert.Contains("LogFiles/a.log", names);
            using var reader = new StreamReader(zip.GetEntry(zipName)!.Open());
            // The earlier export was kept inside the new zip under its own name instead of being
            // lost.
            Assert.Equal("earlier export", reader.ReadToEnd());
        }

        [Fact]
        public async Task EndingA4GRecordingStopsItOnTheDeviceThenDownloadsTheLog()
        {
            _device.LoggedIn("SN-4G");
            var task = FourGTask(new DownLoadLogTask.DownloadModel
            {
                DownloadType = DownLoadLogTask.DownloadType.FourGLog, FileFolder = _folder, Duration = 5,
                RecordingAlreadyStarted = true, RecordingStartedAt = DateTime.Now.ToString("o"),
            });

            // the user ends the five-minute recording at once
            var updates = await Run(task, running => running.CtsCancel());

            // Cancelling through the task's metadata ends the recording early, and the task still
            // completes.
            Assert.Equal(CustomTaskStatus.Completed, updates.Last().Status);
            Assert.Contains(updates, u => u.Status == CustomTaskStatus.CommandSent);
            // Exactly one request reached the 4G log endpoint, with operation 1 in its body.
            Assert.Equal(1, (int)_device.RequestsTo(DeviceStandin.FourGLogPath).Single().Json()["operation"]);
            // The downloaded file matches the device's /sdcard/logs/fourg.zip byte for byte.
            Assert.Equal(_device.Files["/sdcard/logs/fourg.zip"], File.ReadAllBytes(Path.Combine(_folder, "fourg.zip")));
        }

        [Fact]
        public async Task TasksThatCannotRunFail()
        {
            // content that is not a download model
            var broken = new CustomTask { TaskId = "broken", TaskType = TaskType.Download, DeviceSn = "SN-X", TaskTime = DateTime.Now, TaskContent = "null" };
            // The content "null" deserializes to no download model at all, and the task fails.
            Assert.Equal(CustomTaskStatus.Failed, (await Run(broken)).Last().Status);

            // a self-check report of a device that is not in the list
            var unknown = DebugToolsViewModel.BuildLogDownloadTask(_device.Model("SN-GONE"), _folder, DownLoadLogTask.DownloadType.SelfCheckReport, "Self-check report");
            // SN-GONE is only a model and was never logged in, so its self-check report cannot be
            // fetched.
            Assert.Equal(CustomTaskStatus.Failed, (await Run(unknown)).Last().Status);

            // the device refuses to end the 4G recording
            _device.LoggedIn("SN-4G");
            // The device answers 500 with "busy" when asked to end the recording.
            _device.Map("PUT", DeviceStandin.FourGLogPath, _ => DeviceResponse.Json(500, new { message = "busy" }));
            var refused = await Run(FourGTask(new DownLoadLogTask.DownloadModel { DownloadType = DownLoadLogTask.DownloadType.FourGLog, FileFolder = _folder }));
            Assert.Equal(CustomTaskStatus.Failed, refused.Last().Status);
            // The failure stops the task before any download starts.
            Assert.DoesNotContain(refused, u => u.Status == CustomTaskStatus.Downloading);
        }
    }
}
