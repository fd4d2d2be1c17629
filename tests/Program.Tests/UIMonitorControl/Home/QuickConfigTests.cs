/*
 * Exports a source device's settings through the shared QuickConfigService to a file, then imports
 * chosen items from that file into other devices and checks what each device was sent. The
 * constructor registers three handlers on the service, each built on the source model. Each test
 * exports through ExportAsync, which records the file so that Dispose deletes it. Values are
 * seeded with Store on the source, failures are forced with Map on the receiving device, and
 * RequestsTo shows what an import sent. The class joins MonitorHomeCollection, so it never runs in
 * parallel with the other tests that use the same shared services.
 */
using brireria.Core.Device.Control.PlayControl.Model;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;
using Brireria.Bll.Device.Control;
using Brireria.Bll.Device.QuickConfig;
using Brireria.Bll.Device.QuickConfig.Handlers;
using Brireria.Bll.Device.QuickConfig.Models;
using Brireria.UI.MonitorControl.ViewModel.QuickConfig;
using Device.Standin;
using Newtonsoft.Json.Linq;
using Program.Tests.Device;
using Xunit;
using static Program.Tests.Device.StandinDevice;

namespace Program.Tests.UIMonitorControl.Home
{
    /// <summary>Quick config: export of a device's settings to a .vnnoxbackup file and import of chosen items into devices (stand-ins).</summary>
    [Collection(MonitorHomeCollection.Name)]
    public class QuickConfigTests : IDisposable
    {
        /// <summary>
        /// Paths whose stored values are seeded on the source and whose received requests are
        /// checked on the target.
        /// </summary>
        private const string ModePath = "/terminal/core/v1/screen/status/mode";
        private const string TimingPath = "/terminal/core/v1/screen/status/timing";
        private const string TimePath = "/terminal/core/v1/time/correct";
        private const string ScreenConfigPath = "/terminal/core/v1/screen/config";

        private readonly DeviceStandin _source = new("SN-QC-A");
        private readonly DeviceStandin _target = new("SN-QC-B");
        private readonly DeviceModel _sourceModel;
        private readonly DeviceModel _targetModel;
        /// <summary>
        /// Every exported or hand-written file is added here so that Dispose deletes it.
        /// </summary>
        private readonly List<string> _files = new();
        private readonly QuickConfigService _service = QuickConfigService.Instance;

        public QuickConfigTests()
        {
            _sourceModel = _source.Model("SN-QC-A");
            // The alias becomes the file name prefix, which is why the first test expects a name
            // starting with "Hall_".
            _sourceModel.AliasName = "Hall";
            _targetModel = _target.Model("SN-QC-B");
            // The keys name the items in the file and in import lists, and the order in which they
            // are registered sets the order PrepareImportItemsAsync lists them in.
            _service.Register("screenState", new ScreenStateHandler(_sourceModel));
            _service.Register("timeSync", new TimeSyncHandler(_sourceModel));
            _service.Register("screenTopology", new ScreenTopologyHandler(_sourceModel));
        }

        public void Dispose()
        {
            _source.Dispose();
            _target.Dispose();
            // Files are deleted after the devices are disposed, and File.Delete does not throw for
            // a path that is already gone.
            _files.ForEach(File.Delete);
        }

        private async Task<string> ExportAsync()
        {
            // The returned value is the path of the written file, which the tests read and import
            // from.
            var file = await _service.ExportAllAsync(_sourceModel, null, CancellationToken.None);
            _files.Add(file);
            return file;
        }

