/*
 * Tests ProgramImportFromDeviceTaskManager end to end. A DeviceStandin serves the import lookup
 * and the program's files, a DeviceDb holds the local records, and each test saves a waiting
 * PlayListData record before queuing a task for it. Run registers a handler for that task, queues
 * it and waits for the first status other than Importing, so it returns once the task has
 * succeeded, failed or been cancelled. The manager is a process-wide singleton, so handlers are
 * removed after each run; the class shares the local database collection.
 */
using System.Text;
using Base.MessageCenter;
using brireria.Core.Device;
using Brireria.Base.Utils.Models;
using Brireria.Core.Program;
using Brireria.Core.Program.DbAccess.Media;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.ProgramImport;
using Brireria.Core.ProgramImport.Model;
using Config;
using Device.Standin;
using Newtonsoft.Json;
using Program.Tests.Device;
using Xunit;
using static Program.Tests.ProgramImport.ImportSamples;

namespace Program.Tests.ProgramImport
{
    /// <summary>
    /// Programs imported from a device (the stand-in on 127.0.0.1) by ProgramImportFromDeviceTaskManager into
    /// their local program record.
    /// </summary>
    [Collection(Program.Tests.DB.LocalDbCollection.Name)]
    public class DeviceImportTests : IDisposable
    {
        private const string Sn = "SN-IMPORT";
        private const string ProgramImportPath = "/terminal/core/v1/program/import";
        /// <summary>
        /// The lookup answers with a file path in this folder, and the program's JSON, thumbnail
        /// and picture are placed there.
        /// </summary>
        private const string Folder = "/sdcard/program/7/";

        private readonly DeviceDb _db = new();
        private readonly DeviceStandin _device = new(Sn);

        public DeviceImportTests()
        {
            // The device is logged in under Sn, the serial number that every task names.
            _device.LoggedIn(Sn, name: "Screen");
        }

        public void Dispose()
        {
            _device.Dispose();
            _db.Dispose();
        }

        /// <summary>
        /// One instance exists for the whole process; tasks and handlers added to it outlive a test
        /// unless they are removed.
        /// </summary>
        private static ProgramImportFromDeviceTaskManager Manager => NormalSingleton<ProgramImportFromDeviceTaskManager>.Instance;

        /// <summary>The program as published on the device: its JSON, a thumbnail and a picture in one folder.</summary>
        private void PutProgramOnDevice(bool withPicture = true)
        {
            // One scene with thumbnail th1.jpg and one window at 0%, 0% sized 50% by 100%, holding
            // a PICTURE widget for aa11.jpg.
            var program = Playlist("device-uuid", Scene("th1.jpg", Container("window", Layout("0%", "0%", "50%", "100%"), Widget("PICTURE", "aa11.jpg"))));
            _device.Files[Folder + "playlist0.json"] = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(program));
            _device.Files[Folder + "th1.jpg"] = new byte[] { 9, 9 };
            if (withPicture)
            {
                _device.Files[Folder + "aa11.jpg"] = new byte[] { 1, 2, 3 };
            }
            // Every id gets the playlist path here; tests that need other answers map the lookup
            // again.
            _device.Map("GET", ProgramImportPath, _ => DeviceResponse.Ok(new { filePath = Folder + "playlist0.json" }));
        }

        /// <summary>The local record the import fills, saved as waiting, and its task.</summary>
        private static ProgramImportFromDeviceTask NewTask(string uuid, string programId = "7")
        {
            var record = new PlayListData { Uuid = uuid, Name = "Imported", ImportBySn = Sn, ProgramId = programId, ImportTaskStatus = 1, DesktopCreatetime = DateTime.Now };
            // The import writes into this existing record, so it has to be saved before the task
            // is queued.
            Assert.True(PlayListManager.Instance.AddPlayList(record));
            return new ProgramImportFromDeviceTask(Sn, uuid, record, programId);
        }

