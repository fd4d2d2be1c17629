/*
 * Drives PlayControlService, a singleton pointed at a DeviceStandin for each test. It covers the
 * program card's play commands, the splice page's read, rule and write helpers, and the
 * about-screen reads. Two wider paths are followed as well: a published program whose start is
 * pushed back over the device's WebSocket, and the settings page's restart. The splice tests show
 * how a read AutoSpliceManageInfo and the page's AutoSpliceUiState yield the legacy flag, display
 * mode, width limits, dirty check and set request. The class sits in MonitorHomeCollection, so
 * xUnit does not run it in parallel with other classes in that collection.
 */
using Brireria.Bll.Device;
using Brireria.Bll.Device.Control;
using Brireria.Bll.Model.Device;
using brireria.Core.Device;
using brireria.Core.Device.Control.Auth;
using brireria.Core.Device.Control.PlayControl.Model;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;
using Brireria.Core.Device.Model.TbPublicSdk;
using brireria.Core.Device.Model.Publish;
using brireria.Core.Device.Model.Publish.Enum;
using Brireria.Bll.Program;
using Brireria.Core.Device.Program.Model;
using Brireria.Core.Device.WebSocketChannel;
using Brireria.Core.Device.WebSocketChannel.Model;
using Brireria.Core.Device.WebSocketChannel.Model.Program;
using System.Net.WebSockets;
using System.Text;
using Newtonsoft.Json;
using Brireria.UI.Controls.ViewModel;
using Brireria.UI.MonitorControl.ViewModel.Home;
using Brireria.UI.MonitorControl.ViewModel.UserControlViewMode;
using Device.Standin;
using Program.Tests.Device;
using Program.Tests.UIMonitorControl.Home;
using Xunit;
using static Program.Tests.Device.StandinDevice;

namespace Program.Tests.UIMonitorControl.Control
{
    /// <summary>
    /// The device calls behind the program card (play/pause/resume), the multi-screen
    /// splice page and the about-screen page, all through PlayControlService against the
    /// device stand-in. The view models themselves take their texts from the WPF resource dictionary and
    /// post to the WPF dispatcher, so they are not built here.
    /// </summary>
    [Collection(MonitorHomeCollection.Name)]
    public class PlayControlTests : IDisposable
    {
        private const string AutoSplicePath = "/terminal/core/v1/screen/autosplice";
        private readonly DeviceStandin _device = new("SN-PLAY");
        private readonly DeviceModel _model;

        public PlayControlTests()
        {
            _model = _device.Model("SN-PLAY");
            PlayControlService.Instance.SetDeviceModel(_model);
        }

        public void Dispose() => _device.Dispose();

        [Fact]
        public async Task ProgramCardPlayPauseAndResumeNameTheProgram()
        {
            var service = PlayControlService.Instance;
            // Each command names the program P-1. The loop below checks that each reached its own
            // start, pause or resume path with that identifier.
            var play = await Call<object>(cb => service.StartPlay(cb, "P-1"));
            var pause = await Call<object>(cb => service.PausePlay(cb, "P-1"));
            var resume = await Call<object>(cb => service.ResumePlay(cb, "P-1"));

            Assert.True(play.IsSuccess && pause.IsSuccess && resume.IsSuccess);
            foreach (var action in new[] { "start", "pause", "resume" })
            {
                Assert.Equal("P-1", (string)_device.RequestsTo("/terminal/core/v1/play/" + action).Single().Json()["identifier"]);
            }
        }

