/*
 * Drives the device upgrade and degrade flows against a standin device that serves mapped
 * endpoints, records requests and stored files, and can reboot and answer discovery. Each test
 * builds executors over one device model and feeds them a local package file. The state callbacks
 * are either queued or complete a TaskCompletionSource once a terminal state arrives, and the test
 * then checks the uploaded bytes, the command JSON and the order of states. One test also runs the
 * device-list search with shortened timings and waits on MessageCenter status events; it saves the
 * static search settings first and restores them in a finally block.
 */
using System.Collections.Concurrent;
using System.Net;
using Base.MessageCenter;
using Brireria.Bll.Device;
using Brireria.Bll.Device.Maintenance;
using Brireria.Bll.Model.Upgrade;
using brireria.Core.Device.Model.Auth;
using brireria.Core.Device.Model.Device;
using Brireria.Core.Device.Model.Upgrade;
using Brireria.UI.Device.ViewModel.Configuration;
using Device.Standin;
using Program.Tests.DB;
using Program.Tests.Device;
using Xunit;
using static Program.Tests.Device.StandinDevice;

namespace Program.Tests.Bll.Device
{
    [Collection(LocalDbCollection.Name)]
    public class UpgradeTests : IDisposable
    {
        /// <summary>
        /// Device endpoints whose requests are mapped or inspected below: the OTA state poll, the
        /// local upgrade command and the feasibility check.
        /// </summary>
        private const string OtaState = "/terminal/core/v1/upgrade/ota/state";
        private const string Command = "/terminal/core/v1/upgrade/local";
        private const string Check = "/terminal/core/v1/upgrade/check";
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own standin and mapped
        /// responses or recorded requests never carry over between tests.
        /// </summary>
        private readonly DeviceStandin _device = new("SN-UPG");
        /// <summary>
        /// A unique temp path per instance keeps repeated or parallel runs from sharing the
        /// package; Dispose deletes it.
        /// </summary>
        private readonly string _package = Path.Combine(Path.GetTempPath(), "pkg-" + Guid.NewGuid().ToString("N") + ".nuzip");
        private readonly DeviceModel _model;

        public UpgradeTests()
        {
            // 4096 bytes whose values cycle through 0..255, so the byte-for-byte comparison of the
            // uploaded file catches truncation or reordering; the length matches the Size given in
            // the first test's request.
            File.WriteAllBytes(_package, Enumerable.Range(0, 4096).Select(i => (byte)i).ToArray());
            _model = _device.Model("SN-UPG");
            _model.ProductName = "T3";
            // Two version fields: the system version is compared for system packages and the
            // terminal main version otherwise, as the checks in the last test show.
            _model.Version = new FirmwareVersionInfo { SystemVersion = "V1.2.0", TerminalMainVersion = "3.1.0" };
            _model.SFConfig = new SupportedFunctionConfig { ConfigInfo = new SupportedFunctionConfig.FunctionConfigInfo { UpgProgressForOffline = true } };
        }

        public void Dispose()
        {
            _device.Dispose();
            File.Delete(_package);
        }

