/*
 * Publishes a one-page picture program to a device by serial number, then drives the device
 * program window's view model to list that program and import it back. Finally it checks the
 * stored local copy. The constructor logs the device in and sets its screen before the test runs.
 * The import finishes asynchronously: the view model reports the new local uuid through
 * CreateNewProgramAction at once, and completion is awaited as a PlayListRefresh message carrying
 * that uuid.
 */
using Base.MessageCenter;
using Brireria.Base.Utils.Helper;
using brireria.Core.Device;
using Brireria.Core.Device.Program.Model;
using Brireria.Core.Program;
using Brireria.Core.ProgramImport.Model;
using Brireria.UI.Program.ViewModel.LeftProgramList;
using Config;
using Device.Standin;
using Program.Tests.Device;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;
using static Program.Tests.Core.Convert.ProgramSamples;
using static Program.Tests.Device.StandinDevice;

namespace Program.Tests.UIProgram.ProgramList
{
    /// <summary>
    /// The device program window of the program list: the programs published to the device (the stand-in on
    /// 127.0.0.1) and one of them imported back as a local program.
    /// </summary>
    [Collection(Program.Tests.DB.LocalDbCollection.Name)]
    public class DeviceProgramImportTests : IDisposable
    {
        /// <summary>
        /// The same serial identifies the logged-in device session, the publish target, the device
        /// model lookup and the ImportBySn value checked at the end.
        /// </summary>
        private const string Sn = "SN-019A-IMPORT";

        private readonly DeviceDb _db = new();
        private readonly DeviceStandin _device = new(Sn);

        public DeviceProgramImportTests()
        {
            var device = _device.LoggedIn(Sn, name: "Screen");
            (device.ScreenWidth, device.ScreenHeight, device.MaxWidth) = (1920, 1080, 4096);
        }

        public void Dispose()
        {
            // The device is released before the database it was set up against.
            _device.Dispose();
            _db.Dispose();
        }

        [Fact]
        public async Task AProgramPublishedToTheDeviceIsListedThereAndImportedBackAsALocalProgram()
        {
            var picture = Png(Path.Combine(CommonFolderHelper.TempFolder, "logo.png"), 8, 8);
            // The widget's data source name is the picture's MD5 plus ".png", the same form
            // DataSource takes for library media.
            var md5Name = FileManager.GetMD5WithFilePath(picture) + ".png";
            var scene = Scene("page1", 5000, Container(Layout("0", "0", "1920", "1080"), Picture(picture, md5Name)));
            var program = PlayList("pl-lobby", "Lobby", scene);
            // the page thumbnail the editor saves with a program
            using (var thumbnail = new Image<Rgba32>(16, 9))
            {
                // The thumbnail path is keyed by both the scene uuid and the program uuid.
                thumbnail.SaveAsJpeg(CommonFolderHelper.GetThumbnailPath($"{scene.Uuid}.jpg", program.Uuid));
            }
            // RunContinuationsAsynchronously keeps the awaiting test code from running inline on
            // the thread that invokes the publish callback.
            var published = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // PublishPlaylist returning true only means the publish started. Its outcome comes
            // through the callback, and the wait is bounded to 30 seconds.
            Assert.True(Brireria.Core.Program.Publish.Publish.PublishPlaylist(iJsonConvert.SerializeObject(program), Sn, new CancellationTokenSource(), null, r => published.TrySetResult(r.IsSuccess)));
            Assert.True(await published.Task.WaitAsync(TimeSpan.FromSeconds(30)));

            DeviceManager.Instance.QueryDeviceModelsBySn(Sn, out var deviceModel);
            var viewModel = new DeviceProgramWindowViewModel(deviceModel);
            var created = new List<(string Uuid, int Status, bool Refresh, string Related)>();
            var closed = false;
            // The actions record what the window would otherwise do: create a local program entry
            // and close itself.
            viewModel.CreateNewProgramAction = (uuid, status, refresh, related) => created.Add((uuid, status, refresh, related));
            viewModel.CloseAction = () => closed = true;

            var refreshed = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            EventHandler<MessageEventArgs> onRefresh = (_, e) =>
            {
                // Other tests publish refreshes too: only this program's counts.
                if (created.Count == 1 && Equals(e.Data, created[0].Uuid))
                {
                    refreshed.TrySetResult(e.Data as string);
                }
            };
            // The subscription is made before the import command so the refresh cannot be missed,
            // and the finally block removes it.
            MessageCenter.Instance.Subscribe("PlayListRefresh", onRefresh);
            try
            {
                viewModel.LoadPrograms();
                // LoadPrograms fills Programs asynchronously, so the test polls until the single
                // published program appears.
                await WaitUntil(() => viewModel.Programs.Count == 1);
                var picked = viewModel.Programs.Single();
                Assert.Equal(("pl-lobby", "Lobby", DeviceProgramType.Program, 1920, 1080),
                    (picked.id, picked.name, picked.programType, picked.programBaseInfo.width, picked.programBaseInfo.height));

                viewModel.ImportCommand.Execute(picked);

                // The local record exists at once, waiting, with the device program it comes from.
                var (uuid, status, refresh, related) = Assert.Single(created);
                // The new record starts in Wait status and asks for a list refresh. Its related
                // value equals its own uuid.
                Assert.Equal(((int)ProgramImportFromDeviceTaskStatus.Wait, true, uuid), (status, refresh, related));
                Assert.True(closed);
                Assert.Equal(uuid, await refreshed.Task.WaitAsync(TimeSpan.FromSeconds(30)));
            }
            finally
            {
                MessageCenter.Instance.Unsubscribe("PlayListRefresh", onRefresh);
            }

            var saved = PlayListManager.Instance.QueryPlayList(created[0].Uuid);
            // The stored record carries the device's serial, the device-side program id and
            // ImportSuccess status.
            Assert.Equal(("Lobby", Sn, "pl-lobby", 1920.0, 1080.0, (int)ProgramImportFromDeviceTaskStatus.ImportSuccess),
                (saved.Name, saved.ImportBySn, saved.ProgramId, saved.Width, saved.Height, saved.ImportTaskStatus));
            var widget = Assert.Single(Assert.Single(Assert.Single(saved.SceneItems).Page.WidgetContainers).Contents.Widgets);
            // Byte equality shows the picture came back from the device unchanged into the
            // imported widget's OriginalDataSource.
            Assert.Equal(File.ReadAllBytes(picture), File.ReadAllBytes(widget.OriginalDataSource));
        }
    }
}