        /// <summary>
        /// A program published to the device and started there is pushed back (av_event_play, the topic the screenshot
        /// tiles hand on to the program card as DEVICE_PLAY_STATUS_CHANGED) as playing, by the id the card's list gives it.
        /// </summary>
        [Fact]
        public async Task AStartedProgramIsPushedAsPlayingByTheIdOfItsEntryInTheCardsList()
        {
            using var db = new DeviceDb();
            var model = _device.LoggedIn("SN-PLAY");
            // A temp file holding an empty JSON object is published as the program's plan file.
            var plan = Path.GetTempFileName();
            File.WriteAllText(plan, "{}");
            var published = new TaskCompletionSource<ResultData<string>>(TaskCreationOptions.RunContinuationsAsynchronously);
            new DeviceControlRepositories(model).PublishRepository.Publish((_, _) => { }, r => published.TrySetResult(r),
                new List<FileDetailInfo> { new(FileType.JSON, new brireria.Core.Device.Model.Publish.FileInfo(plan, "m0", 2)) },
                new PublishRequest(new programInfoData { uuid = "u-play", programName = "Menu" }));
            // Publishing reports its result through the second callback, and the 20-second timeout
            // bounds the whole upload.
            Assert.True((await published.Task.WaitAsync(TimeSpan.FromSeconds(20))).IsSuccess);
            File.Delete(plan);
            var pushed = new TaskCompletionSource<WSPlayEvent>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The handler is registered under the key card so the same key can remove it. It
            // decodes the frame as UTF-8 JSON and keeps only the play event's data.
            WebSocketManager.Instance.RegisterTopicHandler("SN-PLAY", MessageTopic.av_event_play, true,
                (_, _, data) => pushed.TrySetResult(JsonConvert.DeserializeObject<WSMessage<WSPlayEvent>>(Encoding.UTF8.GetString(data.Span)).data), "card");
            // Waiting for the socket to open makes sure the connection exists before the start
            // below triggers the push.
            await WaitUntil(() => WebSocketManager.Instance.GetWebSocketState("SN-PLAY") == WebSocketState.Open);

            DeviceProgramService.Instance.SetDeviceModel(model);
            // The device's own program list supplies the entry. Its identifier starts the play,
            // and its id is what the pushed event must carry.
            var entry = (await Call<DevicePlayListData>(cb => DeviceProgramService.Instance.GetDeviceProgramList(cb, GetDeviceProgramRequest.ToDictionary(new GetDeviceProgramRequest())))).Data.programInfos.Single();
            await Call<object>(cb => PlayControlService.Instance.StartPlay(cb, entry.identifier));

            var play = await pushed.Task.WaitAsync(TimeSpan.FromSeconds(10));
            // The handler is removed before the assert, so a failing assert does not leave it
            // registered on the shared manager.
            WebSocketManager.Instance.UnregisterTopicHandler("SN-PLAY", MessageTopic.av_event_play, "card");
            Assert.Equal((0, entry.id, "Menu"), (play.PlayType, play.Id, play.Name));
        }

        [Fact]
        public async Task SpliceSettingsAreSentFromThePageAndReadBack()
        {
            // The seeded state is disabled, mode 0, master, total length 1920, with HDMI limits of
            // at most 4 screens and widths from 64 to 7680.
            _device.Store(AutoSplicePath,
                "{\"enable\":false,\"spliceMode\":0,\"isMasterDevice\":true,\"info\":{\"direction\":0,\"mode\":0,\"totalLength\":1920," +
                "\"spliceHdmiConfig\":{\"autospliceHdmiConfig\":{\"maxNum\":4,\"minWidth\":64,\"maxWidth\":7680}}}}");
            var service = PlayControlService.Instance;
            var last = (await Call<AutoSpliceManageInfo>(service.GetAutoSpliceInfo)).Data;
            // The width limits are taken from the state just read and copied into the page state.
            var (min, max) = service.ResolveAutoSpliceWidthLimits(last);
            // the page switches to auto, right to left, three screens of 1920
            var state = new AutoSpliceUiState
            {
                IsLegacy = service.IsAutoSpliceLegacyProtocol(last), SelectedSpliceMode = 1, Direction = 1, Mode = 0,
                Amount = 3, ScreenWidth = 1920, MaxAmount = 4, MinScreenWidth = min, MaxScreenWidth = max,
            };

            // The page's mode 1 differs from the read mode 0, so the check reports the state as
            // dirty.
            Assert.True(service.IsAutoSpliceDirty(last, state));
            // The request is built from the last read state together with the page state.
            var set = await Call<AutoSpliceManageInfo>(cb => service.SetAutoSpliceInfo(service.BuildAutoSpliceSetRequest(last, state), cb));
            var back = (await Call<AutoSpliceManageInfo>(cb => service.GetAutoSpliceInfo(_model, cb))).Data;

            Assert.True(set.IsSuccess);
            // Three screens of 1920 give a TotalLength of 3 × 1920 = 5760. The enable flag, mode
            // and direction read back as set, and MaxNum stays 4.
            Assert.Equal((true, 1, 1, 5760, 4), (back.Enable, back.SpliceMode, back.Info.Direction, back.Info.TotalLength, back.Info.SpliceHdmiConfig.AutospliceHdmiConfig.MaxNum));
            Assert.Equal(1, service.ResolveAutoSpliceDisplayMode(back));
            // The read-back state now matches the page state, so it is no longer dirty.
            Assert.False(service.IsAutoSpliceDirty(back, state));
        }

