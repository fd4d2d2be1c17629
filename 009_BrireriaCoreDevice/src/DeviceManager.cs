/*
 * Keeps the process-wide, in-memory table of known devices keyed by serial number, plus side
 * tables for each device's current action, last ARP reply time and extra search IPs. All four
 * tables are guarded by one lock. Queries return new lists, but the DeviceModel objects in them
 * are the shared live instances. Status updates copy the old model, apply the non-null fields, and
 * compare JSON snapshots to decide whether to publish. The IP-conflict checks and the IPNotSet
 * path both depend on IsActive and on the ARP window.
 */
using Base.MessageCenter;
using Brireria.Base.DB.DAL.DapperData;
using Brireria.Base.Log;
using Brireria.Base.Utils.Helper;
using brireria.Core.Device.DAL.DBModel;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Util;

namespace brireria.Core.Device
{
	/// <summary>
	/// 设备列表：内存中的设备（启动时从 devicemodel 表读入）、设备状态与动作、ARP 可见时间。
	/// 状态变化时发布 "DeviceStatusChanged" 与 "DeviceStatusChanged{sn}"，Data 为设备，OldData 为变化前的副本。
	/// </summary>
	public class DeviceManager
	{
		/// <summary>
		/// 最近一次 ARP 回包在此时间内，视为 ARP 可见
		/// </summary>
		private static readonly TimeSpan ArpVisibleWindow = TimeSpan.FromSeconds(10);

		/// <summary>
		/// Guards only creation of the singleton; device data uses _lock.
		/// </summary>
		private static readonly object SyncRoot = new object();
		private static DeviceManager _instance;

		private readonly object _lock = new object();
		private readonly Dictionary<string, DeviceModel> _devices = new Dictionary<string, DeviceModel>();
		private readonly Dictionary<string, DeviceAction> _deviceActions = new Dictionary<string, DeviceAction>();
		/// <summary>
		/// Maps a serial number to the local time of its last ARP reply; entries are overwritten,
		/// and nothing in this class removes them.
		/// </summary>
		private readonly Dictionary<string, DateTime> _arpTimes = new Dictionary<string, DateTime>();
		private readonly List<string> _searchIps = new List<string>();
		private readonly DataAccessBase<DeviceModelEntity> _deviceModelDb = new DataAccessBase<DeviceModelEntity>();
		/// <summary>
		/// A single listener, not an event: registering replaces the previous one, and null clears
		/// it.
		/// </summary>
		private Action<string, DeviceAction> _deviceActionChanged;

		public static DeviceManager Instance
		{
			get
			{
				// Double-checked creation: the outer test skips the lock once the instance exists,
				// and the inner test stops two racing threads from both constructing it.
				if (_instance == null)
				{
					lock (SyncRoot)
					{
						if (_instance == null)
						{
							_instance = new DeviceManager();
						}
					}
				}
				return _instance;
			}
		}

		private DeviceManager()
		{
			// 保存过的设备在被重新发现前为离线
			foreach (var entity in _deviceModelDb.Entities ?? new List<DeviceModelEntity>())
			{
				// A null Entities list is read as empty; rows with the same Sn overwrite each
				// other, so the last one wins.
				var deviceModel = DeviceModelConvert.DeviceModelByDB(entity);
				deviceModel.Status = DeviceStatus.Offline;
				_devices[deviceModel.Sn] = deviceModel;
			}
		}

		#region 查询与保存

		public bool QueryDeviceModelsBySn(string sn, out DeviceModel deviceModel)
		{
			lock (_lock)
			{
				// Set before the test so the out value is null for a null sn, which is checked
				// first because TryGetValue throws on a null key.
				deviceModel = null;
				return sn != null && _devices.TryGetValue(sn, out deviceModel);
			}
		}

		public List<DeviceModel> QueryDeviceModels(Func<DeviceModel, bool> predicate)
		{
			lock (_lock)
			{
				// The predicate runs inside the lock, so it should be short and must not wait on
				// another thread that uses this manager.
				return _devices.Values.Where(predicate).ToList();
			}
		}

		/// <summary>
		/// 把内存中的设备写入 devicemodel 表（保留原创建时间）
		/// </summary>
		public bool SaveDeviceModelBySn(string sn)
		{
			if (!QueryDeviceModelsBySn(sn, out var deviceModel))
			{
				return false;
			}

			var entity = DeviceModelConvert.DeviceModelToDB(deviceModel);
			var existing = _deviceModelDb.SelectByPrimaryKey(sn);
			if (existing != null)
			{
				entity.CreatedTime = existing.CreatedTime;
				return _deviceModelDb.Update(entity);
			}
			// For an insert, a non-null return from Insert counts as success.
			return _deviceModelDb.Insert(entity) != null;
		}

