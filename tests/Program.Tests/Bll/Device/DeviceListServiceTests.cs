/*
 * Runs the DeviceListService singleton over a fresh local device database and a DeviceStandin. It
 * covers building the tree from stored groups and devices, search and login, rename and
 * resolution, logout and the batch jobs. Each test calls Init first, which waits for the tree the
 * service hands back. DeviceDb.ResetSingletons comes before a later Init so that the tree is
 * rebuilt from what the store holds. Stored reads a column straight from the database, so checks
 * can tell the model's state from the persisted state.
 */
using System.Net;
using Brireria.Base.DB.DAL.DapperData;
using Brireria.Bll.Device;
using Brireria.Bll.Model.Device;
using Brireria.Bll.Model.Upgrade;
using brireria.Core.Device;
using brireria.Core.Device.Control.Auth;
using brireria.Core.Device.DAL.DBModel;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;
using Brireria.Core.Device.Control.TimeManager.Model;
using Brireria.UI.Device.ViewModel.Configuration;
using Device.Standin;
using Program.Tests.DB;
using Program.Tests.Device;
using Xunit;
using static Program.Tests.Device.StandinDevice;

namespace Program.Tests.Bll.Device
{
    [Collection(LocalDbCollection.Name)]
    public class DeviceListServiceTests : IDisposable
    {
        private readonly DeviceDb _db = new();
        private readonly DeviceStandin _device = new("SN-LIST");
        /// <summary>
        /// The service is the shared Instance, not a new object per test. Only the database and the
        /// DeviceStandin are new for each test.
        /// </summary>
        private readonly DeviceListService _service = DeviceListService.Instance;

        public void Dispose()
        {
            _device.Dispose();
            _db.Dispose();
        }