        [Fact]
        public async Task ALocalSystemPackageIsUploadedCommandedAndFollowedByItsOtaState()
        {
            // Successive OTA polls get "upgrading" at 40, then "failed" with code 1005; once the
            // queue is empty every further poll answers a bare failure, so any extra polls still
            // end in failure.
            var answers = new ConcurrentQueue<string>(new[]
            {
                "{\"state\":\"upgrading\",\"progress\":40}",
                "{\"state\":\"failed\",\"progress\":40,\"errorCode\":1005}",
            });
            _device.Map("GET", OtaState, _ => DeviceResponse.Raw(200, answers.TryDequeue(out var a) ? a : "{\"state\":\"failed\"}"));
            var states = new ConcurrentQueue<(UpgradeState, BaseUpgradeResult)>();
            // RunContinuationsAsynchronously keeps the awaiting test code off the thread that
            // invokes the state callback.
            var ended = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

            new UpgradeExecuter(_model, Task.FromResult("md5-of-package")).OnUpgrade(new LocalUpgradeRequest
            {
                LocalPath = _package,
                UpgradeFileName = "update.nuzip",
                Version = "V1.3.0",
                Size = 4096,
                IsSystemPackage = true,
            }, (state, result) =>
            {
                states.Enqueue((state, result));
                // Any of these failure states ends the run; the OTA answers above lead to
                // FailUpgrading.
                if (state is UpgradeState.FailUpgrading or UpgradeState.TransferFailed or UpgradeState.SendUpgradeCommandFailed or UpgradeState.UnknownFailed)
                {
                    ended.TrySetResult();
                }
            });
            // WaitAsync throws TimeoutException after 20 s, failing the test instead of hanging if
            // no failure state arrives.
            await ended.Task.WaitAsync(TimeSpan.FromSeconds(20));

            Assert.Equal(File.ReadAllBytes(_package), _device.Files["/sdcard/upgrade/update.nuzip"]);
            var command = _device.RequestsTo(Command).Single().Json();
            // The command must carry the device-side path of the upload, the md5 given to the
            // executor, the request's version, the system-package flag, the AbPartition update
            // type and isDegrade false for a plain upgrade.
            Assert.Equal(("/sdcard/upgrade/update.nuzip", "md5-of-package", "V1.3.0", true, "AbPartition", false),
                ((string)command["filePath"], (string)command["md5"], (string)command["version"], (bool)command["isSystemPackage"],
                    (string)command["updateType"], (bool)command["isDegrade"]));

            // Distinct keeps the order of first occurrence, so repeated callbacks for one state
            // collapse and only the sequence of state changes is compared.
            var order = states.Select(x => x.Item1).Distinct().ToArray();
            Assert.Equal(new[] { UpgradeState.Transferring, UpgradeState.TransferCompleted, UpgradeState.Upgrading, UpgradeState.OtaUpgrading, UpgradeState.FailUpgrading }, order);
            // The 40 from the first OTA answer appears as the single OtaUpgrading progress.
            Assert.Equal(40, states.Where(x => x.Item1 == UpgradeState.OtaUpgrading).Select(x => ((UpgradeProgress)x.Item2).Progress).Single());
            // The errorCode 1005 in the failed OTA answer is passed through to the final result.
            Assert.Equal(1005, ((UpgradeFailedResult)states.Last().Item2).ErrorCode);
        }

