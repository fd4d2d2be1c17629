using System.Net;
using System.Reflection;
using Brireria.Bll.Device;
using Brireria.Bll.Device.Log;
using Brireria.Bll.Device.Control;
using Brireria.Bll.Device.Maintenance;
using Brireria.Bll.JTTraffic;
using Brireria.Bll.Model.Device;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;
using Brireria.UI.Toolsmenu.SshShell.Models;
using Brireria.UI.Toolsmenu.SshShell.Services;
using Brireria.Core.Device.Model.JTTraffic;
using Brireria.Core.Device.Control.Tools.Model;
using Brireria.UI.Toolsmenu.ViewModel;
using Device.Standin;
using Program.Tests.DB;
using Program.Tests.Device;
using Xunit;
using static Program.Tests.Device.StandinDevice;

namespace Program.Tests.UIToolsmenu
{
    /// <summary>
    /// The debug tools' device and local jobs below their view models: SSH switch-on, system log settings, the
    /// signalling-protocol switch and certificate upload, the encryption and public-SDK windows' calls, the user
    /// software list's calls, and the SSH window's device selection.
    /// The ADB/485/play-service switches run only through WPF (dispatcher, result box);
    /// the settings dialogs' view models read their texts from the WPF resources when they are made.
    /// </summary>
    [Collection(Program.Tests.DB.LocalDbCollection.Name)]
    public class DebugToolsTests : IDisposable
    {
        private readonly DeviceDb _db = new();
        private readonly DeviceStandin _device = new();
        /// <summary>
        /// A unique temporary folder for the APK and certificate files; Dispose deletes it
        /// recursively.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "tools-" + Guid.NewGuid().ToString("N"));

        public DebugToolsTests() => Directory.CreateDirectory(_folder);

        public void Dispose()
        {
            _device.Dispose();
            _db.Dispose();
            Directory.Delete(_folder, true);
        }

        [Fact]
        public async Task SshIsSwitchedOnBeforeTheShellConnects()
        {
            var device = _device.LoggedIn("SN-SSH");
            var preparer = new SshShellDevicePreparer();

            // A logged-in device that supports SSH comes back Ready within the 5000 ms limit.
            Assert.Equal(SshShellDevicePreparer.PrepareResult.Ready, await preparer.PrepareAsync(device, 5000, CancellationToken.None));
            // The switch-on request is the only call to the service-status endpoint, and its first
            // entry is inspected.
            var sent = _device.RequestsTo("/terminal/core/v1/service/status").Single().Json()["serviceStatus"][0];
            // The request asks for SSH with state 1 and persisted set to false.
            Assert.Equal(("SSH", 1, false), ((string)sent["type"], (int)sent["state"], (bool)sent["persisted"]));

            // a refusal, a device not ready and a device without SSH
            _device.Map("PUT", "/terminal/core/v1/service/status", _ => DeviceResponse.Json(500, new { }));
            Assert.Equal(SshShellDevicePreparer.PrepareResult.PrepareFailed, await preparer.PrepareAsync(device, 5000, CancellationToken.None));
            DeviceListService.Instance.LoginOut(device);
            // Once the device is logged out the result is NeedLogin.
            Assert.Equal(SshShellDevicePreparer.PrepareResult.NeedLogin, await preparer.PrepareAsync(device, 5000, CancellationToken.None));
            device.DeviceType = DeviceType.Box;
            // The device is still logged out here, yet the result is NotSupported, so the
            // device-type check comes before the login check.
            Assert.Equal(SshShellDevicePreparer.PrepareResult.NotSupported, await preparer.PrepareAsync(device, 5000, CancellationToken.None));
            device.DeviceType = DeviceType.VirtualDevice;
            // A virtual device is answered with DemoMode, also while logged out.
            Assert.Equal(SshShellDevicePreparer.PrepareResult.DemoMode, await preparer.PrepareAsync(device, 5000, CancellationToken.None));
        }

