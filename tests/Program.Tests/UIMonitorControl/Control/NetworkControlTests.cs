using Brireria.Bll.Device;
using brireria.Core.Device.Control.NetWork;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;
using Brireria.Core.Device.Control.NetWork.model;
using Brireria.UI.MonitorControl.ViewModel.ControlChildVM;
using Device.Standin;
using Program.Tests.Device;
using Xunit;
using static Program.Tests.Device.StandinDevice;

namespace Program.Tests.UIMonitorControl.Control
{
    /// <summary>The network page's device calls (NetWorkService) against the device stand-in.</summary>
    public class NetworkControlTests : IDisposable
    {
        private readonly DeviceStandin _device = new("SN-NET");
        private readonly DeviceModel _model;

        public NetworkControlTests()
        {
            _model = _device.Model("SN-NET");
            // The service is a singleton, so it is pointed at this test's model before any call is
            // made.
            NetWorkService.Instance.SetDeviceModel(_model);
        }

        public void Dispose() => _device.Dispose();

        [Fact]
        public async Task WiredSettingsAndDetectionAddressesSentToTheDeviceAreReadBack()
        {
            var wired = new EthernetListData(new List<EthernetConfiguration>
            {
                new() { DHCPEnabled = false, IpAddress = "192.168.1.20", SubnetMask = "255.255.255.0", DefaultGateway = "192.168.1.1", Dns = new[] { "8.8.8.8", "114.114.114.114" } },
            });
            var detection = new NetworkDetection();
            detection.networkConfigs.Add(new NetworkConfig { address = "www.example.com", enable = true, type = 0 });
            // The second row is empty, disabled and of type 2. The read-back below shows such a
            // row is kept in place.
            detection.networkConfigs.Add(new NetworkConfig { address = "", enable = false, type = 2 });

            Assert.True((await Call<EthernetListData>(cb => NetWorkService.Instance.SetEthernetInfo(wired, cb))).IsSuccess);
            Assert.True((await Call<NetworkDetection>(cb => NetWorkService.Instance.SetNetDetectionInfo(detection, cb))).IsSuccess);
            // Single asserts that the device holds exactly the one wired configuration that was
            // sent.
            var readWired = (await Call<EthernetListData>(NetWorkService.Instance.GetEthernetInfo)).Data.EthernetList.Single();
            var readDetection = (await Call<NetworkDetection>(NetWorkService.Instance.GetNetDetectionInfo)).Data.networkConfigs;

            Assert.Equal((false, "192.168.1.20", "255.255.255.0", "192.168.1.1"), (readWired.DHCPEnabled, readWired.IpAddress, readWired.SubnetMask, readWired.DefaultGateway));
            Assert.Equal(new[] { "8.8.8.8", "114.114.114.114" }, readWired.Dns);
            Assert.Equal(new[] { ("www.example.com", true, 0), ("", false, 2) }, readDetection.Select(x => (x.address, x.enable, x.type)));
        }

        [Fact]
        public async Task TheWifiSwitchIsSentAsAnOpenStateAndTheListKeepsEachState()
        {
            await Call<WifiEnabledState>(cb => NetWorkService.Instance.SetWifiEnabled(true, cb));
            _device.Store("/terminal/core/v1/network/wifi/list",
                "{\"wifiList\":[{\"ssid\":\"Lab\",\"security\":\"WPA:WPA2\",\"level\":3,\"state\":5},{\"ssid\":\"Open\",\"security\":\"NONE\",\"level\":1,\"state\":0}]}");

            var open = await Call<WifiEnabledState>(NetWorkService.Instance.GetWifiEnabled);
            // GetWifiListSync returns its result directly, unlike the callback calls around it.
            var list = NetWorkService.Instance.GetWifiListSync();

            // The switch that was set with true reads back as OpenState 1.
            Assert.Equal(1, open.Data.OpenState);
            Assert.Equal(new[] { ("Lab", AccessPointState.Connected, 3), ("Open", AccessPointState.Idle, 1) },
                list.Data.WifiList.Select(x => (x.SSID, x.State, x.Level)));
        }

        [Fact]
        public async Task AConnectGoesToTheDeviceGivenElseToTheCurrentOne()
        {
            using var other = new DeviceStandin("SN-NET2");

            await Call<object>(cb => NetWorkService.Instance.TryConnect("Lab", "secret123", false, "WPA2", cb, other.Model("SN-NET2")));
            await Call<object>(cb => NetWorkService.Instance.Disconnect("Lab", cb));

            var connect = other.RequestsTo("/terminal/core/v1/network/wifi/connect").Single().Json();
            Assert.Equal(("Lab", "secret123", false, "WPA2"), ((string)connect["ssid"], (string)connect["password"], (bool)connect["hidden"], (string)connect["security"]));
            Assert.Empty(_device.RequestsTo("/terminal/core/v1/network/wifi/connect"));
            Assert.Equal("Lab", (string)_device.RequestsTo("/terminal/core/v1/network/wifi/disconnect").Single().Json()["ssid"]);
        }

        /// <summary>The 4G tab (NetworkControlVM.FourGVM) read back: the device's mobile data switch, set through the network service.</summary>
        [Fact]
        public async Task TheFourGTabReadsTheMobileDataSwitch()
        {
            await Call<MobileNetworkInfo>(cb => NetWorkService.Instance.SetMobileInfo(new MobileNetworkInfo { enable = true }, cb));
            var fourG = new FourGViewModel();
            var read = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            // Any property change completes the wait. RunContinuationsAsynchronously keeps the
            // test's continuation off the thread that raises the event.
            fourG.PropertyChanged += (_, e) => read.TrySetResult();

            fourG.LoadedCommand.Execute(null);

            // The 10-second timeout makes a load that never raises PropertyChanged fail the test
            // instead of hanging it.
            await read.Task.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.True(fourG.IsMobileOpen);
        }

        [Fact]
        public async Task AFailedReadPassesTheDeviceCodeOn()
        {
            // nothing stored for the AP account: the gateway answers 404
            var result = await Call<WifiApDescription>(NetWorkService.Instance.GetWifiApAccount);

            Assert.False(result.IsSuccess);
            Assert.Equal(404, result.Code);
        }
    }
}