        [Fact]
        public async Task SettingsExportedFromOneDeviceAreImportedIntoAnother()
        {
            // Only mode and timing are seeded, and the time config comes from what the device
            // already holds. No screen config is stored, so screenTopology is left out of the
            // file.
            _source.Store(ModePath, "{\"mode\":\"TIMING\"}");
            _source.Store(TimingPath, "{\"conditions\":[{\"status\":\"CLOSE\",\"cron\":\"0 0 22 * * ?\"}]}");

            var file = await ExportAsync();

            Assert.EndsWith(QuickConfigService.FileExtension, file);
            Assert.StartsWith("Hall_", Path.GetFileName(file));
            var items = await _service.PrepareImportItemsAsync(file, _targetModel, null, CancellationToken.None);
            // in registration order, only the items the file holds (no screen configuration was readable)
            Assert.Equal(new[] { "screenState", "timeSync" }, items.Select(x => x.JsonKey));

            var completed = new List<(int, int, bool)>();
            // The selection order is timeSync, then screenState. The callback gets a 1-based index
            // and the total, so two items give (1, 2) and then (2, 2).
            var results = await _service.ImportAllAsync(_targetModel, file, new List<string> { "timeSync", "screenState" }, null,
                (index, total, result) => completed.Add((index, total, result.IsSuccess)), CancellationToken.None);

            Assert.All(results, r => Assert.True(r.IsSuccess));
            Assert.Equal(new[] { (1, 2, true), (2, 2, true) }, completed);
            // Each path gets exactly one request on the target: the mode, the timing condition,
            // and the time config with enable set to true.
            Assert.Equal("TIMING", (string)_target.RequestsTo(ModePath).Single().Json()["mode"]);
            Assert.Equal("0 0 22 * * ?", (string)_target.RequestsTo(TimingPath).Single().Json()["conditions"][0]["cron"]);
            Assert.True((bool)_target.RequestsTo(TimePath).Single().Json()["enable"]);
        }

        [Fact]
        public async Task AnImportedVolumeIsWhatTheVolumePageReads()
        {
            _service.Register("playConfig", new PlayConfigHandler(_sourceModel));
            // PlayControlService works on one device at a time, so it is pointed at the source to
            // set volume 30 and later at the target to read the volume back.
            PlayControlService.Instance.SetDeviceModel(_sourceModel);
            await Call<VolumeValue>(cb => PlayControlService.Instance.SetVolume(30, cb));
            var file = await ExportAsync();

            var result = (await _service.ImportAllAsync(_targetModel, file, new List<string> { "playConfig" }, null, null, CancellationToken.None)).Single();

            Assert.True(result.IsSuccess);
            PlayControlService.Instance.SetDeviceModel(_targetModel);
            // Ratio carries the volume: the 30 written on the source comes back from the target
            // after the import.
            Assert.Equal(30, (int)(await Call<VolumeValue>(PlayControlService.Instance.GetVolume)).Data.Ratio);
        }

        [Fact]
        public async Task FileFormatAndImportRules()
        {
            _source.Store(ModePath, "{\"mode\":\"MANUALLY\"}");
            var file = await ExportAsync();

            // the file: version and device, then one object per item with what could be read (the timing list and the
            // screen configuration could not)
            var root = JObject.Parse(File.ReadAllText(file));
            // The root carries fileVersion and sn, then one object per item, keyed by the item's
            // registration name.
            Assert.Equal(QuickConfigService.FileVersion, (int)root["fileVersion"]);
            Assert.Equal("SN-QC-A", (string)root["sn"]);
            // screenState holds only mode because timing had nothing stored, and screenTopology
            // has no object at all because no screen config was stored.
            Assert.Equal(new[] { "mode" }, ((JObject)root["screenState"]).Properties().Select(p => p.Name));
            Assert.Null(root["screenTopology"]);

            // a sub-item the device refuses fails the item and says which one; an item missing from the file fails
            _target.Map("PUT", ModePath, _ => DeviceResponse.Json(500, new { message = "busy" }));
            // Results follow the order of the requested keys, so results[0] is screenState and
            // results[1] is screenTopology.
            var results = await _service.ImportAllAsync(_targetModel, file, new List<string> { "screenState", "screenTopology" }, null, null, CancellationToken.None);
            Assert.False(results[0].IsSuccess);
            Assert.Equal("mode", results[0].SubItemResults.Single(x => !x.IsSuccess).SubKey);
            Assert.False(results[1].IsSuccess);
            Assert.Empty(results[1].SubItemResults);

            // a device with nothing readable gives no file
            _source.Store(ModePath, null);
            // With mode and time cleared, and timing and screen config never stored, nothing is
            // readable, so the export throws instead of writing a file.
            _source.Store(TimePath, null);
            await Assert.ThrowsAsync<InvalidOperationException>(() => _service.ExportAllAsync(_sourceModel, null, CancellationToken.None));

            // a JSON file that is not a quick config file is refused
            var other = Path.Combine(Path.GetTempPath(), $"other_{Guid.NewGuid():N}{QuickConfigService.FileExtension}");
            // This is valid JSON with an item object, but it lacks the fileVersion and sn that an
            // export writes.
            File.WriteAllText(other, "{\"screenState\":{}}");
            _files.Add(other);
            await Assert.ThrowsAsync<InvalidDataException>(() => _service.PrepareImportItemsAsync(other, _targetModel, null, CancellationToken.None));
        }