        [Fact]
        public async Task SystemLogSettingsAreWrittenToAndReadFromTheDevice()
        {
            // The log service acts on whatever device model was last set.
            LogService.Instance.SetDeviceModel(_device.Model("SN-SYSLOG"));
            // Sets the base path, the modes, level "W" and the size limits 512 and 64.
            var set = await Call<object>(cb => LogService.Instance.SetSysLogConfig(
                new SetSysLogConfigPara { BasePath = "/sdcard/log", Mode = "android,kernel", Level = "W", TotalLimitSize = 512, SingleLimitSize = 64 }, cb));
            Assert.True(set.IsSuccess);

            var read = await Call<SysLogConfigPara>(cb => LogService.Instance.GetSysLogConfig(cb));
            // Every field written above is read back unchanged.
            Assert.Equal(("/sdcard/log", "android,kernel", "W", 512, 64),
                (read.Data.BasePath, read.Data.Mode, read.Data.Level, read.Data.TotalLimitSize, read.Data.SingleLimitSize));
        }

        [Fact]
        public async Task TheSignallingProtocolIsSwitchedOnTheSelectedDeviceAndReadBack()
        {
            // what SwitchingProtocolViewModel.ApplySelectedDevice binds, then its confirm and its readback
            _device.AnswerAsJt();
            PartialUpdateService.Instance.SetDeviceModel(_device.LoggedIn("SN-PROTOCOL"));

            var set = await Call<SwitchingProtocol>(cb => PartialUpdateService.Instance.SetSwitchingProtocol(new SwitchingProtocol { Protocol = 8 }, cb));
            // The getter takes only the callback, so the method group is passed to Call directly.
            var read = await Call<SwitchingProtocol>(PartialUpdateService.Instance.GetSwitchingProtocol);

            Assert.True(set.IsSuccess);
            Assert.Equal(new byte[] { 8 }, _device.Jt.Settings[0x06]);
            Assert.Equal(8, read.Data.Protocol);
        }

        [Fact]
        public async Task TheEncryptionLevelIsSetOnAJtDeviceAndReadBack()
        {
            // the encryption window's confirm, then its readback when it opens again
            _device.AnswerAsJt();
            PartialUpdateService.Instance.SetDeviceModel(_device.LoggedIn("SN-ENCRYPT"));

            // Only the encryption level is read back below; the password and key are sent but not
            // checked.
            var set = await Call<Encryption>(cb => PartialUpdateService.Instance.SetEncryption(new Encryption { Encry = 1, Password = "pass_1", PasswordKey = "12345678" }, cb));
            var read = await Call<Encryption>(PartialUpdateService.Instance.GetEncryption);

            Assert.True(set.IsSuccess);
            // The level written (1) comes back from the device.
            Assert.Equal(1, read.Data.Encry);
        }

        [Fact]
        public async Task ThePublicSdkReceiverIsSetOnAJtDevice()
        {
            // the public-SDK window reads the device's receiver when it opens and applies it with the IP typed
            _device.AnswerAsJt();
            PartialUpdateService.Instance.SetDeviceModel(_device.LoggedIn("SN-PUBLICSDK"));
            // Starts from what the device reports, so only the IP changes and the other receiver
            // fields keep the device's values.
            var sdk = (await Call<PublicSdk>(PartialUpdateService.Instance.GetPublicSDK)).Data;
            sdk.IP = "127.0.0.1";

            Assert.True((await Call<PublicSdk>(cb => PartialUpdateService.Instance.SetPublicSDK(sdk, cb))).IsSuccess);
            var read = (await Call<PublicSdk>(PartialUpdateService.Instance.GetPublicSDK)).Data;
            // The new IP is read back from the device.
            Assert.Equal("127.0.0.1", read.IP);
        }

        [Fact]
        public async Task AnInstalledAppIsListedRunAndStopped()
        {
            // the APK install of the user software tab, then its list, run and stop
            var device = _device.LoggedIn("SN-APPS");
            // The APK is named after its package, and that package name is what the installed list
            // reports.
            var apk = Path.Combine(_folder, "com.example.player.apk");
            File.WriteAllBytes(apk, new byte[] { 1, 2, 3 });
            // Installed the way the user software tab does it; the call must report success before
            // the lists are read.
            Assert.True(await Call<bool>(cb => UpgradeService.Instance.UpgradeApk(device, apk, false, false, cb)));
            ToolsService.Instance.SetDeviceModel(device);
            // Running package names joined with commas; an empty string means nothing is running.
            async Task<string> Running() => string.Join(",", (await Call<InstalledAppInfoList>(ToolsService.Instance.GetRunningSoftwareInfo)).Data.AppInfos.Select(a => a.PackageName));

            // The device lists exactly one installed app.
            var installed = (await Call<InstalledAppInfoList>(ToolsService.Instance.GetInstalledSoftwareInfo)).Data.AppInfos.Single();
            // Installed but not yet running.
            Assert.Equal(("com.example.player", ""), (installed.PackageName, await Running()));
            Assert.True((await Call<object>(cb => ToolsService.Instance.RunSoftware(new RunSoftwareRequest { PackageName = installed.PackageName }, cb))).IsSuccess);
            Assert.Equal("com.example.player", await Running());
            Assert.True((await Call<object>(cb => ToolsService.Instance.StopSoftware(new RunSoftwareRequest { PackageName = installed.PackageName }, cb))).IsSuccess);
            // Stopping leaves no running app.
            Assert.Equal("", await Running());
        }