		#endregion

		#region 状态

		/// <summary>
		/// 写入更新中非 null 的项；有变化（或 isForce）时发布状态变化
		/// </summary>
		public void UpdateDeviceStatusInfo(string deviceSn, DeviceUpdateModel deviceUpdateModel, bool isForce = false)
		{
			DeviceModel deviceModel;
			DeviceModel oldDeviceModel;
			lock (_lock)
			{
				// A null or unknown serial number is logged and ignored, and no message is raised
				// even with isForce.
				if (deviceSn == null || !_devices.TryGetValue(deviceSn, out deviceModel))
				{
					NLogHelper.LogWarn(LogModuleType.DeviceManager, $"更新设备状态失败，设备不存在 {deviceSn}");
					return;
				}

				// Copied under the lock before any field changes, so OldData reflects the state
				// just before this update.
				oldDeviceModel = iJsonConvert.CopyObject(deviceModel);
				// Null means "leave as is" for every field; strings follow the same rule, so an
				// empty string still overwrites.
				if (deviceUpdateModel.DeviceStatus.HasValue)
				{
					deviceModel.Status = deviceUpdateModel.DeviceStatus.Value;
				}
				if (deviceUpdateModel.Token != null)
				{
					deviceModel.Token = deviceUpdateModel.Token;
				}
				if (deviceUpdateModel.UserName != null)
				{
					deviceModel.user = deviceUpdateModel.UserName;
				}
				if (deviceUpdateModel.IsLogin.HasValue)
				{
					deviceModel.IsLogin = deviceUpdateModel.IsLogin.Value;
				}
				if (deviceUpdateModel.FirmwareVersionInfo != null)
				{
					deviceModel.Version = deviceUpdateModel.FirmwareVersionInfo;
				}
				if (deviceUpdateModel.SupportedFunctionConfig != null)
				{
					deviceModel.SFConfig = deviceUpdateModel.SupportedFunctionConfig;
				}
			}

			// The full JSON snapshots are compared, so any serialized field counts. For example,
			// setting Status to Online on a device already Online gives equal text and no message
			// unless isForce is set.
			if (!isForce && iJsonConvert.SerializeObject(oldDeviceModel) == iJsonConvert.SerializeObject(deviceModel))
			{
				return;
			}
			NLogHelper.LogInfo(LogModuleType.DeviceManager, $"设备 {deviceSn} 状态 {oldDeviceModel.Status} -> {deviceModel.Status}");
			// One general message and one whose name ends with the serial number, so a listener
			// can follow a single device.
			MessageCenter.Instance.Publish(this, new MessageEventArgs("DeviceStatusChanged", deviceModel, oldDeviceModel));
			MessageCenter.Instance.Publish(this, new MessageEventArgs($"DeviceStatusChanged{deviceSn}", deviceModel, oldDeviceModel));
		}

		/// <summary>
		/// 仅在设备 ARP 可见（最近有 ARP 回包）时更新状态
		/// </summary>
		/// <returns>是否已更新</returns>
		public bool UpdateDeviceStatusIfArpVisibleForConflict(string sn, DeviceUpdateModel deviceUpdateModel)
		{
			lock (_lock)
			{
				// A missing entry, or a reply older than ten seconds, means not visible; for
				// example, a reply 11 s ago returns false and leaves the status untouched.
				if (!_arpTimes.TryGetValue(sn, out var arpTime) || DateTime.Now - arpTime > ArpVisibleWindow)
				{
					return false;
				}
			}
			// Forced, so listeners are told even when the status already matched.
			UpdateDeviceStatusInfo(sn, deviceUpdateModel, true);
			return true;
		}

		/// <summary>
		/// 记录设备最近一次 ARP 回包时间
		/// </summary>
		public void TouchDeviceArpTime(string sn, string scene)
		{
			if (string.IsNullOrEmpty(sn))
			{
				return;
			}
			lock (_lock)
			{
				_arpTimes[sn] = DateTime.Now;
			}
			NLogHelper.LogDebug(LogModuleType.DeviceManager, $"设备 {sn} ARP 时间刷新 scene={scene}");
		}

