/*
 * Gives device tests a version-11 database in a temp app-data folder. It clears the static
 * instances of DeviceManager and two device database accessors by reflection, so their next use
 * builds them on the new path. Dispose clears them again before removing the folder, so no later
 * test reuses instances bound to a deleted file.
 */
using System.Reflection;
using brireria.Core.Device;
using brireria.Core.Device.DAL.DbAccess;
using Program.Tests.DB;

namespace Program.Tests.Device
{
    /// <summary>
    /// A version-11 database in a temp app-data folder, with the device part's singletons built anew on it.
    /// </summary>
    internal sealed class DeviceDb : IDisposable
    {
        private readonly TempAppData _appData = new();

        public DeviceDb()
        {
            TempAppData.NewDbAtVersion11(_appData);
            ResetSingletons();
        }

        public string DbPath => _appData.DbPath;

        public static void ResetSingletons()
        {
            Reset(typeof(DeviceManager), "_instance");
            Reset(typeof(DeviceExtensionDBAccess), "_instance");
            Reset(typeof(DeviceGroupModelDBAccess), "_deviceGroupModelDBAccess");
        }

        private static void Reset(Type type, string field) =>
            type.GetField(field, BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, null);

        public void Dispose()
        {
            ResetSingletons();
            _appData.Dispose();
        }
    }
}