        [Fact]
        public async Task TheNationalStandardCertificateIsUploadedToItsDevicePath()
        {
            var pfx = Path.Combine(_folder, "server.pfx");
            File.WriteAllBytes(pfx, new byte[] { 1, 2, 3 });
            // The certificate goes to the device bound here.
            PlayControlService.Instance.SetDeviceModel(_device.Model("SN-JT"));

            var result = await Call<brireria.Core.Device.Model.Publish.GatewayFilePath>(cb =>
                PlayControlService.Instance.SetFile(pfx, "sdcard/nova/viplex_terminal/ca/sm2.server1.both.pfx", cb));

            Assert.True(result.IsSuccess);
            // The upload's fileName query value is the last segment of the target path.
            Assert.Equal("sm2.server1.both.pfx", _device.RequestsTo(DeviceStandin.UploadPath).Single().QueryValue("fileName"));
        }

        [Fact]
        public void TheShellWindowFollowsOnlyASingleSelectedDevice()
        {
            // The private static helper the SSH window uses to pick a device from the current
            // selection.
            var extract = typeof(SshShellWindowManager).GetMethod("TryExtractSelectedDevice", BindingFlags.NonPublic | BindingFlags.Static)!;
            // Wraps the helper; a null selection is passed as a single null argument.
            DeviceModel Extract(object selection) => (DeviceModel)extract.Invoke(null, new[] { selection });
            var device = new DeviceModel { Sn = "SN-1" };
            var item = new TreeDeviceItemModel(device, 1);

            // A bare device model is accepted as it is.
            Assert.Same(device, Extract(device));
            Assert.Same(device, Extract(item));
            // A one-element list is accepted whether it is typed as the base tree item or as the
            // device item.
            Assert.Same(device, Extract(new List<TreeItemModel> { item }));
            Assert.Same(device, Extract(new List<TreeDeviceItemModel> { item }));
            // Two selected devices give no device, so the shell does not follow either one.
            Assert.Null(Extract(new List<TreeDeviceItemModel> { item, new TreeDeviceItemModel(new DeviceModel { Sn = "SN-2" }, 1) }));
            // A group node and a null selection give no device either.
            Assert.Null(Extract(new TreeGroupItemModel(new DeviceGroupModel())));
            Assert.Null(Extract(null));
        }

        [Fact]
        public void TheShellHistoryKeepsTheNewestItemsWhenFull()
        {
            // With these constructor arguments, six appends must leave only the three newest
            // items.
            var history = new BoundedObservableCollection<int>(5, 2);
            foreach (var i in Enumerable.Range(1, 6))
            {
                history.Append(i);
            }

            // The oldest items 1, 2 and 3 have been dropped.
            Assert.Equal(new[] { 4, 5, 6 }, history.Items);
        }

        [Fact]
        public void TheRealTimeLogPicksTheLocalAddressOnTheDevicesSubnet()
        {
            // Private static helper the real-time log uses to choose the local address facing the
            // device.
            var same = typeof(DebugToolsViewModel).GetMethod("IsInSameSubnet", BindingFlags.NonPublic | BindingFlags.Static)!;
            bool Same(string device, string nic, string mask) => (bool)same.Invoke(null, new object[] { IPAddress.Parse(device), IPAddress.Parse(nic), IPAddress.Parse(mask) });

            Assert.True(Same("192.168.1.20", "192.168.1.5", "255.255.255.0"));
            Assert.False(Same("192.168.2.20", "192.168.1.5", "255.255.255.0"));
            Assert.True(Same("10.1.200.3", "10.1.0.9", "255.255.0.0"));
        }
    }
}
