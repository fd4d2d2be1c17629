using Brireria.Bll.Device.Control;
using Brireria.Bll.Model.ScreenConfig;
using brireria.Core.Device.Control.ScreenStatus.Model;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;
using Brireria.Core.Device.Control.ScreenConfig.Model;
using Brireria.UI.Common.ViewModel;
using Brireria.UI.MonitorControl.ViewModel.LEDScreen;
using Device.Standin;
using Program.Tests.Device;
using Xunit;
using static Program.Tests.Device.StandinDevice;

namespace Program.Tests.UIMonitorControl.ScreenConfig
{
    /// <summary>The control services are singletons aimed at one device: these tests run alone.</summary>
    [CollectionDefinition(Name, DisableParallelization = true)]
    public class ScreenControlCollection
    {
        public const string Name = "ScreenControlService";
    }

    /// <summary>
    /// Screen configuration: the cabinet-wiring canvas (order, undo/redo, keyboard wiring), the layout and the
    /// test patterns sent to the device stand-in, and the advanced-login gate of the page.
    /// </summary>
    [Collection(ScreenControlCollection.Name)]
    public class ScreenConfigTests : IDisposable
    {
        private readonly DeviceStandin _device = new("SN-SCREEN");
        private readonly DeviceModel _model;

        public ScreenConfigTests()
        {
            _model = _device.Model("SN-SCREEN");
        }

        public void Dispose() => _device.Dispose();

        /// <summary>A 2 × 2 canvas, 128-pixel cabinets, port 1 selected.</summary>
        private static ScreenConfigMainViewMode Canvas(List<List<CabnietData>> posted)
        {
            var vm = new ScreenConfigMainViewMode { Col = 2, Row = 2 };
            vm.SelectedPortIndex = 0;
            vm.ClearUndo();
            vm.DrawMouseUp += list => posted.Add(list.Select(c => { var copy = new CabnietData(); c.CopyTo(copy); return copy; }).ToList());
            posted.Clear();
            return vm;
        }

        private static void Drag(ScreenConfigMainViewMode vm, params (int Col, int Row)[] cells)
        {
            // as the view does: mouse down on the canvas, move over cells, release anywhere
            vm.ResetPortLoadReleaseSchedule();
            vm.IsMouseDown = true;
            foreach (var (col, row) in cells)
            {
                vm.WireCell(col, row);
            }

            vm.UndoMouseUp();
            vm.IsMouseDown = false;
            vm.SetPortLoadPercentOnMouseRelease();
        }

        private static (int Port, int Connect)[] Wiring(ScreenConfigMainViewMode vm) =>
            vm.GetDatas(true).Select(c => ((int)c.PortIndex, (int)c.ConnectIndex)).ToArray();

        [Fact]
        public async Task TheWiredLayoutReachesTheDeviceInWiringOrder()
        {
            var posted = new List<List<CabnietData>>();
            var vm = Canvas(posted);

            Drag(vm, (0, 0), (1, 0), (1, 1));
            vm.SelectedPortIndex = 1;
            vm.BeginKeyboardWiring();
            vm.StepKeyboardWiring(0, 1); // port 2 has nothing yet: starts on the first unwired cell
            vm.EndKeyboardWiring();

            // one port-load refresh per finished gesture
            Assert.Equal(2, posted.Count);
            Assert.Equal(new[] { (0, 0), (0, 1), (1, 0), (0, 2) }, Wiring(vm));

            ScreenControlService.Instance.SetDeviceModel(_model);
            await Call<OverLoadInfo>(cb => ScreenControlService.Instance.SetScreenConfigInfo(vm.GetDatas(true), cb));

            var screen = _device.RequestsTo("/terminal/core/v1/screen/config").Single().Json()["screenAttributes"].Single();
            Assert.Equal((2, 2, 2), ((int)screen["xCount"], (int)screen["yCount"], (int)screen["portNumber"]));
            var scans = screen["scanInfos"].Select(s => ((int)s["portIndex"], (int)s["connectIndex"], (int)s["x"], (int)s["y"], (int)s["xInPort"], (int)s["yInPort"])).ToArray();
            Assert.Equal(new[]
            {
                (0, 0, 0, 0, 0, 0),
                (0, 1, 128, 0, 128, 0),
                (1, 0, 0, 128, 0, 0),
                (0, 2, 128, 128, 128, 128),
            }, scans);
        }

        [Fact]
        public void RewiringClearingAndShrinkingKeepEachPortNumberedFromZero()
        {
            var posted = new List<List<CabnietData>>();
            var vm = Canvas(posted);
            Drag(vm, (0, 0), (1, 0), (1, 1), (0, 1));

            // a cabinet taken by another port leaves no gap in the first port's order
            vm.SelectedPortIndex = 1;
            Drag(vm, (1, 0));
            Assert.Equal(new[] { (0, 0), (1, 0), (0, 2), (0, 1) }, Wiring(vm));

            // dragging over a cabinet already on the selected port changes nothing and refreshes nothing
            posted.Clear();
            Drag(vm, (1, 0));
            Assert.Empty(posted);

            // clear mode makes a blank cabinet, which is sent without a port
            vm.SetBlank(true);
            Drag(vm, (1, 1));
            Assert.Equal(new[] { (0, 0), (1, 0), (0, 1), (254, -1) }, Wiring(vm));

            // a column less drops the cabinets in it
            vm.SetBlank(false);
            vm.Col = 1;
            Assert.Equal(new[] { (0, 0), (0, 1) }, Wiring(vm));
            Assert.Equal(new[] { 0, 0 }, vm.GetDatas(true).Select(c => (int)c.ColIndex));
        }

