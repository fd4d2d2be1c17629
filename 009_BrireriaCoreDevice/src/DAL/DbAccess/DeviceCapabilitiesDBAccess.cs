/*
 * Gives one shared access object for stored device-capability rows, keyed by device serial number,
 * with an insert-or-update helper.
 */
using Brireria.Base.DB.DAL.DapperData;
using brireria.Core.Device.DAL.DBModel;

namespace brireria.Core.Device.DAL.DbAccess
{

	/// <summary>
	/// 设备能力数据库访问类 - 单例访问入口
	/// </summary>
	public class DeviceCapabilitiesDBAccess : DataAccessBase<DeviceCapabilitiesEntity>
	{
		/// <summary>
		/// Created lazily by Instance under double-checked locking.
		/// </summary>
		private static DeviceCapabilitiesDBAccess _deviceModelDBAccess;
		private static readonly object _syncRoot = new object();

		/// <summary>
		/// 单例访问入口
		/// </summary>
		public static DeviceCapabilitiesDBAccess Instance
		{
			get
			{
				if (_deviceModelDBAccess == null)
				{
					lock (_syncRoot)
					{
						if (_deviceModelDBAccess == null)
						{
							_deviceModelDBAccess = new DeviceCapabilitiesDBAccess();
						}
					}
				}
				return _deviceModelDBAccess;
			}
		}

		/// <summary>
		/// 私有构造函数 - 确保单例模式
		/// </summary>
		private DeviceCapabilitiesDBAccess()
		{
		}

		/// <summary>
		/// Looks the row up by serial number first. An existing row is overwritten, keeping its
		/// original CreatedTime. Otherwise a new row is inserted, and success means Insert returned
		/// non-null.
		/// </summary>
		public bool AddOrUpdate(DeviceCapabilitiesEntity deviceCapabilitiesEntity)
		{
			var existingEntity = SelectByPrimaryKey(deviceCapabilitiesEntity.Sn);
			if (existingEntity != null)
			{
				deviceCapabilitiesEntity.CreatedTime = existingEntity.CreatedTime;
				return Update(deviceCapabilitiesEntity);
			}
			else
			{
				return Insert(deviceCapabilitiesEntity) != null;
			}
		}
	}
}