		/// <summary>
		/// ARP 发现但没有可用 IP 的设备：不在列表中时加入，不可见或离线时置为 IPNotSet
		/// </summary>
		public void TryMarkDeviceIpNotSet(string sn, int modelId, string deviceName)
		{
			if (string.IsNullOrEmpty(sn))
			{
				return;
			}
			lock (_lock)
			{
				// A new entry starts directly in IPNotSet and raises no status message; only an
				// existing entry goes through the update path.
				if (!_devices.ContainsKey(sn))
				{
					_devices[sn] = new DeviceModel
					{
						Sn = sn,
						ModelId = modelId,
						AliasName = deviceName,
						Status = DeviceStatus.IPNotSet,
						TimeOfDiscovery = DateTime.Now,
					};
					return;
				}
			}
			// Only NotVisible or Offline devices are moved to IPNotSet; an Online device keeps its
			// status.
			if (QueryDeviceModelsBySn(sn, out var deviceModel) && deviceModel.Status is DeviceStatus.NotVisible or DeviceStatus.Offline)
			{
				UpdateDeviceStatusInfo(sn, new DeviceUpdateModel(DeviceStatus.IPNotSet));
			}
		}

		#endregion

		#region 同 IP 冲突

		/// <summary>
		/// 列表中另有活动设备与该设备 IP 相同
		/// </summary>
		public bool HasIpConflictForDevice(string sn)
		{
			lock (_lock)
			{
				// A device without an IP never conflicts. The device itself is excluded and does
				// not need to be active, and inactive devices with the same IP, such as Offline
				// ones, do not count.
				return sn != null && _devices.TryGetValue(sn, out var deviceModel) && !string.IsNullOrEmpty(deviceModel.IpAddress)
					&& _devices.Values.Any(x => x.Sn != sn && IsActive(x) && x.IpAddress == deviceModel.IpAddress);
			}
		}

		/// <summary>
		/// 多于一台活动设备使用该 IP
		/// </summary>
		public bool IsIpSharedByMultipleActiveDevices(string ip)
		{
			lock (_lock)
			{
				// For example, two Online devices on the same IP give a count of 2 and return
				// true, and one device gives false.
				return !string.IsNullOrEmpty(ip) && _devices.Values.Count(x => IsActive(x) && x.IpAddress == ip) > 1;
			}
		}

		/// <summary>
		/// 除 sn 外另有活动设备使用该 IP
		/// </summary>
		public bool IsIpUsedByOtherActiveDevice(string sn, string ip)
		{
			lock (_lock)
			{
				return !string.IsNullOrEmpty(ip) && _devices.Values.Any(x => x.Sn != sn && IsActive(x) && x.IpAddress == ip);
			}
		}

		/// <summary>
		/// 未发现与离线的设备不占用 IP
		/// </summary>
		private static bool IsActive(DeviceModel deviceModel)
		{
			// Every other status, IPNotSet included, counts as active.
			return deviceModel.Status != DeviceStatus.NotVisible && deviceModel.Status != DeviceStatus.Offline;
		}

		#endregion

		#region 设备动作

		public DeviceAction GetDeviceAction(string sn)
		{
			lock (_lock)
			{
				return sn != null && _deviceActions.TryGetValue(sn, out var action) ? action : DeviceAction.Unknown;
			}
		}

		public void UpdateDeviceAction(string sn, DeviceAction deviceAction)
		{
			lock (_lock)
			{
				// sn must not be null, because Dictionary rejects null keys.
				_deviceActions[sn] = deviceAction;
			}
			// Runs outside the lock, after the new action is stored, so the listener can query
			// this manager.
			_deviceActionChanged?.Invoke(sn, deviceAction);
		}

		/// <summary>
		/// 设置设备动作变化的监听（替换之前的监听）
		/// </summary>
		public void UpdateDeviceActionChangeListener(Action<string, DeviceAction> listener)
		{
			_deviceActionChanged = listener;
		}

		#endregion

		#region 指定 IP 搜索

		/// <summary>
		/// 除广播外还要单独搜索的 IP
		/// </summary>
		public List<string> SearchIps
		{
			get
			{
				lock (_lock)
				{
					return _searchIps.ToList();
				}
			}
		}

		public void AddSearchIps(List<string> ips)
		{
			lock (_lock)
			{
				// Skips blank entries and duplicates and keeps the order in which IPs were first
				// added; a null list adds nothing.
				foreach (var ip in ips ?? new List<string>())
				{
					if (!string.IsNullOrWhiteSpace(ip) && !_searchIps.Contains(ip))
					{
						_searchIps.Add(ip);
					}
				}
			}
		}

		#endregion
	}
}