        private static async Task<ProgramImportFromDeviceTask> Run(ProgramImportFromDeviceTask task)
        {
            // RunContinuationsAsynchronously keeps the awaiting test code off the thread that
            // raises the task event.
            var ended = new TaskCompletionSource<ProgramImportFromDeviceTask>(TaskCreationOptions.RunContinuationsAsynchronously);
            EventHandler<ProgramImportFromDeviceTask> handler = (_, t) =>
            {
                if (t.Status != ProgramImportFromDeviceTaskStatus.Importing)
                {
                    ended.TrySetResult(t);
                }
            };
            // The handler is registered before AddTask, so no status change can be missed.
            Manager.AddTaskEventHandler(task.TaskId, handler);
            Manager.AddTask(task);
            try
            {
                // Thirty seconds bounds a stuck import; WaitAsync throws TimeoutException when the
                // limit is reached.
                return await ended.Task.WaitAsync(TimeSpan.FromSeconds(30));
            }
            finally
            {
                Manager.RemoveTaskEventHandler(task.TaskId, handler);
            }
        }

        [Fact]
        public async Task ProgramIsImportedFromTheDeviceIntoItsLocalRecord()
        {
            PutProgramOnDevice();
            var refreshed = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);
            EventHandler<MessageEventArgs> onRefresh = (_, e) =>
            {
                // Only the refresh for this record completes the wait.
                if ("local-1".Equals(e.Data))
                {
                    refreshed.TrySetResult(e.Data);
                }
            };
            MessageCenter.Instance.Subscribe("PlayListRefresh", onRefresh);
            var task = NewTask("local-1");

            try
            {
                await Run(task);
                // The refresh is published just after the task reports its end.
                await refreshed.Task.WaitAsync(TimeSpan.FromSeconds(10));
            }
            finally
            {
                MessageCenter.Instance.Unsubscribe("PlayListRefresh", onRefresh);
            }