        /// <summary>
        /// The local upgrade as the upgrade page runs it: the shell's tab sets the method UpgradeService picks its
        /// executor by; the logged-in device takes the package and the command, installs it and restarts; the
        /// search sees it go and come back, and auto-login brings it back logged in at the package's version, the
        /// state the executor's success check waits for. (That check, and UpgradeService's own state updates, go
        /// through the WPF dispatcher, so they do not run here.)
        /// </summary>
        [Fact]
        public async Task ALocalUpgradeChosenOnItsTabReachesTheDeviceWhichComesBackLoggedInAtTheNewVersion()
        {
            using var db = new DeviceDb();
            var shell = new UpgradeShellViewModel();
            // Switching tabs both ways shows that each command sets the singleton's method, rather
            // than one value merely being the default.
            shell.OnlineUpgradeCommand.Execute(null);
            Assert.Equal(UpgradeMethodType.OnLine, UpgradeService.Instance.UpgradeMethodType);
            shell.LocalUpgradeCommand.Execute(null);
            Assert.Equal(UpgradeMethodType.LocalUpgrade, UpgradeService.Instance.UpgradeMethodType);

            // A 3 s reboot outlasts the 1.5 s offline timeout set below, so the search reports the
            // device Offline before it comes back.
            _device.RebootTime = TimeSpan.FromSeconds(3);
            var device = _device.LoggedIn("SN-UPG", autoLogin: true);
            // These are static settings shared with other tests in the collection, so they are
            // saved here and restored in finally.
            var previous = (DeviceListService.SearchEndPoint, DeviceListService.SearchInterval, DeviceListService.OfflineTimeout);
            // Discovery is pointed at the standin's own port on loopback, and a 200 ms search
            // interval lets status changes show up well within the test's timeouts.
            DeviceListService.SearchEndPoint = new IPEndPoint(IPAddress.Loopback, _device.DiscoveryPort);
            DeviceListService.SearchInterval = TimeSpan.FromMilliseconds(200);
            DeviceListService.OfflineTimeout = TimeSpan.FromSeconds(1.5);
            var statuses = new ConcurrentQueue<DeviceStatus>();
            var back = new TaskCompletionSource<DeviceModel>(TaskCreationOptions.RunContinuationsAsynchronously);
            using var watch = MessageCenter.Instance.Subscribe("DeviceStatusChangedSN-UPG", (_, e) =>
            {
                var changed = (DeviceModel)e.Data;
                statuses.Enqueue(changed.Status);
                // Completes only on a logged-in status seen after an Offline one, so the logged-in
                // state from before the reboot does not end the wait.
                if (changed.Status == DeviceStatus.OnlineLogged && statuses.Contains(DeviceStatus.Offline))
                {
                    back.TrySetResult(changed);
                }
            });
            try
            {
                DeviceListService.Instance.SearchDevices(_ => { });
                // The feasibility check must pass first; 3.2.0 is the version the device is
                // expected to report after restarting.
                Assert.Equal(CheckIsCanUpgradeResult.CanUpgrade, await new UpgradeExecuter(device).CheckIsCanUpgrade("3.2.0", "{}", false, null));
                var sent = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                new UpgradeExecuter(device, Task.FromResult("md5")).OnUpgrade(
                    new LocalUpgradeRequest { LocalPath = _package, UpgradeFileName = "update.nuzip", Version = "3.2.0", Size = 4096 },
                    (state, _) =>
                    {
                        // Upgrading follows the transfer and marks that the command has gone out;
                        // the rest of the flow is observed through the search.
                        if (state == UpgradeState.Upgrading)
                        {
                            sent.TrySetResult();
                        }
                    });
                await sent.Task.WaitAsync(TimeSpan.FromSeconds(20));

                // Allows up to 30 s for the offline period, the reboot and the auto-login to run
                // their course.
                var returned = await back.Task.WaitAsync(TimeSpan.FromSeconds(30));
                Assert.Equal(File.ReadAllBytes(_package), _device.Files["/sdcard/upgrade/update.nuzip"]);
                Assert.Equal(("3.2.0", 1), (returned.Version.TerminalMainVersion, _device.Reboots));
                // Distinct on the queued statuses gives their order of first appearance: down,
                // then up, then logged in.
                Assert.Equal(new[] { DeviceStatus.Offline, DeviceStatus.OnlineNotLogged, DeviceStatus.OnlineLogged }, statuses.Distinct());
            }
            finally
            {
                // The search is stopped before the settings are restored, so no search keeps
                // running with the shortened timings or the standin's endpoint.
                DeviceListService.StopSearchDevices();
                (DeviceListService.SearchEndPoint, DeviceListService.SearchInterval, DeviceListService.OfflineTimeout) = previous;
            }
        }

        /// <summary>The debug tools' APK install: a package the device does not take ends the install as failed.</summary>
        [Fact]
        public async Task AnApkTheDeviceDoesNotTakeEndsTheInstallAsFailed()
        {
            // Every upload answers 500, so the APK never lands on the device.
            _device.Map("PUT", DeviceStandin.UploadPath, _ => DeviceResponse.Json(500, new { message = "no space" }));

            Assert.False(await Call<bool>(done => UpgradeService.Instance.UpgradeApk(_model, _package, true, false, done)));
            // A failed upload must stop the install before any command is sent.
            Assert.Empty(_device.RequestsTo(Command));
        }

        [Fact]
        public async Task AMissingApkEndsTheInstallAsFailed()
        {
            // A path that does not exist fails before any upload is attempted.
            Assert.False(await Call<bool>(done => UpgradeService.Instance.UpgradeApk(_model, _package + ".missing", true, false, done)));
            Assert.Empty(_device.RequestsTo(DeviceStandin.UploadPath));
        }

