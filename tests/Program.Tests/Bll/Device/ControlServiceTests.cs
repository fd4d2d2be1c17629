/*
 * Drives the screen, screen-status, video-source and tools services against a DeviceStandin for
 * serial SN-CTRL. Each test checks both the result the callback hands back and the JSON body the
 * device recorded. The services are shared Instance objects, so each test first gives one the
 * device, through SetDeviceModel or by passing the model in. The imported Call helper awaits each
 * callback-style method. The last test installs its own SynchronizationContext to see on which
 * context a callback runs.
 */
using Brireria.Bll.Device.Control;
using Brireria.Bll.Model.Device;
using Brireria.Bll.Model.ScreenConfig;
using brireria.Core.Device.Control.ScreenStatus.Model;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;
using Brireria.Core.Device.Control.ScreenConfig.Model;
using Brireria.Core.Device.Control.Tools.Model;
using Device.Standin;
using Program.Tests.Device;
using Xunit;
using static Program.Tests.Device.StandinDevice;

namespace Program.Tests.Bll.Device
{
    /// <summary>The control services (screen, screen status, video source, tools, display echo) against the device stand-in.</summary>
    public class ControlServiceTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new class instance for every test, so each test gets its own
        /// DeviceStandin and RequestsTo only sees that test's requests.
        /// </summary>
        private readonly DeviceStandin _device = new("SN-CTRL");
        private readonly DeviceModel _model;

        public ControlServiceTests()
        {
            // The model is read by the same serial the DeviceStandin was built with, and every
            // test in the class reuses it.
            _model = _device.Model("SN-CTRL");
        }

        public void Dispose() => _device.Dispose();

        [Fact]
        public async Task TheCabinetLayoutIsSentAsOneScreenWithItsPortCount()
        {
            ScreenControlService.Instance.SetDeviceModel(_model);
            // A 2×2 grid of 128×128 cabinets, where LocationX/LocationY give the cell and X/Y the
            // pixel offset. Only ports 0 and 1 carry cabinets, and 255 is the unconnected one, so
            // portNumber is expected to be 2.
            var cabinets = new List<CabnietData>
            {
                new() { LocationX = 0, LocationY = 0, PortIndex = 0, Width = 128, Height = 128 },
                new() { LocationX = 1, LocationY = 0, PortIndex = 0, X = 128, Width = 128, Height = 128, ConnectIndex = 1 },
                new() { LocationX = 0, LocationY = 1, PortIndex = 1, Y = 128, Width = 128, Height = 128 },
                new() { LocationX = 1, LocationY = 1, PortIndex = 255, X = 128, Y = 128, Width = 128, Height = 128 },
            };

            // isCheckPortLoad is passed false and then read back from the request body, which
            // shows the flag reaches the device unchanged.
            await Call<OverLoadInfo>(cb => ScreenControlService.Instance.SetScreenConfigInfo(cabinets, cb, isCheckPortLoad: false));

            // Single() also shows that the whole cabinet list went out as one config request.
            var body = _device.RequestsTo("/terminal/core/v1/screen/config").Single().Json();
            Assert.False((bool)body["isCheckPortLoad"]);
            var screen = body["screenAttributes"].Single();
            // xCount and yCount match the grid's two columns and two rows.
            Assert.Equal((2, 2, 2), ((int)screen["xCount"], (int)screen["yCount"], (int)screen["portNumber"]));
            // an unconnected cabinet is sent with port -1
            Assert.Equal(new[] { 0, 0, 1, -1 }, screen["scanInfos"].Select(x => (int)x["portIndex"]).ToArray());
            // Pins the receive-card folder prefix the service exposes, so any change to it fails
            // here.
            Assert.Equal(ScreenControlService.FILEPATHPRE, "/sdcard/nova/viplex_terminal/receive_card/");
        }