            // A successful import ends with no fail code and progress 100.
            Assert.Equal((ProgramImportFromDeviceTaskStatus.ImportSuccess, ProgramImportFromDeviceFailCode.None, 100), (task.Status, task.FailCode, task.Progress));
            // A finished task stays in the manager and can still be found by its uuid.
            Assert.Same(task, Manager.FindTask("local-1"));
            // The lookup was called exactly once, with the task's program id 7 as its id value.
            Assert.Equal("7", _device.RequestsTo(ProgramImportPath).Single().QueryValue("id"));
            var media = CommonFolderHelper.GetMediaPath("aa11.jpg");
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(media));
            Assert.Equal(new byte[] { 9, 9 }, File.ReadAllBytes(CommonFolderHelper.GetThumbnailPath("th1.jpg", "local-1")));

            // The local record keeps its identity and takes the device's content, normalised, with the import done.
            var saved = PlayListManager.Instance.QueryPlayList("local-1");
            // The record keeps its name "Imported", takes width 1920.0, and shows 0 for both
            // status and fail code.
            Assert.Equal(("Imported", 1920.0, 0, 0), (saved.Name, saved.Width, saved.ImportTaskStatus, saved.ImportTaskFailCode));
            var container = Assert.Single(Assert.Single(saved.SceneItems).Page.WidgetContainers);
            // The percentages become pixels: 50% of 1920 is 960, and 100% of the height gives
            // 1080.
            Assert.Equal(("960", "1080"), (container.Layout.width, container.Layout.height));
            // The widget points to the downloaded media path and gets a Duration of 5000.
            Assert.Equal((media, 5000L), (container.Contents.Widgets[0].OriginalDataSource, container.Contents.Widgets[0].Duration));
            // The picture is also recorded once in the media store.
            Assert.Single(new MediaStoreDataAccess().Select(x => x.FilePath == media));
        }

        [Fact]
        public async Task AFailedImportIsKeptWithItsCodeAndARetryCompletesIt()
        {
            // Without aa11.jpg on the device, the media download fails.
            PutProgramOnDevice(withPicture: false);
            var task = NewTask("local-2");

            await Run(task);

            Assert.Equal((ProgramImportFromDeviceTaskStatus.ImportFailed, ProgramImportFromDeviceFailCode.DownloadMediaFail), (task.Status, task.FailCode));
            var saved = PlayListManager.Instance.QueryPlayList("local-2");
            // Both the status and the fail code stored on the record are 3, and no scenes were
            // written.
            Assert.Equal((3, 3), (saved.ImportTaskStatus, saved.ImportTaskFailCode));
            Assert.Empty(saved.SceneItems);

            // Retry as the edit page does: out of the manager, reset, queued again.
            _device.Files[Folder + "aa11.jpg"] = new byte[] { 1, 2, 3 };
            Manager.RemoveTask(task);
            // Reset puts the status back to Wait and progress to 0, so the same task object can
            // run again.
            task.Reset();
            Assert.Equal((ProgramImportFromDeviceTaskStatus.Wait, 0), (task.Status, task.Progress));
            await Run(task);

            Assert.Equal((ProgramImportFromDeviceTaskStatus.ImportSuccess, ProgramImportFromDeviceFailCode.None), (task.Status, task.FailCode));
            // After the retry the record's status is 0, the same as after a first-time success.
            Assert.Equal(0, PlayListManager.Instance.QueryPlayList("local-2").ImportTaskStatus);
        }

        [Fact]
        public async Task DeviceAnswersThatStopAnImportGiveTheirFailCodes()
        {
            // Each program id selects one device answer; any other id gets NotFound.
            _device.Map("GET", ProgramImportPath, r => r.QueryValue("id") switch
            {
                "empty" => DeviceResponse.Ok(new { filePath = "" }),
                "gone" => DeviceResponse.Ok(new { filePath = Folder + "missing.json" }),
                "bad" => DeviceResponse.Ok(new { filePath = Folder + "bad.json" }),
                _ => DeviceResponse.NotFound(),
            });
            // bad.json exists on the device but does not hold JSON.
            _device.Files[Folder + "bad.json"] = Encoding.UTF8.GetBytes("not json");

            var codes = new List<ProgramImportFromDeviceFailCode>();
            foreach (var id in new[] { "unknown", "empty", "gone", "bad" })
            {
                // Each id gets its own record and task and runs to its end before the next one
                // starts.
                var task = await Run(NewTask("local-" + id, id));
                Assert.Equal(ProgramImportFromDeviceTaskStatus.ImportFailed, task.Status);
                codes.Add(task.FailCode);
            }

            // Trace: NotFound gives GetProgramFail, an empty path gives ProtocolError, a missing
            // file gives DownloadJsonFail, and unreadable JSON gives ProtocolError.
            Assert.Equal(new[]
            {
                ProgramImportFromDeviceFailCode.GetProgramFail,
                ProgramImportFromDeviceFailCode.ProtocolError,
                ProgramImportFromDeviceFailCode.DownloadJsonFail,
                ProgramImportFromDeviceFailCode.ProtocolError,
            }, codes);
        }

        [Fact]
        public async Task CancellingStopsTheRunningImportAndDropsAWaitingOne()
        {
            PutProgramOnDevice();
            using var gate = new ManualResetEventSlim();
            var asked = new ManualResetEventSlim();
            // The lookup signals that it was asked, then blocks for up to 30 seconds on the gate,
            // holding the running import at its first request.
            _device.Map("GET", ProgramImportPath, _ =>
            {
                asked.Set();
                gate.Wait(TimeSpan.FromSeconds(30));
                return DeviceResponse.Ok(new { filePath = Folder + "playlist0.json" });
            });
            var running = NewTask("local-run");
            var waiting = NewTask("local-wait");
            var runEnded = Run(running);
            // Waiting on asked makes sure the first task is importing before the second is queued,
            // so the second stays waiting behind it.
            Assert.True(asked.Wait(TimeSpan.FromSeconds(30)));
            var waitEnded = Run(waiting);

            // Cancelling a waiting task takes effect at once: its status has changed by the time
            // the call returns.
            Manager.CancelTask(waiting);
            Assert.Equal((ProgramImportFromDeviceTaskStatus.ImportCancel, ProgramImportFromDeviceFailCode.TaskInterrupt), (waiting.Status, waiting.FailCode));
            Manager.CancelTask(running);
            // The gate is released after the cancel, so the blocked lookup returns and the running
            // import finds itself cancelled.
            gate.Set();
            await runEnded;
            await waitEnded;

            Assert.Equal((ProgramImportFromDeviceTaskStatus.ImportCancel, ProgramImportFromDeviceFailCode.TaskInterrupt), (running.Status, running.FailCode));
            // Only the running import asked the device; nothing of it was kept.
            Assert.Single(_device.RequestsTo(ProgramImportPath));
            // The cancelled import downloaded no media.
            Assert.False(File.Exists(CommonFolderHelper.GetMediaPath("aa11.jpg")));
            // The record keeps status 1, the value it was saved with.
            Assert.Equal(1, PlayListManager.Instance.QueryPlayList("local-run").ImportTaskStatus);
        }
    }
}
