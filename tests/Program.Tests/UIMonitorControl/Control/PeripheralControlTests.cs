using Brireria.Bll.Device.Control;
using Brireria.Core.Device.Control.Power.Model;
using Brireria.Core.Device.Control.TimeManager.Model;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;
using Device.Standin;
using Program.Tests.Device;
using Xunit;
using static Program.Tests.Device.StandinDevice;

namespace Program.Tests.UIMonitorControl.Control
{
    /// <summary>The peripherals page's device calls (PowerService, ExternalDeviceService) against the device stand-in.</summary>
    public class PeripheralControlTests : IDisposable
    {
        private readonly DeviceStandin _device = new("SN-PERI");
        private readonly DeviceModel _model;

        public PeripheralControlTests()
        {
            _model = _device.Model("SN-PERI");
            PowerService.Instance.SetDeviceModel(_model);
            // Both services are pointed at this test's model before any call in the test.
            ExternalDeviceService.Instance.SetDeviceModel(_model);
        }

        public void Dispose() => _device.Dispose();

        [Fact]
        public async Task ARelayIsSwitchedByItsIndexOnItsCard()
        {
            var card = (await Call<ResultData<FunPowerInfo>>(PowerService.Instance.GetFunpowerInfo)).Data.FunStatusInfos.Single();
            var relay = card.PowesrInfo[0];
            var set = new FunPowerInfoSet { PortIndex = card.PortIndex, ConnectIndex = card.ConnectIndex };
            set.Conditions.Add(new OnePowerInfo { PowerIndex = relay.PowerIndex, Status = 1 });

            var result = await Call<ResultData<object>>(cb => PowerService.Instance.SetFunPowerInfoByPowerIndex(new List<FunPowerInfoSet> { set }, cb));

            Assert.True(result.IsSuccess);
            // The request body is a JSON array. Single on the requests and on the array asserts
            // that one request carried one card entry.
            var sent = _device.RequestsTo("/terminal/core/v1/power/function/index").Single().Json().Single();
            Assert.Equal((0, 0), ((int)sent["PortIndex"], (int)sent["ConnectIndex"]));
            Assert.Equal((0, 1), ((int)sent["Conditions"][0]["PowerIndex"], (int)sent["Conditions"][0]["Status"]));
            // the card read again shows the relay switched, the other as it was
            var back = (await Call<ResultData<FunPowerInfo>>(PowerService.Instance.GetFunpowerInfo)).Data.FunStatusInfos.Single().PowesrInfo;
            // Relay 0 now reads Status 1 and relay 1 keeps Status 0, so the set touched only the
            // indexed relay.
            Assert.Equal(new[] { (0, 1), (1, 0) }, back.Select(x => (x.PowerIndex, x.Status)));
        }

        [Fact]
        public async Task TheDelayIsWrittenAndReadAsSecondsAndUnreadCapabilitiesReadAsNull()
        {
            await Call<ResultData<object>>(cb => PowerService.Instance.SetFunDelayTime(30, cb));

            var delay = await Call<ResultData<int>>(PowerService.Instance.GetFunDelayTime);

            Assert.Equal((true, 30), (delay.IsSuccess, delay.Data));
            var config = PowerService.Instance.GetPowerConfig();
            Assert.Equal((true, false, true), (config.FunctionPower, config.FunctionSensorConfig, config.FunctionIndexControl));
            // Once GET on the config path answers 500, GetPowerConfig returns null rather than a
            // config whose flags are all false.
            _device.Map("GET", DeviceStandin.PowerConfigPath, _ => DeviceResponse.Json(500, new { message = "busy" }));
            Assert.Null(PowerService.Instance.GetPowerConfig());
        }

        [Fact]
        public async Task ARelayLabelIsWrittenToTheDeviceAndItsRelaysCarryIt()
        {
            // the relay label's rename is written to the device only with relayPower, and read from it on the next load
            Assert.True(PowerService.Instance.GetPowerConfig().RelayPower);
            // Setting the label to Fans and reading it back through GetRelayPowerInfo shows the
            // device stored it.
            Assert.True((await Call<ResultData<object>>(cb => PowerService.Instance.SetRelayPowerLable(new RelayPower { Name = "Fans" }, cb))).IsSuccess);
            Assert.Equal("Fans", (await Call<ResultData<RelayPower>>(PowerService.Instance.GetRelayPowerInfo)).Data.Name);

            // a relay given the label on the card (the card's apply) reads back with it, the other as it was
            var card = new FunPowerDataForLCT { PowerBeanList = { new PowerBeanInfo { PowerIndex = 1, PowerType = "Fans" } } };
            // The card entry lists only relay 1, with PowerType Fans. Read back, that relay's Type
            // is Fans and relay 0 keeps an empty Type.
            Assert.True((await Call<ResultData<object>>(cb => PowerService.Instance.SetFunPowerLable(new FunPowerInfoForLCT { FunCardList = { card } }, cb))).IsSuccess);
            var relays = (await Call<ResultData<FunPowerInfo>>(PowerService.Instance.GetFunpowerInfo)).Data.FunStatusInfos.Single().PowesrInfo;
            Assert.Equal(new[] { (0, ""), (1, "Fans") }, relays.Select(x => (x.PowerIndex, x.Type)));
        }

        [Fact]
        public async Task LoraIsSupportedOnlyWhileTheDeviceReportsTheModule()
        {
            Assert.True(await Call<bool>(ExternalDeviceService.Instance.IsSupportLora));
            // After exist:false is stored, IsSupportLora answers false, so support is read from
            // the device on each call rather than kept from the first.
            _device.Store(DeviceStandin.LoraPath, "{\"exist\":false}");
            Assert.False(await Call<bool>(ExternalDeviceService.Instance.IsSupportLora));
        }

        [Fact]
        public async Task RfSettingsRoundTripAndAFailedReadGivesTheCode()
        {
            var error = new TaskCompletionSource<int>();
            // a device without RF settings
            _device.Store(DeviceStandin.RFPath, null);
            ExternalDeviceService.Instance.GetRFInfo(_ => error.TrySetResult(0), code => error.TrySetResult(code));
            Assert.Equal(404, await error.Task.WaitAsync(TimeSpan.FromSeconds(10)));

            // Master mode, a group id, 2 retries, an interval of 500 and the time sync flag are
            // all written and read back unchanged.
            var info = new RFManageInfo { Enable = true, Mode = RFModel.Master, GroupID = "Group01", RetryCount = 2, Interval = 500 };
            info.SynchroEnable.TimeEnable = true;
            await Call<RFManageInfo>(cb => ExternalDeviceService.Instance.SetRFInfo(info, cb, _ => { }));
            var read = await Call<RFManageInfo>(cb => ExternalDeviceService.Instance.GetRFInfo(cb, _ => { }));

            Assert.Equal((true, RFModel.Master, "Group01", 2, 500, true),
                (read.Enable, read.Mode, read.GroupID, read.RetryCount, read.Interval, read.SynchroEnable.TimeEnable));
        }
    }
}
