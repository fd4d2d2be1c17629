/*
 * Stores per-device extension data under a composite key built by DeviceExtensionSnKey.Build from
 * the serial number and the integer extension type. Callers reach it through the lazily created
 * singleton, or through the internal constructor that takes a database path. Lookup, upsert and
 * delete all derive the same key, so an entity must have Sn and ExtensionKey set before it is
 * saved.
 */
using Brireria.Base.DB.DAL.DapperData;
using LogModuleType = Brireria.Base.Log.LogModuleType;
using NLogHelper = Brireria.Base.Log.NLogHelper;
using brireria.Core.Device.DAL.DBModel;
using brireria.Core.Device.Model.Device;
using System.Linq.Expressions;

namespace brireria.Core.Device.DAL.DbAccess
{
	/// <summary>
	/// 设备扩展数据DBAccess
	/// </summary>
	public class DeviceExtensionDBAccess : DataAccessBase<DeviceExtensionEntity>
	{
		private static DeviceExtensionDBAccess? _instance;
		private static readonly object SyncRoot = new object();

		/// <summary>
		/// 单例访问入口
		/// </summary>
		public static DeviceExtensionDBAccess Instance
		{
			get
			{
				if (_instance == null)
				{
					lock (SyncRoot)
					{
						if (_instance == null)
						{
							_instance = new DeviceExtensionDBAccess();
						}
					}
				}
				return _instance;
			}
		}

		/// <summary>
		/// 私有构造函数 - 确保单例模式
		/// </summary>
		private DeviceExtensionDBAccess()
		{
		}

		/// <summary>
		/// 根据设备序列号和扩展类型查询
		/// </summary>
		public DeviceExtensionEntity SelectBySnAndKey(string sn, int extensionKey)
		{
			// 使用主键直接查询
			var primaryKey = DeviceExtensionSnKey.Build(sn, extensionKey);
			return SelectByPrimaryKey(primaryKey);
		}

		/// <summary>
		/// Enum overload that casts to int and reuses the integer lookup, so both overloads hit the
		/// same key.
		/// </summary>
		public DeviceExtensionEntity? SelectBySnAndKey(string sn, DeviceExtensionKey extensionKey)
		{
			return SelectBySnAndKey(sn, (int)extensionKey);
		}

		/// <summary>
		/// 添加或更新扩展数据
		/// </summary>
		public bool AddOrUpdate(DeviceExtensionEntity entity)
		{
			// SnKey has a private setter and is only filled here, so the key must be rebuilt from
			// Sn and ExtensionKey before the lookup below.
			entity.PrepareForPersist();
			var existingEntity = SelectByPrimaryKey(entity.SnKey);
			if (existingEntity != null)
			{
				// Keeps the first-seen creation time when an existing row is replaced.
				entity.CreatedTime = existingEntity.CreatedTime;
				return Update(entity);
			}
			else
			{
				// 即使 SelectByPrimaryKey 返回 null，插入仍可能因为主键冲突而失败。
				// 这里二次确认数据库真实状态，避免因并发竞态误判为“插入失败”。
				if (Insert(entity) != null)
				{
					return true;
				}

				// Insert failed, so the key is read again. If another writer created the row in
				// the meantime, this write becomes an update carrying that row's CreatedTime.
				var concurrentEntity = SelectByPrimaryKey(entity.SnKey);
				if (concurrentEntity != null)
				{
					entity.CreatedTime = concurrentEntity.CreatedTime;
					return Update(entity);
				}

				// Reached only when the insert failed and no row exists under the key.
				return false;
			}
		}

		/// <summary>
		/// 根据设备序列号和扩展类型删除记录
		/// </summary>
		public bool DeleteBySnAndKey(string sn, int extensionKey)
		{
			// The predicate compares SnKey with the same Build result used for saving, so the
			// delete targets exactly the row AddOrUpdate wrote.
			return Delete(x => x.SnKey == DeviceExtensionSnKey.Build(sn, extensionKey));
		}

		public bool DeleteBySnAndKey(string sn, DeviceExtensionKey extensionKey)
		{
			return DeleteBySnAndKey(sn, (int)extensionKey);
		}
		/// <summary>
		/// Lets a caller bind the access object to a specific database path instead of using the
		/// shared Instance.
		/// </summary>
		internal DeviceExtensionDBAccess(string dbPath) : base(dbPath)
		{
		}

	}
}
