using Brireria.Base.Utils.Helper;
using Brireria.Bll.Device.Maintenance;
using Brireria.Bll.Model.Upgrade;
using brireria.Core.Device.Model.Auth;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;
using CloudPlatform.Standin;
using Xunit;

namespace Program.Tests.UIDevice
{
    /// <summary>
    /// The online upgrade probe: the cloud lookup OnlineUpgradeViewModel runs for each online device,
    /// against the cloud stand-in. The upgrade view models themselves (the list reads Application
    /// resources when built), the package panel (its commands raise CanExecuteChanged through the WPF
    /// dispatcher), login (Visibility, DispatcherTimer) and resize (ResultBox, SharePreference.SetValue
    /// and the DispatcherPriority publish) are WPF-only.
    /// </summary>
    public class OnlineUpgradeTests
    {
        [Fact]
        public async Task TheCloudOffersADeviceItsPackageAndOthersNone()
        {
            using var cloud = new CloudPlatformStandin();
            cloud.DevicePackages["SN-OTA"] = new CloudDevicePackage
            {
                Version = "V2.0.0", Size = 1024, UpgradePackageType = "3", Url = cloud.BaseUrl + "pkg/sys.zip", Md5 = "m5", DescriptionZh = "修复",
            };
            DeviceModel Device(string sn) => new() { Sn = sn, ProductName = "T3 Pro", Version = new FirmwareVersionInfo { SystemVersion = "V1.0.0", TerminalMainVersion = "3.0" } };

            // as OnlineUpgradeViewModel awaits it, with DomainUrl as the node
            Task<ResultData<GetUpgradePackageResult>> Probe(string sn) => TaskAsyncHelper.RunWithParamSync<ResultData<GetUpgradePackageResult>>(
                cb => new UpgradeExecuter(Device(sn)).GetUpgradePackafeInfo(cloud.BaseUrl, cb));

            var offered = await Probe("SN-OTA");
            Assert.True(offered.IsSuccess);
            Assert.Equal((cloud.BaseUrl + "pkg/sys.zip", "m5", "V2.0.0", 1024, true), (offered.Data.Url, offered.Data.Checksum.Md5, offered.Data.Version, offered.Data.Size, offered.Data.IsSystemPackage));
            var sent = Assert.Single(cloud.Requests);
            Assert.False(sent.IsAuthenticated);
            Assert.Equal(("SN-OTA", "T3 Pro", "V1.0.0"), (sent.Query["sn"], sent.Query["productName"], sent.Query["systemVersion"]));

            // no package for this device: the view model adds no row for it
            Assert.False((await Probe("SN-NONE")).IsSuccess);
        }
    }
}
