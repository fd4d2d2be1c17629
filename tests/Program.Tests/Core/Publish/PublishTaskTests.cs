/*
 * Runs the publish executors end to end against DeviceStandin and a per-test database, then
 * inspects the files the device received and the publish command it was sent. The constructor sets
 * TaskCenterDB's private _dbPath by reflection, so rows written by Stored are the ones that
 * executors and retries read. A program gets its page thumbnails from Saved, is stored as a task
 * row, is wrapped in TaskMetadata and is run by Execute, which gathers the reports until Completed
 * or Failed. Further tests call Publish.PublishPlaylist directly, cancel runs, use a device
 * without page-duration support, get a refused publish, and shrink pictures with OverspecManager.
 */
using System.Reflection;
using Brireria.Base.DB.DAL.DapperData;
using Brireria.Base.Utils.Helper;
using Brireria.Bll.Impl.AiBeautify;
using Brireria.Core.Program;
using Brireria.Core.Program.DbAccess.DataAccess;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.Entity;
using Brireria.Core.Program.Overspec;
using Brireria.Core.Program.Publish;
using Brireria.Core.TaskCenter;
using Brireria.Core.TaskCenter.Models.Entity;
using Brireria.UI.Program.AiBeautify;
using brireria.Core.Device;
using brireria.Core.Device.Model.Device;
using Device.Standin;
using Newtonsoft.Json.Linq;
using Program.Tests.DB;
using Program.Tests.Device;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;
using static Program.Tests.Core.Convert.ProgramSamples;

namespace Program.Tests.Core.Publish
{
    /// <summary>
    /// A playlist or schedule published to a device as a task-center task, run by its executor against
    /// the LED-controller stand-in. Queuing (Publish.StartPublish → PublichTaskManager.AddTask) hands the
    /// task to the UI dispatcher (WPF) and does not run here: the tests store the task row as
    /// StartPublish builds it and run the executor on it.
    /// </summary>
    [Collection(LocalDbCollection.Name)]
    public class PublishTaskTests : IDisposable
    {
        /// <summary>
        /// Folder on the device where program files are uploaded; Uploaded reads files from here.
        /// </summary>
        private const string ProgramDir = "/sdcard/nova/viplex_terminal/program/";
        /// <summary>
        /// Device endpoint of the final publish command; tests count and read the requests sent to
        /// it.
        /// </summary>
        private const string PublishCommand = "/terminal/core/v1/program/publish";
        private readonly DeviceDb _db = new();
        private readonly DeviceStandin _device = new("SN-PUBLISH");
        /// <summary>
        /// Temp folder for the generated pictures, deleted in Dispose.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "publish-" + Guid.NewGuid().ToString("N"));

        public PublishTaskTests()
        {
            Directory.CreateDirectory(_dir);
            // the task center reads the rows of this test's database
            typeof(DataAccessBase<TaskCenterEntity>).GetField("_dbPath", BindingFlags.NonPublic | BindingFlags.Instance)!
                .SetValue(TaskCenterDB.Instance, _db.DbPath);
        }

        public void Dispose()
        {
            _device.Dispose();
            _db.Dispose();
            try { Directory.Delete(_dir, true); } catch (IOException) { }
        }

        /// <summary>The stand-in listed in the device list, logged in, with a 1920×1080 screen.</summary>
        private DeviceModel ListedDevice()
        {
            // Signs the device in under its serial and sets a 1920x1080 screen and a 4096 maximum
            // width on the listed model.
            var listed = _device.LoggedIn(_device.Sn);
            (listed.ScreenWidth, listed.ScreenHeight, listed.MaxWidth) = (1920, 1080, 4096);
            return listed;
        }

        private string Png(string name, int width, int height) => Program.Tests.Core.Convert.ProgramSamples.Png(Path.Combine(_dir, name), width, height);

        /// <summary>
        /// The DataSource is the file's MD5 plus its extension, the name under which the device is
        /// expected to hold the media.
        /// </summary>
        private static WidgetData Picture(string path, long duration = 5000) =>
            Program.Tests.Core.Convert.ProgramSamples.Picture(path, FileManager.GetMD5WithFilePath(path) + Path.GetExtension(path), duration);