        [Fact]
        public async Task AScreenStateOtherThanOpenOrCloseIsAnError()
        {
            // Store seeds the answer to the status read, and STANDBY is neither OPEN nor CLOSE.
            _device.Store("/terminal/core/v1/screen/status", "{\"status\":\"STANDBY\"}");

            var result = await Call<ScreenStatusData>(cb => ScreenStatusService.Instance.GetScreenState(_model, cb));

            Assert.False(result.IsSuccess);
            Assert.Equal((-1004, "Unknown screen power state"), (result.Code, result.Message));
            // a failed read is passed on as it came
            _device.Store("/terminal/core/v1/screen/status", null);
            // With null stored, the read fails with 404, and the service reports that code as it
            // is.
            Assert.Equal(404, (await Call<ScreenStatusData>(cb => ScreenStatusService.Instance.GetScreenState(_model, cb))).Code);
        }

        [Fact]
        public async Task VideoSourceRepliesAreReducedToWhatTheScreensShow()
        {
            // The video source service is bound through a tree item that wraps the model, not
            // through the bare model.
            VideoSourceService.Instance.SetDeviceModel(new TreeDeviceItemModel(_model, 1));
            _device.Store("/terminal/core/v1/video/resolution/supported",
                "{\"resolutions\":[{\"resolution\":\"1920x1080\"},{\"resolution\":\"3840x2160\"}]}");

            // The method group works because the callback is its only parameter. The reply's
            // resolution objects come back as their strings, in reply order.
            var supported = await Call<List<string>>(VideoSourceService.Instance.GetSupportedResolution);
            // Switching to source 1 reports 1 as Data and sends source 1 in the body checked
            // below.
            var switched = await Call<int>(cb => VideoSourceService.Instance.SwitchSource(1, cb));

            Assert.Equal(new[] { "1920x1080", "3840x2160" }, supported.Data);
            Assert.Equal((true, 1), (switched.IsSuccess, switched.Data));
            Assert.Equal(1, (int)_device.RequestsTo("/terminal/core/v1/video/source/current").Single().Json()["source"]);
        }

        [Fact]
        public async Task ToolsGoToTheSelectedDevice()
        {
            ToolsService.Instance.SetDeviceModel(_model);
            // USB_AVAILABLE is expected to read back as 1, both from the set reply and from the
            // following get.
            var set = await Call<ADBModel>(cb => ToolsService.Instance.SetADBStateInfo(new ADBModel { Value = ADBModel.USB_AVAILABLE }, cb));
            var read = await Call<ADBModel>(ToolsService.Instance.GetADBStateInfo);
            Assert.Equal((1, 1), (set.Data.Value, read.Data.Value));
        }

        /// <summary>The resize dialog sets the resolution from the UI thread and closes itself in the callback, so the callback runs where the call started.</summary>
        [Fact]
        public async Task TheResolutionSetCallsBackOnTheCallersContext()
        {
            ScreenControlService.Instance.SetDeviceModel(_model);
            var caller = new CallerContext();
            // RunContinuationsAsynchronously keeps the awaiting test from continuing inside the
            // callback on CallerContext's thread.
            var calledBack = new TaskCompletionSource<(SynchronizationContext, bool)>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The previous context is restored in finally, so the runner's own context comes back
            // even if the call throws.
            var previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(caller);
            try
            {
                // The call starts while CallerContext is current. The callback records the context
                // current when it runs and whether the set succeeded.
                ScreenControlService.Instance.SetRealScreenResolution(1280, 720, r => calledBack.TrySetResult((SynchronizationContext.Current, r.IsSuccess)));
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
            }

            // This passes only if the callback ran with this same CallerContext instance current.
            // The 10-second wait turns a missing callback into a failure instead of a hang.
            Assert.Equal((caller, true), await calledBack.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        }

        /// <summary>Runs what is posted to it with itself as the current context, as a UI thread runs its dispatcher's work.</summary>
        private sealed class CallerContext : SynchronizationContext
        {
            /// <summary>
            /// Post runs the work on the thread pool with this instance set as current and clears
            /// it afterwards, so the callback sees the context it was posted to.
            /// </summary>
            public override void Post(SendOrPostCallback d, object state) => ThreadPool.QueueUserWorkItem(_ =>
            {
                SetSynchronizationContext(this);
                try { d(state); } finally { SetSynchronizationContext(null); }
            });
        }
    }
}
