using System.Net;
using Brireria.Base.DB.DAL.DapperData;
using Brireria.Bll.Device;
using Brireria.Bll.Model.Device;
using Brireria.UI.Device.Models;
using Brireria.UI.Device.ViewModel.Demo;
using Brireria.UI.Device.ViewModel.list;
using brireria.Core.Device;
using brireria.Core.Device.DAL.DBModel;
using brireria.Core.Device.Model.Device;
using Device.Standin;
using Program.Tests.DB;
using Program.Tests.Device;
using Xunit;
using static Program.Tests.Device.StandinDevice;
using static Brireria.UI.Device.ViewModel.List.AbsDeviceListViewModel;

namespace Program.Tests.UIDevice
{
    /// <summary>
    /// The device tree's filter and counts and its drag-and-drop. The rest of the tree view model
    /// (selection, counters' messages, context menus, dialogs) posts to the WPF dispatcher or builds
    /// WPF controls, so it does not run here.
    /// </summary>
    [Collection(LocalDbCollection.Name)]
    public class DeviceTreeTests : IDisposable
    {
        private readonly DeviceDb _db = new();

        public void Dispose() => _db.Dispose();

        /// <summary>The device list as the device page holds it; the filter and counts are protected.</summary>
        private sealed class DeviceTree : DemoDeviceListViewModel
        {
            public void Filter(TreeGroupItemModel root, DeviceFilterType type, string text) => FilterTreeViewItems(root, type, text);

            public static (int, int, int, int) Count(TreeItemModel root) => CalculateDeviceStats(root);
        }

        private static TreeGroupItemModel Group(string id, string name, int level = 1, params TreeItemModel[] children)
        {
            var group = new TreeGroupItemModel(new DeviceGroupModel { Id = id, Pid = level == 0 ? null : "Root", Name = name, Level = level });
            foreach (var child in children)
            {
                group.Children.Add(child);
            }
            return group;
        }

        private static TreeDeviceItemModel Device(string sn, string name, string ip, DeviceStatus status) =>
            new(new DeviceModel { Sn = sn, AliasName = name, IpAddress = ip, Status = status }, 2);

        [Fact]
        public void TheTreeIsFilteredByTextAndStatusAndCountedByStatus()
        {
            var lobby = Device("SN-1", "Lobby", "10.0.0.1", DeviceStatus.LoginOk);
            var hall = Device("SN-2", "Hall", "10.0.0.2", DeviceStatus.Offline);
            var gate = Device("SN-3", "Gate", "10.0.0.3", DeviceStatus.OnlineNotLogged);
            var empty = Group("B", "Empty");
            var floor = Group("A", "Floor", 1, lobby, hall, empty);
            var root = Group("Root", "Root", 0, floor, gate);
            var tree = new DeviceTree();

            // name, IP and SN match as case-insensitive substrings; a group shows while a child shows
            tree.Filter(root, DeviceFilterType.All, "LOBBY");
            Assert.Equal((true, false, false, true, false), (lobby.IsVisible, hall.IsVisible, gate.IsVisible, floor.IsVisible, empty.IsVisible));
            tree.Filter(root, DeviceFilterType.All, "sn-3");
            Assert.Equal((false, true, false), (floor.IsVisible, gate.IsVisible, lobby.IsVisible));

            // the offline filter keeps the offline devices, the other filter everything else
            tree.Filter(root, DeviceFilterType.Offline, "");
            Assert.Equal((false, true, false, true), (lobby.IsVisible, hall.IsVisible, gate.IsVisible, empty.IsVisible));
            tree.Filter(root, DeviceFilterType.Other, "");
            Assert.Equal((true, false, true), (lobby.IsVisible, hall.IsVisible, gate.IsVisible));

            // all, logged in, online not logged in, offline
            Assert.Equal((3, 1, 1, 1), DeviceTree.Count(root));
            Assert.Equal((0, 0, 0, 0), DeviceTree.Count(null));
        }