        /// <summary>The page thumbnails the editor saves with a program (one JPG per scene).</summary>
        private static PlayListData Saved(PlayListData playList)
        {
            // Each file is named after the scene's Uuid with .jpg and placed in the playlist's
            // thumbnail folder.
            foreach (var scene in playList.SceneItems)
            {
                using var image = new Image<Rgba32>(16, 9);
                image.SaveAsJpeg(global::Config.CommonFolderHelper.GetThumbnailPath($"{scene.Uuid}.jpg", playList.Uuid));
            }
            return playList;
        }

        /// <summary>A program as the editor's CreateDefaultPlayList and AddNewPage make it: no page carries a play window.</summary>
        private static PlayListData MadeInTheEditor(string uuid, string name, params WidgetContainerData[] firstPage)
        {
            // Two pages, Page1 and Page2, each 10 s, with OrderNumber 0 and 1 taken from the count
            // at the time of adding; only Page1 receives the given containers, so Page2 stays
            // empty.
            var playList = new PlayListData { ProgramType = ProgramType.Playlist, Uuid = uuid, Name = name, Width = 1920, Height = 1080 };
            foreach (var page in new[] { "Page1", "Page2" })
            {
                playList.SceneItems.Add(new SceneData
                {
                    Name = "Scene", RepeatCount = 1, Page = new PageData { Name = page }, Duration = 10000, Uuid = Guid.NewGuid(), OrderNumber = playList.SceneItems.Count
                });
            }
            foreach (var container in firstPage)
            {
                playList.SceneItems[0].Page.WidgetContainers.Add(container);
            }
            return playList;
        }

        /// <summary>Stores the task row as Publish.StartPublish builds it.</summary>
        private static CustomTask Stored(TaskType type, object model)
        {
            // TaskContent holds the model as JSON, and DeviceSn is the serial of DeviceStandin.
            var task = new CustomTask(null)
            {
                TaskId = Guid.NewGuid().ToString(), TaskType = type, TaskTime = DateTime.Now, DeviceSn = "SN-PUBLISH",
                TaskName = "publish", TaskContent = iJsonConvert.SerializeObject(model)
            };
            // The row must be in the database, because the retry test reads it back by TaskId.
            Assert.True(TaskCenterDB.Instance.AddTask(task));
            return task;
        }

        private static Task<List<(CustomTaskStatus Status, int Progress, string FailedMessage)>> Run(ITaskExecutor executor, TaskType type, object model) =>
            Execute(executor, new TaskMetadata(Stored(type, model)));

        /// <summary>Runs a stored task as the task manager hands it to its executor; returns every report.</summary>
        private static async Task<List<(CustomTaskStatus Status, int Progress, string FailedMessage)>> Execute(ITaskExecutor executor, TaskMetadata task)
        {
            // Reports may come from other threads, so the list is locked on each add and copied
            // under the lock on return.
            var reports = new List<(CustomTaskStatus, int, string)>();
            var done = new TaskCompletionSource();

            // ExecuteAsync is not awaited; the run counts as finished at the first Completed or
            // Failed report, and WaitAsync throws if none comes within 30 s.
            executor.ExecuteAsync(task, report =>
            {
                lock (reports) reports.Add(report);
                if (report.Status is CustomTaskStatus.Completed or CustomTaskStatus.Failed)
                {
                    done.TrySetResult();
                }
            });

            await done.Task.WaitAsync(TimeSpan.FromSeconds(30));
            lock (reports) return reports.ToList();
        }

        /// <summary>
        /// Parses an uploaded program file from the device's stored bytes as UTF-8 JSON.
        /// </summary>
        private JObject Uploaded(string name) => JObject.Parse(System.Text.Encoding.UTF8.GetString(_device.Files[ProgramDir + name]));