        [Fact]
        public async Task ARefusedCommandEndsTheUpgradeAndADegradeIsMarked()
        {
            // Only the command is refused with 500; the transfer itself still succeeds.
            _device.Map("PUT", Command, _ => DeviceResponse.Json(500, new { message = "busy" }));
            var ended = new TaskCompletionSource<(UpgradeState, BaseUpgradeResult)>(TaskCreationOptions.RunContinuationsAsynchronously);

            new DegradeExecuter(_model, Task.FromResult("md5")).OnUpgrade(new LocalUpgradeRequest
            {
                LocalPath = _package,
                UpgradeFileName = "old.nuzip",
                Version = "V1.0.0",
            }, (state, result) =>
            {
                // Transfer states are skipped, so the first other state, here the command failure,
                // is the one captured.
                if (state != UpgradeState.Transferring && state != UpgradeState.TransferCompleted)
                {
                    ended.TrySetResult((state, result));
                }
            });

            var (final, reason) = await ended.Task.WaitAsync(TimeSpan.FromSeconds(20));
            Assert.Equal(UpgradeState.SendUpgradeCommandFailed, final);
            // The HTTP status of the refused command becomes the failure's error code.
            Assert.Equal(500, ((UpgradeFailedResult)reason).ErrorCode);
            // DegradeExecuter marks the command as a degrade even though the device refused it.
            Assert.True((bool)_device.RequestsTo(Command).Single().Json()["isDegrade"]);
            // A refused command ends the run before any OTA state polling.
            Assert.Empty(_device.RequestsTo(OtaState));
        }

        [Fact]
        public async Task APackageIsCheckedForProductAndVersionBeforeTheDeviceIsAsked()
        {
            var executer = new UpgradeExecuter(_model);
            var degrade = new DegradeExecuter(_model);

            // T6 is not the model's product T3, so the check stops locally.
            Assert.Equal(CheckIsCanUpgradeResult.ProductNotSupported, await executer.CheckIsCanUpgrade("V1.3.0", "{}", true, new List<string> { "T6" }));
            // "t3" matches the product name "T3", so the product match ignores case; V1.1.9 is
            // then below the system version V1.2.0 because isSystemPackage is true.
            Assert.Equal(CheckIsCanUpgradeResult.VersionLower, await executer.CheckIsCanUpgrade("V1.1.9", "{}", true, new List<string> { "t3" }));
            // With isSystemPackage false, the terminal main version 3.1.0 is the one compared, and
            // 3.0.10 is below it.
            Assert.Equal(CheckIsCanUpgradeResult.VersionLower, await executer.CheckIsCanUpgrade("3.0.10", "{}", false, null));
            // None of the three local rejections reached the device.
            Assert.Empty(_device.RequestsTo(Check));

            // the device's verdict decides the rest; a refused check is a verification error
            _device.Map("POST", Check, _ => DeviceResponse.Ok(new { result = (int)CheckIsCanUpgradeResult.InsufficientStorageSpace }));
            // V1.10.0 passes the local check against V1.2.0, which holds only if 10 is compared as
            // a number and not as text, and an empty product list does not reject; so the device's
            // InsufficientStorageSpace answer is returned as is.
            Assert.Equal(CheckIsCanUpgradeResult.InsufficientStorageSpace, await executer.CheckIsCanUpgrade("V1.10.0", "{\"v\":1}", true, new List<string>()));
            // The description argument is forwarded unchanged in the check request.
            Assert.Equal("{\"v\":1}", (string)_device.RequestsTo(Check).Single().Json()["description"]);
            _device.Map("POST", Check, _ => DeviceResponse.Ok(new { result = 0 }));
            // A device result of 0 maps to Can for a degrade check.
            Assert.Equal(CheckIsCanUpgradeResult.Can, await degrade.CheckIsCanDegrade("{}", null));
            _device.Map("POST", Check, _ => DeviceResponse.Json(500, new { }));
            // 3.1.0 equals the main version, so it is not rejected as lower and reaches the
            // device, whose 500 answer maps to FeasibilityVerificationError.
            Assert.Equal(CheckIsCanUpgradeResult.FeasibilityVerificationError, await executer.CheckIsCanUpgrade("3.1.0", "{}", false, null));
        }
    }
}
