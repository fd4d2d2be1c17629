/*
 * Shared, lazily created access object for device-group rows, with an insert-or-update keyed by
 * group Id.
 */
using Brireria.Base.DB.DAL.DapperData;
using brireria.Core.Device.DAL.DBModel;

namespace brireria.Core.Device.DAL.DbAccess
{
	public class DeviceGroupModelDBAccess : DataAccessBase<DeviceGroupModelEntity>
	{
		private static DeviceGroupModelDBAccess _deviceGroupModelDBAccess;

		private static readonly object _syncRoot = new object();
		public static DeviceGroupModelDBAccess Instance
		{
			get
			{
				if (_deviceGroupModelDBAccess == null)
				{
					lock (_syncRoot)
					{
						if (_deviceGroupModelDBAccess == null)
						{
							_deviceGroupModelDBAccess = new DeviceGroupModelDBAccess();
						}
					}
				}
				return _deviceGroupModelDBAccess;
			}
		}
		private DeviceGroupModelDBAccess()
		{

		}
		/// <summary>
		/// A count of rows with the same Id decides the path: one or more replaces the row, zero
		/// inserts a new one. Success on insert means Insert returned non-null.
		/// </summary>
		public bool AddOrUpdate(DeviceGroupModelEntity deviceGroupModelEntity)
		{
			// 查询是否存在同id的分组
			var count = Count(x => x.Id == deviceGroupModelEntity.Id);

			if (count >= 1)
			{
				return Update(deviceGroupModelEntity);
			}
			else
			{
				var result = Insert(deviceGroupModelEntity);
				return result != null;
			}
		}
	}
}