        [Fact]
        public async Task APlaylistTaskUploadsItsPlanlistFilesAndMediaThenPublishesOnTheDevice()
        {
            ListedDevice();
            var picture = Png("logo.png", 8, 8);
            var playList = Saved(PlayList("pl-shop", "Shop", Scene("page1", 5000, Container(Layout("0", "0", "1920", "1080"), Picture(picture)))));

            var reports = await Run(new PublishPlayListExecutor(), TaskType.Program, playList);

            Assert.Equal((CustomTaskStatus.Completed, ""), (reports[^1].Status, reports[^1].FailedMessage));
            // The transfer reports climb to 100 overall.
            Assert.Equal(100, reports.Where(r => r.Status == CustomTaskStatus.TransferingFile).Max(r => r.Progress));
            // the device holds the planlist set, each unit as written, and the picture under its md5 name
            var md5Name = FileManager.GetMD5WithFilePath(picture) + ".png";
            Assert.Equal(File.ReadAllBytes(picture), _device.Files[ProgramDir + md5Name]);
            Assert.Equal("Shop", (string)Uploaded("playlist0.json")["name"]);
            // The relation file points its playlist relation at playlist0.json, and planlist.json
            // lists the picture under its MD5 name.
            Assert.Equal("playlist0.json", (string)Uploaded("playSolutionRelation.json")
                .SelectToken("relations[0].scheduleConstraints[0].playlistRelations[0].playlistSource"));
            Assert.Equal(md5Name, (string)Uploaded("planlist.json").SelectToken("resources[0].fileName"));
            // then the publish command names the program and lists what was sent
            var command = _device.RequestsTo(PublishCommand).Single().Json();
            Assert.Equal(("pl-shop", "Shop", false, "DISCOVER"), ((string)command["programInfo"]["uuid"], (string)command["programInfo"]["programName"],
                (bool)command["programInfo"]["isSchedule"], (string)command["solutionType"]));
            // Seven files in this order: the JSON, four CONFIG files, the thumbnail of the one
            // page, then the media, which comes last under its MD5 name.
            Assert.Equal(new[] { "JSON", "CONFIG", "CONFIG", "CONFIG", "CONFIG", "THUMBNAIL", "MEDIA" }, command["files"].Select(f => (string)f["type"]));
            Assert.Equal(md5Name, (string)command["files"].Last()["name"]);
        }

        [Fact]
        public async Task AProgramMadeInTheEditorIsPreviewedAndPublished_ACancelledRunEndsFailedAndIsRetried()
        {
            var device = ListedDevice();
            // An editor-style program: the picture sits on Page1, and Page2 has no widgets.
            var playList = Saved(MadeInTheEditor("pl-new", "New1", Container(Layout("0", "0", "1920", "1080"), Picture(Png("new.png", 8, 8)))));

            // the preview hands the player a plan list of it
            Assert.True(File.Exists(Brireria.Core.Program.Publish.Publish.PublishPlaylist(playList, device, new PriviewFonts(), true)));

            // The editor runs program tasks through its AI-beautify executor. A cancel that comes while it
            // looks up the last page stops the publish inside, and the run ends failed instead of running on.
            TaskMetadata toCancel = null;
            // The cancel fires when the rasterizer reaches the last page, Page2.
            var lastPage = playList.SceneItems[^1].Uuid.ToString();
            // The rasterizer's callbacks return null, false and the MD5 unchanged; the test uses
            // its per-page call only as the point at which to cancel.
            var executor = new AiBeautifyPublishExecutor(new PublishPlayListExecutor(), new AiBeautifyRasterizer((_, page) =>
            {
                if (page == lastPage)
                {
                    // Exchange clears toCancel, so the cancel happens once; the retry passes the
                    // same page with toCancel already null and runs to the end.
                    Interlocked.Exchange(ref toCancel, null)?.CtsCancel();
                }
                return null;
            }, (_, _, _) => false, md5 => md5));
            var task = Stored(TaskType.Program, playList);
            // first and toCancel are the same TaskMetadata, so CtsCancel cancels the token of the
            // run in progress.
            var first = toCancel = new TaskMetadata(task);

            var cancelled = await Execute(executor, first);

            Assert.Equal(CustomTaskStatus.Failed, cancelled[^1].Status);
            Assert.Empty(_device.RequestsTo(PublishCommand));

            // a retry runs the stored task again with a fresh token, and the program reaches the device
            var retried = await Execute(executor, new TaskMetadata(TaskCenterDB.Instance.QueryTaskByGuid(task.TaskId)));

            Assert.Equal((CustomTaskStatus.Completed, ""), (retried[^1].Status, retried[^1].FailedMessage));
            Assert.Equal("New1", (string)_device.RequestsTo(PublishCommand).Single().Json()["programInfo"]["programName"]);
            // the upload fills the task's transfer band, after the 30 of preprocessing
            var transfer = retried.Where(r => r.Status == CustomTaskStatus.TransferingFile).Select(r => r.Progress).ToList();
            Assert.All(transfer, progress => Assert.InRange(progress, 30, 100));
            Assert.Equal(100, transfer.Max());
        }