        [Fact]
        public void SpliceRules()
        {
            var service = PlayControlService.Instance;
            // legacy reports no SpliceMode, but has enable true and a total length of 4000. slave
            // reports mode 7 and is not the master.
            var legacy = new AutoSpliceManageInfo { Enable = true, Info = new AutoSpliceManageInfo.AutoSpliceInfo { TotalLength = 4000 } };
            var slave = new AutoSpliceManageInfo { SpliceMode = 7, IsMasterDevice = false };

            // an old device reports no mode: its switch is the mode; a new one reports the mode as is
            Assert.True(service.IsAutoSpliceLegacyProtocol(legacy));
            // With no mode reported, the enable switch decides, and true gives 1. A reported mode
            // of 7 comes back unchanged, and a null state gives null.
            Assert.Equal(1, service.ResolveAutoSpliceDisplayMode(legacy));
            Assert.Equal(7, service.ResolveAutoSpliceDisplayMode(slave));
            Assert.Null(service.ResolveAutoSpliceDisplayMode(null));
            Assert.True(service.IsAutoSpliceSlaveDevice(slave));
            Assert.False(service.IsAutoSpliceSlaveDevice(legacy));
            // unknown modes are closed; missing limits are 64..4096
            Assert.Equal(new[] { 0, 1, 2, 0, 0 }, new int?[] { 0, 1, 2, 7, null }.Select(service.NormalizeAutoSpliceMode));
            // legacy carries no HDMI config, so the limits fall back to 64 and 4096.
            Assert.Equal((64, 4096), service.ResolveAutoSpliceWidthLimits(legacy));

            // legacy sends the switch and no mode; the count is capped by MaxAmount, a width by the limits
            var state = new AutoSpliceUiState { IsLegacy = true, Enable = true, Mode = 0, Amount = 9, ScreenWidth = 1920, MaxAmount = 2, MinScreenWidth = 64, MaxScreenWidth = 4096 };
            // Amount 9 is capped at MaxAmount 2, so TotalLength is 2 × 1920 = 3840. The legacy
            // request leaves SpliceMode null.
            var request = service.BuildAutoSpliceSetRequest(legacy, state);
            Assert.Equal((true, (int?)null, 3840), (request.Enable, request.SpliceMode, request.Info.TotalLength));
            state.Mode = 1;
            // With Mode 1 the total comes from Width instead, and 5000 is clamped to the 4096
            // maximum.
            state.Width = 5000;
            Assert.Equal(4096, service.BuildAutoSpliceSetRequest(legacy, state).Info.TotalLength);
            // a read-back length that is not whole screens still counts as the same number of screens
            Assert.False(service.IsAutoSpliceDirty(legacy, new AutoSpliceUiState { IsLegacy = true, Enable = true, Amount = 2, ScreenWidth = 1920, MaxAmount = 2, MinScreenWidth = 64, MaxScreenWidth = 4096 }));
            // Without a read state, any page state counts as dirty.
            Assert.True(service.IsAutoSpliceDirty(null, state));
        }

