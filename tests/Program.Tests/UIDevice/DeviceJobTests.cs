using System.Net;
using Base.MessageCenter;
using Brireria.Base.DB.DAL.DapperData;
using Brireria.Bll.Device;
using Brireria.Bll.Model.Device;
using Brireria.UI.Device.ViewModel;
using brireria.Core.Device;
using brireria.Core.Device.DAL.DBModel;
using brireria.Core.Device.Model.Device;
using Device.Standin;
using Program.Tests.DB;
using Program.Tests.Device;
using Xunit;
using static Program.Tests.Device.StandinDevice;

namespace Program.Tests.UIDevice
{
    /// <summary>
    /// Device jobs whose view models hold no WPF types, against the device stand-in: adding a device
    /// by IP, changing the password of the selected devices, the static-IP notice.
    /// Login (its view model has Visibility properties and a DispatcherTimer), rename and the demo
    /// device dialog (resources and ResultBox in the view model), the work shell (WPF pages) and the
    /// upgrade list (reads Application resources when built) are WPF-only.
    /// </summary>
    [Collection(LocalDbCollection.Name)]
    public class DeviceJobTests : IDisposable
    {
        private readonly DeviceDb _db = new();
        private readonly DeviceStandin _device = new("SN-JOB");

        public void Dispose()
        {
            _device.Dispose();
            _db.Dispose();
        }

        [Fact]
        public async Task ADeviceAddedByItsIpIsFoundWhereTheBroadcastDoesNotReach()
        {
            var searchByIp = new SearchDeviceByIpViewModel { ConfirmAction = DeviceManager.Instance.AddSearchIps };
            searchByIp.IpAddress = "10.0.0";
            Assert.False(searchByIp.Confirm());
            searchByIp.IpAddress = "300.1.1.1";
            Assert.False(searchByIp.Confirm());
            Assert.DoesNotContain("300.1.1.1", DeviceManager.Instance.SearchIps);

            searchByIp.IpAddress = " " + DeviceStandin.IpAddress + " ";
            Assert.True(searchByIp.Confirm());
            Assert.Contains(DeviceStandin.IpAddress, DeviceManager.Instance.SearchIps);

            // the search address answers nobody; only the added IP reaches the stand-in
            await SearchUntilFound(new IPEndPoint(IPAddress.Parse("127.0.0.2"), _device.DiscoveryPort), "SN-JOB");
        }

        [Fact]
        public async Task ThePasswordIsChangedOnEachLoggedInDeviceAndKept()
        {
            var logged = _device.LoggedIn("SN-JOB");
            var notLogged = _device.Listed("SN-ONLINE", DeviceStatus.OnlineNotLogged);
            var viewModel = new ChangePasswordViewModel(new List<DeviceModel> { logged, notLogged }) { NewPassword = "n3w-pass" };

            var results = await viewModel.ChangeAsync();

            Assert.Equal(new[] { ("SN-JOB", true, (string)null), ("SN-ONLINE", false, "Device_ChangePwdFailed") },
                results.Select(r => (r.Sn, r.Success, r.FailReason)).ToArray());
            Assert.Equal("n3w-pass", _device.Password);
            Assert.Equal("n3w-pass", logged.Password);
            Assert.Equal("n3w-pass", new DataAccessBase<DeviceModelEntity>().SelectByPrimaryKey("SN-JOB").Password);

            // the device refuses when the kept password is no longer its password
            logged.Password = "stale";
            var refused = await new ChangePasswordViewModel(new List<DeviceModel> { logged }) { NewPassword = "other" }.ChangeAsync();
            Assert.False(refused.Single().Success);
            Assert.Equal("n3w-pass", _device.Password);
        }

        /// <summary>The notice as the page holds it; selection arrives here directly instead of through the dispatcher.</summary>
        private sealed class Notice : StaticIPNoticeViewModel
        {
            protected override void SubscribeEvent()
            {
            }

            public void Select(TreeItemModel item) => OnSelectDeviceTreeItem(item);

            public void SelectList(List<TreeDeviceItemModel> devices) => OnTreeDeviceItemListSelectChanged(devices);
        }

        [Fact]
        public void TheStaticIpNoticeHidesUntilAnotherSingleSelection()
        {
            var device = new TreeDeviceItemModel(_device.Listed("SN-STATIC", DeviceStatus.IPNotSet), 1);
            var notice = new Notice();
            notice.OnLoaded();
            notice.Select(device);
            Assert.True(notice.IsMainContentVisible);
            // no network information has arrived from the device
            Assert.Null(notice.ConfirmedDhcp);
            MessageCenter.Instance.Publish(this, new MessageEventArgs("DeviceOriginalNetworkInfoReceived", Tuple.Create("SN-STATIC", 1)));
            Assert.Null(notice.ConfirmedDhcp);

            notice.IKnowCommand.Execute(null);
            Assert.False(notice.IsMainContentVisible);
            notice.SelectList(new List<TreeDeviceItemModel> { device });
            Assert.False(notice.IsMainContentVisible);
            notice.Select(device);
            Assert.True(notice.IsMainContentVisible);
            notice.OnUnLoad();
        }
    }
}
