/*
 * Checks that device records, device groups and device extensions survive a round trip through the
 * local database, and that the device manager works out IP conflicts and publishes status changes.
 * xUnit builds a new instance of the class for each test, so each test gets its own DeviceDb,
 * which Dispose releases. The collection attribute keeps these tests from running in parallel with
 * other classes in the same collection. The first test resets the singletons between writing and
 * reading, so the second manager can only see what was written to the database.
 */
using Base.MessageCenter;
using brireria.Core.Device;
using brireria.Core.Device.DAL.DBModel;
using brireria.Core.Device.DAL.DbAccess;
using brireria.Core.Device.Model.Auth;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Util;
using Program.Tests.DB;
using Xunit;

namespace Program.Tests.Device
{
    [Collection(LocalDbCollection.Name)]
    public class DevicePersistenceTests : IDisposable
    {
        /// <summary>
        /// One database per test instance. The tests below use singletons such as
        /// DeviceManager.Instance against it.
        /// </summary>
        private readonly DeviceDb _db = new();

        public void Dispose() => _db.Dispose();

        [Fact]
        public void ASavedDeviceIsReadBackOfflineByTheNextManager()
        {
            // TryMarkDeviceIpNotSet registers the serial with model id 12 and alias "Hall". The
            // test then edits the model returned by QueryDeviceModelsBySn in place, and relies on
            // SaveDeviceModelBySn persisting those edits.
            var manager = DeviceManager.Instance;
            manager.TryMarkDeviceIpNotSet("SN-SAVE", 12, "Hall");
            manager.QueryDeviceModelsBySn("SN-SAVE", out var device);
            device.IpAddress = "10.0.0.8";
            device.ScreenWidth = 1920;
            device.DisplayWidth = 1280;
            device.Password = "pw";
            device.AutoLogin = true;
            // The first save stores the edited fields. The second save, after AliasName changes,
            // must update the same row, because the read-back expects "Lobby" and not "Hall".
            Assert.True(manager.SaveDeviceModelBySn("SN-SAVE"));
            device.AliasName = "Lobby";
            Assert.True(manager.SaveDeviceModelBySn("SN-SAVE"));

            // After the reset, DeviceManager.Instance is a new manager that loads from the
            // database. The status reads back as Offline and the group as "Root", even though the
            // test set neither.
            DeviceDb.ResetSingletons();
            Assert.True(DeviceManager.Instance.QueryDeviceModelsBySn("SN-SAVE", out var read));
            Assert.Equal(("Lobby", 12, "10.0.0.8", 1920, 1280, "pw", true, DeviceStatus.Offline, "Root"),
                (read.AliasName, read.ModelId, read.IpAddress, read.ScreenWidth, read.DisplayWidth, read.Password, read.AutoLogin, read.Status, read.DeviceGroupId));
            // A serial the manager has never seen is not saved, and the call reports false.
            Assert.False(DeviceManager.Instance.SaveDeviceModelBySn("SN-UNKNOWN"));
        }

        [Fact]
        public void GroupsAreInsertedThenUpdatedById()
        {
            var access = DeviceGroupModelDBAccess.Instance;
            var group = new DeviceGroupModel { Name = "Floor 1", Level = 1, GroupType = GroupType.Virtual, OrderIndex = 2 };
            var entity = DeviceGroupModelConvert.DeviceGroupModelToDB(group);
            // Converting a new group model gives it a non-empty Id. AddOrUpdate uses that Id as
            // the key, first to insert and then to update.
            Assert.False(string.IsNullOrEmpty(entity.Id));
            Assert.True(access.AddOrUpdate(entity));

            var stored = DeviceGroupModelConvert.DeviceGroupModelByDB(access.SelectByPrimaryKey(entity.Id));
            stored.Name = "Floor 2";
            Assert.True(access.AddOrUpdate(DeviceGroupModelConvert.DeviceGroupModelToDB(stored)));

            var rows = access.Select(x => x.Id == entity.Id).ToList();
            Assert.Equal(("Floor 2", GroupType.Virtual, 2), (rows.Single().Name, rows.Single().GroupType, rows.Single().OrderIndex));
            // A null list converts to an empty list instead of throwing.
            Assert.Empty(DeviceGroupModelConvert.DeviceGroupModelToDB((List<DeviceGroupModel>)null));
        }

