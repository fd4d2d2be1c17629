using System.Text;
using Base.MessageCenter;
using brireria.Core.Device;
using Brireria.Core.Device.Program.Model;
using Brireria.Core.Program;
using Brireria.Core.ProgramImport.Model;
using Brireria.UI.Program.ViewModel.LeftProgramList;
using Device.Standin;
using Newtonsoft.Json;
using Program.Tests.Device;
using Xunit;
using static Program.Tests.ProgramImport.ImportSamples;

namespace Program.Tests.UIProgram.ProgramList
{
    /// <summary>
    /// The device program window of the program list: the programs on the device (the stand-in on 127.0.0.1) and
    /// one of them imported as a local program.
    /// </summary>
    [Collection(Program.Tests.DB.LocalDbCollection.Name)]
    public class DeviceProgramImportTests : IDisposable
    {
        private const string Sn = "SN-019A-IMPORT";
        private const string Folder = "/sdcard/program/9/";

        private readonly DeviceDb _db = new();
        private readonly DeviceStandin _device = new(Sn);

        public DeviceProgramImportTests()
        {
            DeviceManager.Instance.TryMarkDeviceIpNotSet(Sn, 7, "Screen");
            DeviceManager.Instance.QueryDeviceModelsBySn(Sn, out var device);
            device.IpAddress = DeviceStandin.IpAddress;
            device.TerminalEntrancePortHttps = _device.HttpPort;
            device.Token = _device.Token;
        }

        public void Dispose()
        {
            _device.Dispose();
            _db.Dispose();
        }

        [Fact]
        public async Task AProgramPickedFromTheDeviceBecomesALocalProgramThatTheImportFills()
        {
            _device.Store("/terminal/core/v1/program/list",
                "{\"programInfos\":[{\"id\":\"9\",\"name\":\"Lobby\",\"programBaseInfo\":{\"width\":1920,\"height\":1080}}]}");
            var program = Playlist("device-uuid", Scene("th9.jpg", Container("window", Layout("0%", "0%", "100%", "100%"), Widget("PICTURE", "bb22.jpg"))));
            _device.Files[Folder + "playlist0.json"] = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(program));
            _device.Files[Folder + "th9.jpg"] = new byte[] { 9 };
            _device.Files[Folder + "bb22.jpg"] = new byte[] { 1, 2 };
            _device.Store("/terminal/core/v1/program/import", "{\"filePath\":\"" + Folder + "playlist0.json\"}");

            DeviceManager.Instance.QueryDeviceModelsBySn(Sn, out var deviceModel);
            var viewModel = new DeviceProgramWindowViewModel(deviceModel);
            var created = new List<(string Uuid, int Status, bool Refresh, string Related)>();
            var closed = false;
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
            MessageCenter.Instance.Subscribe("PlayListRefresh", onRefresh);
            try
            {
                viewModel.LoadPrograms();
                await WaitUntil(() => viewModel.Programs.Count == 1);
                var picked = viewModel.Programs.Single();
                Assert.Equal(("9", "Lobby"), (picked.id, picked.name));

                viewModel.ImportCommand.Execute(picked);

                // The local record exists at once, waiting, with the device program it comes from.
                var (uuid, status, refresh, related) = Assert.Single(created);
                Assert.Equal(((int)ProgramImportFromDeviceTaskStatus.Wait, true, uuid), (status, refresh, related));
                Assert.True(closed);
                Assert.Equal(uuid, await refreshed.Task.WaitAsync(TimeSpan.FromSeconds(30)));
            }
            finally
            {
                MessageCenter.Instance.Unsubscribe("PlayListRefresh", onRefresh);
            }

            var saved = PlayListManager.Instance.QueryPlayList(created[0].Uuid);
            Assert.Equal(("Lobby", Sn, "9", 1920.0, 1080.0, (int)ProgramImportFromDeviceTaskStatus.ImportSuccess),
                (saved.Name, saved.ImportBySn, saved.ProgramId, saved.Width, saved.Height, saved.ImportTaskStatus));
            Assert.Single(Assert.Single(saved.SceneItems).Page.WidgetContainers);
            Assert.Equal("9", _device.RequestsTo("/terminal/core/v1/program/import").Single().QueryValue("id"));
        }

        private static async Task WaitUntil(Func<bool> condition)
        {
            var until = DateTime.UtcNow.AddSeconds(10);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < until, "timed out");
                await Task.Delay(20);
            }
        }
    }
}