        [Fact]
        public async Task ATaskTransferringItsFilesIsOnTheRunningTabAndCancelAllCancelsIt()
        {
            ListedDevice();
            var manager = PublichTaskManager.GetInstance();
            var playList = Saved(PlayList("pl-cancel", "Cancel", Scene("p", 5000, Container(Layout("0", "0", "1920", "1080"), Picture(Png("cancel.png", 64, 64))))));
            // as the task manager hands it to its executor
            var task = new TaskMetadata(Stored(TaskType.Program, playList)) { IsExecuting = true };
            // Completed once, on the first transfer report, with whether the task was then in its
            // working phase.
            var onRunningTab = new TaskCompletionSource<bool>();

            new PublishPlayListExecutor().ExecuteAsync(task, report =>
            {
                // Reports before the transfer and every report after the first transfer report are
                // ignored, so the cancel is issued once and TaskStatus keeps that first transfer
                // report.
                if (report.Status != CustomTaskStatus.TransferingFile || onRunningTab.Task.IsCompleted)
                {
                    return;
                }
                // the task center shows the report; cancel-all then cancels each task of the Running tab
                task.UpdateStatusProgress(report.Status, report.Progress, report.FailedMessage);
                var shown = task.IsInWorkingPhase;
                // Cancelling a running task cancels its token; the assertions below check the
                // token and that the status is still the one applied above.
                manager.CancelTask(task);
                onRunningTab.TrySetResult(shown);
            });

            Assert.True(await onRunningTab.Task.WaitAsync(TimeSpan.FromSeconds(30)));
            // a running task's token is cancelled, and its executor reports how it ends
            Assert.True(task.Cts.IsCancellationRequested);
            Assert.Equal(CustomTaskStatus.TransferingFile, task.TaskStatus);
        }