        [Fact]
        public void ExtensionsAreKeyedBySnAndKind()
        {
            var access = DeviceExtensionDBAccess.Instance;
            // Extension rows are keyed by serial and kind. SnKey joins them with an underscore, so
            // "SN-EXT" with key 0 becomes "SN-EXT_0".
            var entity = new DeviceExtensionEntity { Sn = "SN-EXT", ExtensionKey = 0, ExtensionJson = "{\"a\":1}" };
            entity.CreatedTime = new DateTime(2024, 3, 4);
            Assert.True(access.AddOrUpdate(entity));
            Assert.True(access.AddOrUpdate(new DeviceExtensionEntity { Sn = "SN-EXT", ExtensionKey = 0, ExtensionJson = "{\"a\":2}" }));
            Assert.True(access.AddOrUpdate(new DeviceExtensionEntity { Sn = "SN-EXT", ExtensionKey = 5, ExtensionJson = "{}" }));

            // Looking up by the ProtocolEncryption kind returns the row written with key 0.
            var row = access.SelectBySnAndKey("SN-EXT", DeviceExtensionKey.ProtocolEncryption);
            Assert.Equal(("SN-EXT_0", "{\"a\":2}", new DateTime(2024, 3, 4)), (row.SnKey, row.ExtensionJson, row.CreatedTime));

            // Deleting key 5 leaves the key 0 row of the same serial in place.
            Assert.True(access.DeleteBySnAndKey("SN-EXT", 5));
            Assert.Null(access.SelectBySnAndKey("SN-EXT", 5));
            Assert.NotNull(access.SelectBySnAndKey("SN-EXT", 0));
        }

        [Fact]
        public void SameIpConflictsCountOnlyActiveDevicesAndStatusChangesArePublished()
        {
            var manager = DeviceManager.Instance;
            // Three devices end up on the same IP, one for each status. Only OnlineNotLogged and
            // OnlineLogged count as active below.
            foreach (var (sn, status) in new[] { ("A", DeviceStatus.OnlineNotLogged), ("B", DeviceStatus.OnlineLogged), ("C", DeviceStatus.Offline) })
            {
                manager.TryMarkDeviceIpNotSet(sn, 1, sn);
                manager.QueryDeviceModelsBySn(sn, out var d);
                d.IpAddress = "10.0.0.5";
                manager.UpdateDeviceStatusInfo(sn, new DeviceUpdateModel(status));
            }

            // Trace: A conflicts with the active B. C is offline but still conflicts, because
            // other active devices hold its IP. Since A and B are both active, the IP is shared by
            // more than one active device. No device holds .6.
            Assert.True(manager.HasIpConflictForDevice("A"));
            Assert.True(manager.HasIpConflictForDevice("C"));
            Assert.True(manager.IsIpSharedByMultipleActiveDevices("10.0.0.5"));
            Assert.False(manager.IsIpUsedByOtherActiveDevice("C", "10.0.0.6"));
            // Once B is offline, only A is active at .5. A no longer conflicts and the IP is no
            // longer shared, but C still sees A using .5.
            manager.UpdateDeviceStatusInfo("B", new DeviceUpdateModel(DeviceStatus.Offline));
            Assert.False(manager.HasIpConflictForDevice("A"));
            Assert.False(manager.IsIpSharedByMultipleActiveDevices("10.0.0.5"));
            Assert.True(manager.IsIpUsedByOtherActiveDevice("C", "10.0.0.5"));

            // a conflict status is written only while the device answers ARP
            var published = new List<MessageEventArgs>();
            // The handler collects every event published while subscribed.
            EventHandler<MessageEventArgs> handler = (_, e) => published.Add(e);
            // The topic name is "DeviceStatusChanged" followed by the serial.
            MessageCenter.Instance.Subscribe("DeviceStatusChangedA", handler);
            try
            {
                // The conditional update is refused before any ARP time is recorded for A. It
                // succeeds after TouchDeviceArpTime.
                Assert.False(manager.UpdateDeviceStatusIfArpVisibleForConflict("A", new DeviceUpdateModel(DeviceStatus.SetIpFailed)));
                manager.TouchDeviceArpTime("A", "test");
                Assert.True(manager.UpdateDeviceStatusIfArpVisibleForConflict("A", new DeviceUpdateModel(DeviceStatus.SetIpFailed)));
                // Exactly one change is published, from OnlineNotLogged to SetIpFailed. So setting
                // the status A already has publishes nothing further.
                manager.UpdateDeviceStatusInfo("A", new DeviceUpdateModel(DeviceStatus.SetIpFailed));
            }
            finally
            {
                // Unsubscribing in finally keeps a failed assertion from leaving the handler on
                // the shared MessageCenter for later tests.
                MessageCenter.Instance.Unsubscribe("DeviceStatusChangedA", handler);
            }
            var change = Assert.Single(published);
            // Data carries the device model after the change, and OldData carries the one before
            // it.
            Assert.Equal((DeviceStatus.SetIpFailed, DeviceStatus.OnlineNotLogged), (((DeviceModel)change.Data).Status, ((DeviceModel)change.OldData).Status));
        }
    }
}
