using System.Collections.Concurrent;
using Brireria.Base.Network.Http;
using Brireria.Base.Network.Http.Interface;
using Brireria.Base.Utils.Helper;
using Brireria.Bll.Device.Maintenance;
using Brireria.Bll.Model.Upgrade;
using brireria.Core.Device.Model.Protocol;
using Brireria.Core.Device.Model.Upgrade;
using CloudPlatform.Standin;
using Config;
using Device.Standin;
using Program.Tests.DB;
using Program.Tests.Device;
using Xunit;

namespace Program.Tests.UIDevice
{
    /// <summary>
    /// The online upgrade against both stand-ins as they start as programs (the cloud serving its catalogue): the
    /// cloud lookup OnlineUpgradeViewModel runs for an online device, the package's download and MD5 check that
    /// DownloadUpgradeFileHelper makes (its callback form posts through the WPF dispatcher, so the client call under
    /// it is made here), then the upload and the device's upgrade command the executor goes on to with the request
    /// UpgradeService.SingleOnlineUpgrade builds.
    /// </summary>
    [Collection(LocalDbCollection.Name)]
    public class OnlineUpgradeTests
    {
        [Fact]
        public async Task TheCloudsPackageForTheDeviceIsDownloadedUploadedAndInstalled()
        {
            using var db = new DeviceDb();
            using var device = new DeviceStandin("SN-OTA");
            using var cloud = new CloudPlatformStandin();
            cloud.LoadCatalogue(Path.Combine(AppContext.BaseDirectory, "catalogue"));
            var model = device.LoggedIn("SN-OTA");

            // as OnlineUpgradeViewModel awaits it, with DomainUrl as the node
            var offered = await TaskAsyncHelper.RunWithParamSync<ResultData<GetUpgradePackageResult>>(
                cb => new UpgradeExecuter(model).GetUpgradePackafeInfo(cloud.BaseUrl, cb));
            Assert.True(offered.IsSuccess);
            var package = offered.Data;
            var fileName = package.Url[(package.Url.LastIndexOf('/') + 1)..];
            var local = Path.Combine(CommonFolderHelper.UpgradePackageFolder, fileName);
            Assert.True((await ((IHttpClient)new NetHttpClient(new HttpClient())).Download<string>(package.Url, null, local, "", (_, _) => { })).IsSuccess);
            Assert.Equal(package.Checksum.Md5, FileManager.GetMD5WithFilePath(local, false));

            var states = new ConcurrentQueue<UpgradeState>();
            var commanded = new TaskCompletionSource<UpgradeState[]>(TaskCreationOptions.RunContinuationsAsynchronously);
            new UpgradeExecuter(model).OnUpgrade(new OnlineUpgradeRequest
            {
                LocalPath = local,
                UpgradeFileName = fileName,
                MD5 = package.Checksum.Md5,
                Version = package.Version,
                Size = package.Size,
                Url = package.Url,
                IsSystemPackage = package.IsSystemPackage,
            }, (state, _) =>
            {
                states.Enqueue(state);
                if (state is UpgradeState.Upgrading or UpgradeState.TransferFailed or UpgradeState.SendUpgradeCommandFailed)
                {
                    commanded.TrySetResult(states.Distinct().ToArray());
                }
            });

            // (the success check that follows the command subscribes through the WPF dispatcher, so it does not run here)
            Assert.Equal(new[] { UpgradeState.Transferring, UpgradeState.TransferCompleted, UpgradeState.Upgrading }, await commanded.Task.WaitAsync(TimeSpan.FromSeconds(30)));
            Assert.Equal(File.ReadAllBytes(local), device.Files["/sdcard/upgrade/" + fileName]);
            var command = device.RequestsTo(DeviceStandin.UpgradeCommandPath).Single().Json();
            Assert.Equal(("/sdcard/upgrade/" + fileName, package.Checksum.Md5, package.Version, true),
                ((string)command["filePath"], (string)command["md5"], (string)command["version"], (bool)command["isSystemPackage"]));
            // the device takes the package's version and restarts
            Assert.Contains("\"systemVersion\":\"" + package.Version + "\"", device.Stored(DeviceStandin.VersionPath));
            Assert.Equal(1, device.Reboots);
        }
    }
}