        [Fact]
        public async Task AboutScreenReadsVersionMemoryStorageAndReceiveCard()
        {
            var service = PlayControlService.Instance;
            var request = new ReceiveCardGetInfo();
            // Port 255 and connected index 65535 appear unchanged in the recorded request.
            request.ReceiveCardList.Add(new ReceiveCardRegionModel { PortIndex = 255, ConnectedIndex = 65535 });

            // GetFirmwareVersionInfoAsync is awaited directly, while the other reads go through
            // Call.
            var version = await service.GetFirmwareVersionInfoAsync();
            var memory = (await Call<MemoryInfo>(service.GetMemoryInfo)).Data;
            var storage = (await Call<StorageJson>(service.GetStorageInfo)).Data;
            var cards = await Call<ReceiveCardGetInfo>(cb => service.GetReceiveCardInfo(request, cb));

            Assert.Equal(("SN-PLAY", "1.0.0"), (version.Sn, version.Data.TerminalMainVersion));
            Assert.Equal((2147483648d, 1073741824d), (memory.TotalMemory, memory.AvailableMemory));
            Assert.Equal(new[] { ("LOCAL", false, (double)_device.DiskSize) }, storage.StorageInfos.Select(x => (x.Type, x.IsExtend, x.DiskTotalSize)));
            Assert.True(cards.IsSuccess);
            var asked = _device.RequestsTo("/terminal/core/v1/screen/receivecard/info").Single().Json()["ReceiveCardList"][0];
            Assert.Equal((255, 65535), ((int)asked["PortIndex"], (int)asked["ConnectedIndex"]));
        }

        /// <summary>
        /// The restart tab's button (RestartViewVM.RestartAction, assigned by the settings page to the settings
        /// view model's Restart): the selected device, handed to the settings' shared device services, is asked
        /// to reboot and is then marked as restarting, until it is back.
        /// </summary>
        [Fact]
        public async Task TheRestartTabRebootsTheSelectedDevice()
        {
            using var db = new DeviceDb();
            var model = _device.LoggedIn("SN-PLAY");
            // The device, wrapped as a tree item, is handed to the settings' shared services, so
            // the restart below targets it.
            MonitorHomeSettingDetailsViewModel.SetServicesDeviceModel(new TreeDeviceItemModel(model, 1));

            // The settings view model is built with no child pages, and only Restart is run.
            new SettingsViewModel(Array.Empty<AbsSettingControlViewModel>()).Restart();

            // The device action is polled every 100 ms, up to 100 times or about 10 seconds, until
            // it reads Reboot.
            for (var waited = 0; DeviceManager.Instance.GetDeviceAction("SN-PLAY") != DeviceAction.Reboot && waited < 100; waited++)
            {
                await Task.Delay(100);
            }
            Assert.Equal((1, DeviceAction.Reboot), (_device.Reboots, DeviceManager.Instance.GetDeviceAction("SN-PLAY")));

            // logged in again by hand (not automatically): the device is back
            Assert.IsType<ConnectSuccess>(DeviceListService.Instance.Connect(false, _device.Password, model));
            Assert.Equal(DeviceAction.None, DeviceManager.Instance.GetDeviceAction("SN-PLAY"));
        }

        [Fact]
        public void AboutScreenPublicSdkDisplay()
        {
            var adapter = new TbPublicSdkAboutAdapter();

            // A port of 8080 shows as text, while port 0 and a null config show as --. The first
            // flag is false only for null, and the last flag is the inverse of the config's last
            // argument; null gives true.
            Assert.Equal(new TbPublicSdkAboutModel("10.0.0.5", "8080", true, true), adapter.ToUi(new TbPublicSdkConfig("10.0.0.5", 8080, 3000, false)));
            Assert.Equal(new TbPublicSdkAboutModel("sdk.example.org", "--", true, false), adapter.ToUi(new TbPublicSdkConfig("sdk.example.org", 0, 3000, true)));
            Assert.Equal(new TbPublicSdkAboutModel("--", "--", false, true), adapter.ToUi(null));
        }
    }
}
