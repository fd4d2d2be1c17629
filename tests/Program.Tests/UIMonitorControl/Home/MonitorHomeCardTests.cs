using Brireria.Bll.Device;
using Brireria.Bll.Model.Device;
using Brireria.Base.Utils.Helper;
using brireria.Core.Device.Model.Device;
using Brireria.Core.Device.Control.TimeManager.Model;
using Brireria.Core.Device.Program.Model;
using Brireria.Core.Program.Models.Enums;
using Brireria.UI.MonitorControl.Models;
using Brireria.Core.Device.WebSocketChannel;
using Brireria.Core.Device.WebSocketChannel.Model;
using Brireria.UI.MonitorControl.ViewModel.Group;
using Brireria.UI.MonitorControl.ViewModel.Home.SettingItem;
using Brireria.UI.MonitorControl.ViewModel.UserControlViewMode;
using Device.Standin;
using Program.Tests.Device;
using Xunit;

namespace Program.Tests.UIMonitorControl.Home
{
    /// <summary>
    /// What the monitor home's cards read from the device (stand-in) and the rules under them. The cards
    /// themselves (screen state, network, time sync, error info) take their texts from the WPF resource
    /// dictionary when created, so they are not built here.
    /// </summary>
    [Collection(MonitorHomeCollection.Name)]
    public class MonitorHomeCardTests : IDisposable
    {
        private readonly DeviceDb _db = new();
        private readonly DeviceStandin _device = new("SN-HOME");
        private readonly DeviceModel _model;

        public MonitorHomeCardTests() => _model = _device.LoggedIn("SN-HOME");

        public void Dispose()
        {
            _device.Dispose();
            _db.Dispose();
        }

        [Fact]
        public async Task InputSourceCardReadsTheSourcesAndTheCurrentOne()
        {
            var source = new InputSourceBase { TreeDeviceModel = new TreeDeviceItemModel(_model, 1) };
            var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            source.ErrorUCViewMode.OnCompleteAction = ok => done.TrySetResult(ok);
            source.ErrorUCViewMode.SetWorking();

            source.GetInputSourceMode();

            Assert.True(await done.Task.WaitAsync(TimeSpan.FromSeconds(10)));
            Assert.Equal(new[] { "Player", "HDMI1" }, source.InputSourceModels.Select(x => x.SourceName));
            Assert.Equal("Player", source.SelectSourceModel.SourceName);
            Assert.True(source.SelectSourceModel.IsInside);
            // two sources: switchable (not single screen); an external source shows its link state
            Assert.False(source.HaveSourceConfig);
            Assert.True(source.ShowSourceLinkState);
            Assert.False(source.ErrorUCViewMode.IsWorking);
        }

        [Fact]
        public async Task InputSourceReadFailureEndsTheLoadAsAnError()
        {
            _device.Map("GET", DeviceStandin.SourceListPath, _ => DeviceResponse.Json(500, new { message = "busy" }));
            var source = new InputSourceBase { TreeDeviceModel = new TreeDeviceItemModel(_model, 1) };
            var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            source.SourceChanged = () => done.TrySetResult(true);

            source.GetInputSourceMode();

            await done.Task.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.True(source.ErrorUCViewMode.IsError);
            Assert.Empty(source.InputSourceModels);
            Assert.True(source.HaveSourceConfig);
        }

        /// <summary>The input source card's detail page: the source chosen there is applied and read back as the current one.</summary>
        [Fact]
        public async Task TheInputSourceDetailPageSwitchesToTheChosenSource()
        {
            var page = new InputSourceControlViewModel();
            async Task Read(Action read)
            {
                var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                page.InputSourceInfo.SourceChanged = () => done.TrySetResult();
                read();
                await done.Task.WaitAsync(TimeSpan.FromSeconds(10));
            }

            await Read(() => page.OnAttached(new TreeDeviceItemModel(_model, 1), new Dictionary<string, object>()));
            Assert.Equal("Player", page.InputSourceInfo.SelectSourceModel.SourceName);
            page.InputSourceInfo.SelectSourceModel = page.InputSourceInfo.InputSourceModels[1];

            Assert.True(await page.OnApply());
            await Read(() => page.OnReadBack());
            Assert.Equal("HDMI1", page.InputSourceInfo.SelectSourceModel.SourceName);
        }