        [Fact]
        public async Task AScheduleTaskPublishesEveryStoredPlaylistOfItsRelations()
        {
            ListedDevice();
            var morning = Saved(PlayList("pl-am", "Morning", Scene("m1", 3000, Container(Layout("0", "0", "1920", "1080"), Picture(Png("a.png", 4, 4))))));
            var evening = Saved(PlayList("pl-pm", "Evening", Scene("e1", 4000, Container(Layout("0", "0", "1920", "1080"), Picture(Png("b.png", 6, 6))))));
            // Both playlists go into the playlist store, because the schedule task publishes the
            // stored playlists named by its relation rows.
            Assert.True(PlayListManager.Instance.AddPlayList(morning));
            Assert.True(PlayListManager.Instance.AddPlayList(evening));
            var schedule = new ScheduleData { Uuid = "sch-week", Name = "Week", Width = 1920, Height = 1080 };
            foreach (var (uuid, playlist, priority) in new[] { ("r-am", "pl-am", 1), ("r-pm", "pl-pm", 5) })
            {
                // One relation row per playlist, with priorities 1 and 5; the time range and cron
                // are the same for both.
                Assert.NotNull(new Schedule2PlaylistDataAccess().Insert(new Schedule2PlaylistEntity
                {
                    Uuid = uuid, ScheduleUuid = "sch-week", PlaylistUuid = playlist, ConstraintName = uuid, ConstraintPriority = priority,
                    ConstraintStartTime = "2025-01-01T06:00:00Z+08:00", ConstraintEndTime = "2025-12-31T23:00:00Z+08:00", ConstraintCron = "0 0 6 ? * 1,2,3,4,5"
                }));
            }

            var reports = await Run(new PublishScheduleTaskExecutor(), TaskType.Schedule, schedule);

            Assert.Equal(CustomTaskStatus.Completed, reports[^1].Status);
            // The names are sorted before comparing, so the test does not depend on which playlist
            // became playlist0.json.
            Assert.Equal(new[] { "Morning", "Evening" }, new[] { "playlist0.json", "playlist1.json" }.Select(f => (string)Uploaded(f)["name"]).OrderByDescending(n => n));
            var info = _device.RequestsTo(PublishCommand).Single().Json()["programInfo"];
            Assert.Equal(("sch-week", "Week", true), ((string)info["uuid"], (string)info["programName"], (bool)info["isSchedule"]));
            // the schedule's size is that of its playlists' media
            Assert.Equal(new FileInfo(Path.Combine(_dir, "a.png")).Length + new FileInfo(Path.Combine(_dir, "b.png")).Length, (long)info["size"]);
        }

        [Fact]
        public async Task ADeviceThatCannotPlayAPageForATimeGetsItOnceWithItsSingleMediaStretched()
        {
            // Rewrites the device's function config to report no page-duration support before the
            // device is listed.
            _device.Store(DeviceStandin.FunctionConfigPath, _device.Stored(DeviceStandin.FunctionConfigPath).Replace("\"isSupportPageDuration\":true", "\"isSupportPageDuration\":false"));
            ListedDevice();
            // A 30 s page ruled by DURATION and repeated 3 times, holding a single 10 s picture.
            var scene = Scene("timed", 30000, Container(Layout("0", "0", "1920", "1080"), Picture(Png("c.png", 4, 4), 10000)));
            scene.Rules = "DURATION";
            scene.RepeatCount = 3;

            var reports = await Run(new PublishPlayListExecutor(), TaskType.Program, Saved(PlayList("pl-timed", "Timed", scene)));

            Assert.Equal(CustomTaskStatus.Completed, reports[^1].Status);
            var sent = Uploaded("playlist0.json")["sceneItems"][0];
            // Sent as TIMES with one repeat, and the only picture lengthened to the page's 30000
            // ms.
            Assert.Equal(("TIMES", 1, 30000), ((string)sent["rules"], (int)sent["repeatCount"],
                (int)sent["page"]["widgetContainers"][0]["contents"]["widgets"][0]["duration"]));
        }

        [Fact]
        public async Task APublishTheDeviceRefusesFailsWithTheDevicesReply()
        {
            ListedDevice();
            // the device answers each upload but keeps none, so it refuses the publish command for the missing plan list
            _device.Map("PUT", DeviceStandin.UploadPath, _ => DeviceResponse.Ok(new { filePath = "" }));
            var playList = Saved(PlayList("pl-lost", "Lost", Scene("p", 5000, Container(Layout("0", "0", "1920", "1080"), Picture(Png("lost.png", 4, 4))))));

            var reports = await Run(new PublishPlayListExecutor(), TaskType.Program, playList);

            Assert.Equal(CustomTaskStatus.Failed, reports[^1].Status);
            Assert.Contains("file not uploaded: planlist.json", reports[^1].FailedMessage);
        }

        [Fact]
        public async Task APlaylistPublishedWithoutACancellationSourceStillReachesTheDevice()
        {
            ListedDevice();
            var playList = Saved(PlayList("pl-plain", "Plain", Scene("p", 5000, Container(Layout("0", "0", "1920", "1080"), Picture(Png("plain.png", 4, 4))))));
            // RunContinuationsAsynchronously keeps the test's continuation off the thread that
            // calls the publish callback.
            var published = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

            // No cancellation source and no second argument; the call returns true once the
            // publish is handed over, and the callback reports how it ended.
            Assert.True(Brireria.Core.Program.Publish.Publish.PublishPlaylist(iJsonConvert.SerializeObject(playList), _device.Sn,
                null, null, r => published.TrySetResult(r.IsSuccess)));
            Assert.True(await published.Task.WaitAsync(TimeSpan.FromSeconds(30)));
        }