        [Fact]
        public async Task ScreenTopologyImportNeedsTheFinishNotice()
        {
            _source.Store(ScreenConfigPath, "{\"screenAttributes\":[{\"xCount\":2,\"yCount\":1}]}");
            var file = await ExportAsync();

            // Importing the topology returns a result that asks for a completing step and carries
            // the data that step needs.
            var result = (await _service.ImportAllAsync(_targetModel, file, new List<string> { "screenTopology" }, null, null, CancellationToken.None)).Single();

            Assert.True(result.RequiresCompleteAction);
            var data = Assert.IsType<ScreenTopologyHandler.CompleteTopologyData>(result.CompleteActionData);
            var warned = false;
            // The cast gives access to CompleteTopologyImportAsync on the handler registered under
            // "screenTopology".
            var handler = (ScreenTopologyHandler)_service.GetHandler("screenTopology");
            // On success, completion sends one request to the finished path and calls the warning
            // callback.
            Assert.True(await handler.CompleteTopologyImportAsync(_targetModel, data, () => warned = true));
            Assert.True(warned);
            Assert.Single(_target.RequestsTo(ScreenConfigPath + "/finished"));

            // refused notice: no reboot warning
            _target.Map("PUT", ScreenConfigPath + "/finished", _ => DeviceResponse.Json(500, new { message = "busy" }));
            warned = false;
            // With the finished notice refused, completion returns false and the warning callback
            // is not called.
            Assert.False(await handler.CompleteTopologyImportAsync(_targetModel, data, () => warned = true));
            Assert.False(warned);
        }

        [Fact]
        public async Task BatchQuickConfigImportsIntoEachDeviceAndKeepsGoingAfterAFailure()
        {
            _source.Store(ModePath, "{\"mode\":\"TIMING\"}");
            var file = await ExportAsync();
            using var third = new DeviceStandin("SN-QC-C");
            third.Map("PUT", ModePath, _ => DeviceResponse.Json(500, new { message = "busy" }));
            // The failing device is listed first, so a success after it shows that the batch keeps
            // going past a failure.
            using var batch = new BatchQuickConfigViewModel(new[] { third.Model("SN-QC-C"), _targetModel });

            await batch.PrepareAsync(file);
            // After PrepareAsync, every item in the file is selected without any further step.
            Assert.All(batch.ConfigItems, x => Assert.True(x.IsSelected));
            await batch.ImportAsync();

            // The states follow the order in which the devices were given to the view model.
            Assert.Equal(new[] { BatchQuickConfigDeviceItem.ImportState.Failed, BatchQuickConfigDeviceItem.ImportState.Success },
                batch.Devices.Select(x => x.State));
            Assert.Single(_target.RequestsTo(ModePath));
            // IsImporting is cleared once ImportAsync returns, even though one device failed.
            Assert.False(batch.IsImporting);
        }
    }
}