        private TreeGroupItemModel Init(bool isDemo = false)
        {
            // Init reports the tree through its callback. The wait blocks for up to 10 seconds, so
            // a missing callback fails with a timeout instead of hanging.
            var done = new TaskCompletionSource<TreeGroupItemModel>(TaskCreationOptions.RunContinuationsAsynchronously);
            _service.Init(isDemo, tree => done.TrySetResult(tree));
            return done.Task.WaitAsync(TimeSpan.FromSeconds(10)).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Looks up the stored row by the device's serial, its primary key, and projects one
        /// column. This bypasses the in-memory DeviceModel.
        /// </summary>
        private static T Stored<T>(DeviceModel device, Func<DeviceModelEntity, T> read) =>
            read(new DataAccessBase<DeviceModelEntity>().SelectByPrimaryKey(device.Sn));

        /// <summary>
        /// The device job from the search on: the device found is offered the login; logged in through the
        /// service the login page calls, it is offered for upgrade and its monitor cards read from it.
        /// </summary>
        [Fact]
        public async Task AFoundDeviceIsOfferedTheLoginAndOnceLoggedInTheUpgradeAndItsCards()
        {
            Init();
            // The search is aimed at the DeviceStandin's discovery port on loopback.
            await SearchUntilFound(new IPEndPoint(IPAddress.Loopback, _device.DiscoveryPort), "SN-LIST");

            var item = _service.QueryTreeDevice(x => x.SN == "SN-LIST").Single();
            // A found device starts as UnLogin, with its type, address, HTTPS port and display
            // width already filled in.
            Assert.Equal((DeviceStatus.UnLogin, DeviceType.Nvr, DeviceStandin.IpAddress, _device.HttpPort, 1920),
                (item.Status, item.DeviceModel.DeviceType, item.IpAddress, item.DeviceModel.TerminalEntrancePortHttps, item.DeviceModel.DisplayWidth));
            Assert.True(DeviceManager.Instance.QueryDeviceModelsBySn("SN-LIST", out var listed));
            // Same shows that the tree item and DeviceManager hold one DeviceModel instance, so
            // status changes on it show in both.
            Assert.Same(listed, item.DeviceModel);
            // Flushing the pending write first lets the store read below see the port from the
            // search.
            await _service.FlushPendingDevicePersistAsync(TimeSpan.FromSeconds(5));
            Assert.Equal(_device.HttpPort, Stored(listed, x => x.TerminalEntrancePortHttps));
            // Before login the upgrade row cannot be checked. After a successful Connect it can.
            Assert.False(UpgradeDeviceListViewModel.IsRowCheckable(new UpgradeDeviceModel(listed, null)));

            // Connect returns ConnectSuccess for the DeviceStandin's password, and the status and
            // token land on the shared model.
            Assert.IsType<ConnectSuccess>(_service.Connect(false, _device.Password, listed));
            Assert.Equal((DeviceStatus.Online, _device.Token), (item.Status, listed.Token));
            Assert.True(UpgradeDeviceListViewModel.IsRowCheckable(new UpgradeDeviceModel(listed, null)));
            var timeSync = new TaskCompletionSource<CorrectTimeConfig>(TaskCreationOptions.RunContinuationsAsynchronously);
            // A TimeManagerService built on the logged-in model reads the time sync settings. The
            // error callback turns a code into a failed task, so a rejected request fails the
            // test.
            new TimeManagerService(listed).GetCorrectTimeInfo(c => timeSync.TrySetResult(c), code => timeSync.TrySetException(new Exception($"code {code}")));
            Assert.True((await timeSync.Task.WaitAsync(TimeSpan.FromSeconds(10))).Enabled);
        }

        [Fact]
        public void TheTreeIsBuiltFromTheStoreAndGroupsAreKept()
        {
            var root = Init();
            // With no groups yet, the next free device-group name under Root is Group1, and after
            // one is added it becomes Group2.
            Assert.Equal("Group1", DeviceListService.GetMaxName(GroupType.Device, "Root"));
            TreeGroupItemModel tree = null;
            // tree is used on the next line, so this relies on AddDeviceGroupModel invoking the
            // callback before it returns.
            _service.AddDeviceGroupModel(root, "Group1", GroupType.Device, res => tree = res);
            var group = tree.Children.OfType<TreeGroupItemModel>().Single();
            Assert.Equal(("Root", 1, "Group2"), (group.Pid, group.Level, DeviceListService.GetMaxName(GroupType.Device, "Root")));

            // another group may not take a used name; the group itself may keep its own
            var other = new TreeGroupItemModel(new DeviceGroupModel { Id = "other", Name = " Group1 ", GroupType = GroupType.Device });
            // " Group1 " with spaces counts as taken, so names are compared trimmed. The same name
            // under GroupType.Virtual is no clash, so the check applies per group type.
            Assert.True(DeviceListService.CheckGroupNameExists(other));
            Assert.False(DeviceListService.CheckGroupNameExists(group));
            Assert.False(DeviceListService.CheckGroupNameExists(new TreeGroupItemModel(new DeviceGroupModel { Id = "v", Name = "Group1", GroupType = GroupType.Virtual })));

            // a stored device of the group is read back under it, offline until found again
            var device = _device.Listed("SN-GROUPED", DeviceStatus.OnlineNotLogged);
            // The device is saved into the group, and the group is renamed to Hall and updated.
            // Then ResetSingletons runs, so the next Init has to rebuild from the store.
            device.DeviceGroupId = group.Id;
            DeviceManager.Instance.SaveDeviceModelBySn(device.Sn);
            group.Name = "Hall";
            _service.UpdateDeviceGroupModel(group);
            DeviceDb.ResetSingletons();

            // A demo Init shows no children. The normal Init reads back the renamed group and its
            // device at level 2, Offline until it is found again.
            Assert.Empty(Init(isDemo: true).Children);
            root = Init();
            group = root.Children.OfType<TreeGroupItemModel>().Single();
            var grouped = Assert.IsType<TreeDeviceItemModel>(group.Children.Single());
            Assert.Equal(("Hall", "SN-GROUPED", DeviceStatus.Offline, 2), (group.Name, grouped.SN, grouped.Status, grouped.Level));

            // dissolving keeps the device, one level up
            _service.RemoveDeviceGroupModel(group.Id, res => tree = res);
            // The same item object moves to Root. Its level drops to 1, it becomes the tree's only
            // child, and its stored group id becomes Root.
            Assert.Equal(1, grouped.Level);
            Assert.Same(grouped, tree.Children.Single());
            Assert.Equal("Root", Stored(grouped.DeviceModel, x => x.DeviceGroupId));
            // A fresh Init shows the group is gone from the store too.
            Assert.Empty(Init().Children.OfType<TreeGroupItemModel>());
        }

        [Fact]
        public async Task LoginRenameResolutionAndLogoutGoThroughTheDevice()
        {
            Init();
            var device = _device.Listed("SN-LIST", DeviceStatus.OnlineNotLogged);

            // A wrong password gives PasswordFail and leaves the status as it was.
            Assert.IsType<PasswordFail>(await _service.ConnectAsync(true, "wrong", device));
            Assert.Equal(DeviceStatus.OnlineNotLogged, device.Status);

            // After success, the password and the AutoLogin flag are in the store and SFConfig is
            // loaded.
            var success = Assert.IsType<ConnectSuccess>(await _service.ConnectAsync(true, _device.Password, device));
            Assert.Equal((DeviceStatus.Logged, _device.Token, true), (device.Status, device.Token, device.IsLogin));
            Assert.NotNull(device.SFConfig);
            Assert.Equal((_device.Password, true), (Stored(device, x => x.Password), Stored(device, x => x.AutoLogin)));

            var renamed = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Rename sends the name to the device's userinfo endpoint and, on success, sets
            // AliasName both in memory and in the store.
            _service.Rename(device, "Hall A", result => renamed.TrySetResult(result));
            Assert.True(Assert.IsType<ResultData<object>>(await renamed.Task.WaitAsync(TimeSpan.FromSeconds(10))).IsSuccess);
            Assert.Equal("Hall A", (string)_device.RequestsTo("/terminal/core/v1/version/userinfo/modify").Single().Json()["name"]);
            Assert.Equal(("Hall A", "Hall A"), (device.AliasName, Stored(device, x => x.AliasName)));

            // ResetScreenSize writes the given size to the model and the store straight away.
            _service.ResetScreenSize(device, 1280, 720);
            Assert.Equal((1280, 720, 1280, 720), (device.Width, device.Height, Stored(device, x => x.Width), Stored(device, x => x.Height)));
            _device.Store("/terminal/core/v1/screen/resolution/real", "{\"width\":3840,\"height\":1080}");
            // UpdateScreenSize reads the real resolution stored above, 3840×1080, and writes it
            // back. WaitUntil polls the stored height until it matches.
            _service.UpdateScreenSize(device);
            // the read answers on another thread; the store is written after the model
            await WaitUntil(() => Stored(device, x => x.Height) == 1080);
            Assert.Equal(3840, device.ScreenWidth);
            // 0 × 0 falls back to the device's own resolution
            device.DisplayWidth = 1920;
            _service.ResetScreenSize(device, 0, 0);
            Assert.Equal(1920, device.Width);

            // Logout clears the token and IsLogin, puts the status back to OnlineNotLogged and
            // ends auto-login for that serial.
            _service.LoginOut(device);
            Assert.Equal((DeviceStatus.OnlineNotLogged, "", false), (device.Status, device.Token, device.IsLogin));
            Assert.False(_service.IsDeviceAutoLogining(device.Sn));
        }

        [Fact]
        public void BatchOperationsReportEachDevice()
        {
            // Both devices exist before Init, so both appear as direct children of the root.
            var online = _device.LoggedIn("SN-ONLINE");
            var offline = _device.Listed("SN-OFFLINE", DeviceStatus.Offline);
            var root = Init();
            var items = root.Children.OfType<TreeDeviceItemModel>().ToList();

            // BatchLogout returns one result per device, carrying its serial and a success flag.
            var logout = _service.BatchLogout(new List<DeviceModel> { online });
            Assert.Equal(("SN-ONLINE", true), (logout.Single().Sn, logout.Single().Success));
            Assert.Equal(DeviceStatus.OnlineNotLogged, online.Status);

            // only an offline device is removed, from the tree and the store
            var removed = _service.BatchRemoveOfflineDevices(items);
            // Results are sorted so the check does not depend on their order. The online device
            // fails with the Device_NotOffline reason key and stays in the tree.
            Assert.Equal(new[] { ("SN-OFFLINE", true, (string)null), ("SN-ONLINE", false, "Device_NotOffline") },
                removed.OrderBy(x => x.Sn).Select(x => (x.Sn, x.Success, x.FailReason)).ToArray());
            Assert.Equal("SN-ONLINE", Assert.IsType<TreeDeviceItemModel>(root.Children.Single()).SN);
            Assert.Null(new DataAccessBase<DeviceModelEntity>().SelectByPrimaryKey("SN-OFFLINE"));
            Assert.Empty(_service.QueryTreeDevice(x => x.SN == "SN-OFFLINE"));
            // The removed device's model is also set to NotVisible.
            Assert.Equal(DeviceStatus.NotVisible, offline.Status);
        }
    }
}