        [Fact]
        public async Task TimeSyncCardReadsTheTimeConfigAndReportsFailures()
        {
            var config = new TaskCompletionSource<CorrectTimeConfig>(TaskCreationOptions.RunContinuationsAsynchronously);
            new TimeManagerService(_model).GetCorrectTimeInfo(c => config.TrySetResult(c), code => config.TrySetException(new Exception($"code {code}")));
            Assert.True((await config.Task.WaitAsync(TimeSpan.FromSeconds(10))).Enabled);

            // nothing kept on the device: the failure callback gets the gateway's code
            var failed = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
            new TimeManagerService(_model).GetNTPServiceInfo(_ => failed.TrySetResult(0), code => failed.TrySetResult(code));
            Assert.Equal(404, await failed.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        }

        [Fact]
        public void ProgramCardPagingRequest()
        {
            var first = GetDeviceProgramRequest.ToDictionary(new GetDeviceProgramRequest());
            Assert.Equal(("1", "20", "all"), (first["page"], first["pageSize"], first["programType"]));
            Assert.False(first.ContainsKey("completeKeyword"));

            var next = GetDeviceProgramRequest.ToDictionary(new GetDeviceProgramRequest { Page = 3, CompleteKeyword = "ad", ProgramType = DeviceProgramType.PartialUpdate });
            Assert.Equal(("3", "ad", "partialUpdate"), (next["page"], next["completeKeyword"], next["programType"]));

            // durations under an hour are mm:ss, longer ones hh:mm:ss; 0 is "00:00" (shown as "---")
            Assert.Equal("01:05", 65L.FormatSecondsConvert());
            Assert.Equal("02:00:01", 7201L.FormatSecondsConvert());
            Assert.Equal("00:00", 0L.FormatSecondsConvert());
        }

        [Fact]
        public void ErrorCardMediaTypesAndGroupDevices()
        {
            // the media_success errType maps to the media type the error code gave the entry
            Assert.True(ProgramAbnormalMediaTypeMapper.TryMap("big_data", out var type));
            Assert.Equal(MediaTypeEnum.DATABASE, type);
            Assert.True(ProgramAbnormalMediaTypeMapper.TryMap("RSS", out type));
            Assert.Equal(MediaTypeEnum.SIMPLE_RSS, type);
            Assert.False(ProgramAbnormalMediaTypeMapper.TryMap("CLOCK", out _));
            Assert.False(ProgramAbnormalMediaTypeMapper.TryMap(null, out _));

            // a group's cards get every device under it, sub-groups included
            var root = new TreeGroupItemModel(new DeviceGroupModel { Id = "Root", Name = "Root" });
            var sub = new TreeGroupItemModel(new DeviceGroupModel { Id = "G1", Name = "G1" });
            sub.Children.Add(new TreeDeviceItemModel(new DeviceModel { Sn = "S2" }, 2));
            root.Children.Add(new TreeDeviceItemModel(new DeviceModel { Sn = "S1" }, 1));
            root.Children.Add(sub);
            Assert.Equal(new[] { "S1", "S2" }, GroupDeviceSelection.DevicesOf(root).Select(x => x.SN));
        }

        /// <summary>
        /// Switching the single or group error card to another screen removes the handlers it registered on the
        /// screen it leaves (the topics it registers, under its tag), so that screen's alarms no longer reach it;
        /// another component's handler on the same screen stays.
        /// </summary>
        [Fact]
        public async Task SwitchingTheErrorCardsAwayRemovesTheirTopicHandlers()
        {
            var manager = WebSocketManager.Instance;
            var topics = new[]
            {
                MessageTopic.player_play_event, MessageTopic.Hardware_FpGAState, MessageTopic.monitor_memory_info, MessageTopic.monitor_cpu_temperature,
                MessageTopic.monitor_board_temperature, MessageTopic.device_out_port_net, MessageTopic.monitor_fan_speed, MessageTopic.media_success, MessageTopic.media_error
            };
            var cards = new List<string>();
            var other = new List<string>();
            foreach (var tag in new[] { nameof(ErrorInfoSettingItemViewModel), nameof(ErrorInfoSettingItemGroupViewModel) })
            {
                foreach (var topic in topics)
                {
                    manager.RegisterTopicHandler(_model.Sn, topic, false, (t, _, _) => { lock (cards) cards.Add(t); }, tag);
                }
            }
            manager.RegisterTopicHandler(_model.Sn, MessageTopic.NetState, false, (t, _, _) => { lock (other) other.Add(t); }, "other");
            await StandinDevice.WaitUntil(() => _device.PushTopic(MessageTopic.NetState, new { }) == 1);

            ErrorInfoWebSocketRegistration.UnregisterSingleDeviceCard(_model.Sn, nameof(ErrorInfoSettingItemViewModel));
            ErrorInfoWebSocketRegistration.UnregisterGroupDeviceCard(_model.Sn, nameof(ErrorInfoSettingItemGroupViewModel));
            foreach (var topic in topics.Append(MessageTopic.NetState))
            {
                _device.PushTopic(topic, new { });
            }

            // the handlers run in the order the messages come: once the last one reached the other component,
            // every earlier one has been handed on
            await StandinDevice.WaitUntil(() => { lock (other) return other.Count == 2; });
            lock (cards) Assert.Empty(cards);
            manager.UnregisterTopicHandler(_model.Sn, MessageTopic.NetState, "other");
        }
    }

    /// <summary>The cards go through the shared device services (VideoSourceService), so they run apart from other tests.</summary>
    [CollectionDefinition(Name, DisableParallelization = true)]
    public class MonitorHomeCollection
    {
        public const string Name = "MonitorHome";
    }
}