        /// <summary>
        /// Demo mode's device list (Init for the demo tree) and its add/edit dialog: a virtual device added is in the
        /// tree and its index (which status changes and edits go through); an edit changes the same node.
        /// </summary>
        [Fact]
        public async Task AVirtualDeviceAddedInDemoModeIsInTheTreesIndexAndAnEditKeepsItsNode()
        {
            var done = new TaskCompletionSource<TreeGroupItemModel>(TaskCreationOptions.RunContinuationsAsynchronously);
            DeviceListService.Instance.Init(true, tree => done.TrySetResult(tree));
            var root = await done.Task.WaitAsync(TimeSpan.FromSeconds(10));

            var dialog = new AddVirtualDeviceViewModel { DeviceName = "Lobby", ScreenWidth = 640, ScreenHeight = 480 };
            Assert.True(dialog.OnConfirm());
            var item = DeviceListService.Instance.QueryTreeDevice(x => x.Name == "Lobby").Single();
            Assert.Same(item, root.Children.Single());
            Assert.Equal(DeviceType.VirtualDevice, item.DeviceModel.DeviceType);

            var changed = new List<string>();
            item.PropertyChanged += (_, e) => changed.Add(e.PropertyName);
            dialog.SetDeviceModel(item.DeviceModel);
            dialog.DeviceName = "Hall";
            Assert.True(dialog.OnConfirm());
            Assert.Equal(("Hall", 640), (root.Children.OfType<TreeDeviceItemModel>().Single().Name, item.DeviceModel.DisplayWidth));
            Assert.Contains(nameof(TreeDeviceItemModel.Name), changed);
        }

        /// <summary>The tree job: a device the search finds, a group added, the device dropped on it.</summary>
        [Fact]
        public async Task ADeviceTheSearchFindsOrAGroupDroppedOnAGroupMovesThereAndKeepsTheMove()
        {
            using var standin = new DeviceStandin("SN-DRAG");
            var done = new TaskCompletionSource<TreeGroupItemModel>(TaskCreationOptions.RunContinuationsAsynchronously);
            DeviceListService.Instance.Init(false, tree => done.TrySetResult(tree));
            var root = await done.Task.WaitAsync(TimeSpan.FromSeconds(10));
            await SearchUntilFound(new IPEndPoint(IPAddress.Loopback, standin.DiscoveryPort), "SN-DRAG");

            await DeviceListService.Instance.FlushPendingDevicePersistAsync(TimeSpan.FromSeconds(5));
            DeviceManager.Instance.QueryDeviceModelsBySn("SN-DRAG", out var model);
            DeviceListService.Instance.AddDeviceGroupModel(root, "Hall", GroupType.Device, _ => { });
            DeviceListService.Instance.AddDeviceGroupModel(root, "Stage", GroupType.Device, _ => { });
            var hall = root.Children.OfType<TreeGroupItemModel>().Single(g => g.Name == "Hall");
            var stage = root.Children.OfType<TreeGroupItemModel>().Single(g => g.Name == "Stage");
            var device = root.Children.OfType<TreeDeviceItemModel>().Single();
            var list = new DemoDeviceListViewModel { TreeViewItems = root };
            var drop = new DeviceDropHandler(list);

            Assert.True(drop.MoveToGroup(new List<TreeItemModel> { device }, hall));
            Assert.Same(device, hall.Children.Single());
            Assert.Equal((hall.Id, 2), (model.DeviceGroupId, device.Level));
            Assert.Equal(hall.Id, new DataAccessBase<DeviceModelEntity>().SelectByPrimaryKey("SN-DRAG").DeviceGroupId);

            // a group takes its devices along, one level down; it cannot go into itself
            Assert.True(drop.MoveToGroup(new List<TreeItemModel> { hall }, stage));
            Assert.Equal((stage.Id, 2, 3), (hall.Pid, hall.Level, device.Level));
            Assert.False(drop.MoveToGroup(new List<TreeItemModel> { stage }, hall));
            Assert.False(drop.MoveToGroup(new List<TreeItemModel> { device }, hall));

            // the tree read back from the store has the group under the other group
            DeviceDb.ResetSingletons();
            var reread = new TaskCompletionSource<TreeGroupItemModel>(TaskCreationOptions.RunContinuationsAsynchronously);
            DeviceListService.Instance.Init(false, tree => reread.TrySetResult(tree));
            var stored = await reread.Task.WaitAsync(TimeSpan.FromSeconds(10));
            var storedHall = stored.Children.OfType<TreeGroupItemModel>().Single().Children.OfType<TreeGroupItemModel>().Single();
            Assert.Equal(("Hall", "SN-DRAG"), (storedHall.Name, storedHall.Children.OfType<TreeDeviceItemModel>().Single().SN));
        }
    }
}