        [Fact]
        public void UndoAndRedoWalkTheFinishedGestures()
        {
            var posted = new List<List<CabnietData>>();
            var vm = Canvas(posted);
            Drag(vm, (0, 0), (1, 0));
            vm.Row = 1;
            var oneRow = Wiring(vm);

            vm.Undo();
            Assert.Equal(2, vm.Row);
            Assert.Equal(new[] { (0, 0), (0, 1), (255, -1), (255, -1) }, Wiring(vm));
            vm.Undo();
            Assert.All(Wiring(vm), w => Assert.Equal((255, -1), w));
            vm.Undo(); // nothing left: stays
            Assert.Equal(2, vm.Row);

            vm.Redo();
            vm.Redo();
            Assert.Equal(1, vm.Row);
            Assert.Equal(oneRow, Wiring(vm));

            // a new gesture after an undo drops what could be redone
            vm.Undo();
            Drag(vm, (1, 1));
            vm.Redo();
            Assert.Equal(2, vm.Row);
            Assert.Equal((0, 2), Wiring(vm)[3]);

            // an undo also refreshes the port load
            posted.Clear();
            vm.Undo();
            Assert.Single(posted);
        }

        [Fact]
        public void KeyboardWiringStepsInsideTheCanvasAndOnlyACommitRefreshesTheLoad()
        {
            var posted = new List<List<CabnietData>>();
            var vm = Canvas(posted);
            var started = 0;
            vm.KeyboardWiringStarted += () => started++;

            // steps outside a key press do nothing
            vm.StepKeyboardWiring(1, 0);
            Assert.All(Wiring(vm), w => Assert.Equal((255, -1), w));

            vm.BeginKeyboardWiring();
            vm.BeginKeyboardWiring(); // repeated key-downs of a held key start one session
            vm.StepKeyboardWiring(1, 0); // first cell
            vm.StepKeyboardWiring(1, 0); // (1,0)
            vm.StepKeyboardWiring(1, 0); // off the canvas: ignored
            vm.StepKeyboardWiring(0, 1); // (1,1)
            Assert.Empty(posted);
            vm.EndKeyboardWiring();
            Assert.Equal(1, started);
            Assert.Single(posted);
            Assert.Equal(new[] { (0, 0), (0, 1), (255, -1), (0, 2) }, Wiring(vm));

            // cancelling keeps the cabinets and their undo step but refreshes nothing
            vm.BeginKeyboardWiring();
            vm.StepKeyboardWiring(-1, 0);
            vm.CancelKeyboardWiring();
            Assert.Single(posted);
            Assert.Equal((0, 3), Wiring(vm)[2]);
            vm.Undo();
            Assert.Equal((255, -1), Wiring(vm)[2]);

            // a refresh queued when the keys went down is sent on release even without changes
            posted.Clear();
            vm.BeginKeyboardWiring();
            vm.DeferPortLoadUntilKeyboardRelease();
            vm.EndKeyboardWiring();
            Assert.Single(posted);
        }

        [Fact]
        public async Task TestPatternsAndTheBlackScreenReachTheDevice()
        {
            DisplayControlService.Instance.SetDeviceModel(_model);

            await Call<object>(cb => DisplayControlService.Instance.SetSolidColorTest(0xFF0000, cb));
            await Call<object>(cb => DisplayControlService.Instance.SetGradientTest(0x00FF00, 1, cb));
            await Call<object>(cb => DisplayControlService.Instance.SetGridTest(4, cb));
            await Call<object>(DisplayControlService.Instance.CloseTest);
            await Call<ScreenStatusData>(cb => DisplayControlService.Instance.SetBlackScreenValue(false, cb));

            Assert.Equal(0xFF0000, (int)_device.RequestsTo("/terminal/core/v1/screen/test/solidcolor").Single().Json()["color"]);
            var gradient = _device.RequestsTo("/terminal/core/v1/screen/test/gradient").Single().Json();
            Assert.Equal((0x00FF00, 1), ((int)gradient["color"], (int)gradient["orientation"]));
            Assert.Equal(4, (int)_device.RequestsTo("/terminal/core/v1/screen/test/grid").Single().Json()["gridMode"]);
            Assert.Equal("PUT", _device.RequestsTo("/terminal/core/v1/screen/test/close").Single().Method);
            // black screen is the screen's CLOSE state, normal display is OPEN
            Assert.Equal("CLOSE", (string)_device.RequestsTo("/terminal/core/v1/screen/status").Single().Json()["status"]);
        }
    }
}