        [Fact]
        public void AMissingMediaFileStopsThePublishBeforeAnythingIsSent()
        {
            ListedDevice();
            var picture = Png("gone.png", 4, 4);
            var playList = Saved(PlayList("pl-gone", "Gone", Scene("p", 5000, Container(Layout("0", "0", "1920", "1080"), Picture(picture)))));
            File.Delete(picture);
            var results = new List<bool>();

            var handedOver = Brireria.Core.Program.Publish.Publish.PublishPlaylist(iJsonConvert.SerializeObject(playList), _device.Sn,
                new CancellationTokenSource(), null, r => results.Add(r.IsSuccess));

            // The missing file is found before any hand-over: the call returns false, the callback
            // is never called, and the device gets neither an upload nor a publish command.
            Assert.False(handedOver);
            Assert.Empty(results);
            Assert.Empty(_device.RequestsTo(DeviceStandin.UploadPath));
            Assert.Empty(_device.RequestsTo(PublishCommand));
            // an unknown device is refused the same way
            Assert.False(Brireria.Core.Program.Publish.Publish.PublishPlaylist(iJsonConvert.SerializeObject(playList), "SN-NONE",
                new CancellationTokenSource(), null, null));
        }

        [Fact]
        public void PicturesLargerThanTheDeviceDecodesAreShrunkOnceIntoTheConvertCache()
        {
            // 8192 px is wider than the 4096 limit the result shows, and 640x480 is within it.
            var wide = Png("wide.png", 8192, 1024);
            var small = Png("small.png", 640, 480);
            var notAnImage = MediaFile(_dir, "text.png", "not a picture");
            var widgets = new[] { Picture(wide), Picture(small), Picture(notAnImage) };
            var playList = PlayList("pl-pics", "Pics", Scene("p", 5000, Container(Layout("0", "0", "1920", "1080"), widgets)));

            // No device is listed here; OverspecManager rewrites the widgets it is given, which
            // the test then inspects.
            new OverspecManager().PicTranscodingProtocolConversion(new List<PlayListData> { playList });

            // the wide picture keeps its aspect at 4096 wide, cached under the md5 of the original
            var md5Name = FileManager.GetMD5WithFilePath(wide) + ".png";
            Assert.Equal((md5Name, global::Config.CommonFolderHelper.GetVideoConvertPath(md5Name, false)), (widgets[0].DataSource, widgets[0].OriginalDataSource));
            // Bringing 8192 down to 4096 halves the height as well: 1024 / 2 = 512.
            Assert.Equal((4096, 512), ImageHelper.GetIntResolution(widgets[0].OriginalDataSource));
            // FileSize is updated to the length of the shrunk file.
            Assert.Equal(new FileInfo(widgets[0].OriginalDataSource).Length, widgets[0].FileSize);
            // pictures within the limit, and files that are no picture, stay as they are
            Assert.Equal((small, notAnImage), (widgets[1].OriginalDataSource, widgets[2].OriginalDataSource));

            // a second publish of the same picture reuses the cached file
            var again = Picture(wide);
            // Write time of the cached file, compared after the second run to show the file was
            // not written again.
            var cachedAt = File.GetLastWriteTimeUtc(widgets[0].OriginalDataSource);
            new OverspecManager().PicTranscodingProtocolConversion(new List<PlayListData> { PlayList("pl-again", "Again", Scene("p", 5000, Container(Layout("0", "0", "1920", "1080"), again))) });
            Assert.Equal(widgets[0].OriginalDataSource, again.OriginalDataSource);
            Assert.Equal(cachedAt, File.GetLastWriteTimeUtc(again.OriginalDataSource));
        }
    }
}
