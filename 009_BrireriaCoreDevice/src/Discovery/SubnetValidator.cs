/*
 * Decides whether an IPv4 address lies on a subnet of one of this machine's active network
 * interfaces. Interface addresses and masks are captured into a versioned snapshot. The snapshot
 * is rebuilt lazily on the first check after a network address or availability change marks it
 * dirty. Per-address answers are cached together with the snapshot version they were computed
 * under, and a rebuild clears that cache. Every exit path logs its outcome and the elapsed time.
 */
using Brireria.Base.Log;
using System.Collections.Concurrent;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace brireria.Core.Device.Discovery
{
	public class SubnetValidator : ISubnetValidator
	{
		/// <summary>
		/// Serializes snapshot rebuilds so that concurrent callers after a network change enumerate
		/// the interfaces only once.
		/// </summary>
		private readonly object _snapshotLock = new object();
		/// <summary>
		/// 网段判定结果缓存（键: targetIp；值: 命中结果与快照版本）。
		/// 快照版本用于防止“旧快照结果”被继续复用。
		/// </summary>
		private readonly ConcurrentDictionary<string, CachedSubnetResult> _subnetResultCache =
			new ConcurrentDictionary<string, CachedSubnetResult>(StringComparer.OrdinalIgnoreCase);
		/// <summary>
		/// 网段快照（网卡信息 + CIDR 列表）。
		/// 仅在“网络变化事件首次触发后”的首次判定时重建，避免逐目标枚举网卡。
		/// </summary>
		private SubnetSnapshot? _currentSnapshot;
		/// <summary>
		/// Raised with Interlocked.Increment on each rebuild; starting from 0, the first snapshot
		/// is version 1.
		/// </summary>
		private long _snapshotVersion;
		/// <summary>
		/// Starts true so the first check builds a snapshot; volatile so that a change flagged on
		/// the event thread is seen by callers without taking the lock.
		/// </summary>
		private volatile bool _networkSnapshotDirty = true;
		public SubnetValidator()
		{
			// The handlers only set the dirty flag; the rebuild itself is left to the next check.
			NetworkChange.NetworkAddressChanged += (_, _) => MarkSnapshotDirty("AddressChanged");
			NetworkChange.NetworkAvailabilityChanged += (_, _) => MarkSnapshotDirty("AvailabilityChanged");
		}
		/// <summary>
		/// 判断IP地址是否在本地网段中
		/// </summary>
		/// <param name="ipAddress">目标IP地址</param>
		/// <returns>是否在本地网段</returns>
		public bool IsIpInLocalSubnet(string ipAddress)
		{
			var startAt = DateTime.UtcNow;
			// An unparseable string returns false without building or reading a snapshot.
			if (!IPAddress.TryParse(ipAddress, out var targetIp))
			{
				NLogHelper.LogInfo(LogModuleType.DeviceManager, $"UDP验证阶段: 网段判断-解析IP失败 ip={ipAddress}, elapsedMs={(DateTime.UtcNow - startAt).TotalMilliseconds:F1}");
				return false;
			}

			// IPv6 and loopback targets are rejected before any snapshot work is done.
			if (targetIp.AddressFamily != AddressFamily.InterNetwork ||
				IPAddress.IsLoopback(targetIp))
			{
				NLogHelper.LogInfo(LogModuleType.DeviceManager, $"UDP验证阶段: 网段判断-地址族不支持 ip={ipAddress}, elapsedMs={(DateTime.UtcNow - startAt).TotalMilliseconds:F1}");
				return false;
			}

			// The snapshot is fetched before the cache lookup, so a pending network change
			// rebuilds the snapshot and clears the cache first.
			var currentSnapshot = GetOrBuildSnapshot(ipAddress, startAt);

			// 在同一网卡快照版本下，直接复用历史判定结果。
			if (_subnetResultCache.TryGetValue(ipAddress, out var cached) &&
				cached.SnapshotVersion == currentSnapshot.Version)
			{
				NLogHelper.LogInfo(LogModuleType.DeviceManager, $"UDP验证阶段: 网段判断-缓存命中 ip={ipAddress}, result={cached.IsInSubnet}, snapshotVersion={currentSnapshot.Version}, elapsedMs={(DateTime.UtcNow - startAt).TotalMilliseconds:F1}");
				return cached.IsInSubnet;
			}

			// Counts subnets examined, including the matching one; a hit on the third entry logs
			// checkedIpv4=3.
			var matchedSubnetCount = 0;
			foreach (var subnet in currentSnapshot.Subnets)
			{
				matchedSubnetCount++;
				// The first matching subnet wins, in interface enumeration order.
				if (IsInSubnet(targetIp, subnet.LocalIp, subnet.Mask))
				{
					_subnetResultCache[ipAddress] = new CachedSubnetResult(currentSnapshot.Version, true);
					NLogHelper.LogInfo(LogModuleType.DeviceManager, $"UDP验证阶段: 网段判断-命中子网 ip={ipAddress}, nic={subnet.NicName}, localIp={subnet.LocalIp}, elapsedMs={(DateTime.UtcNow - startAt).TotalMilliseconds:F1}, checkedNic={currentSnapshot.ActiveNicCount}, checkedIpv4={matchedSubnetCount}, snapshotVersion={currentSnapshot.Version}");
					return true;
				}
			}

			// Misses are cached too, so a non-local address is not rescanned until the snapshot
			// version changes.
			_subnetResultCache[ipAddress] = new CachedSubnetResult(currentSnapshot.Version, false);
			NLogHelper.LogInfo(LogModuleType.DeviceManager, $"UDP验证阶段: 网段判断-未命中 ip={ipAddress}, elapsedMs={(DateTime.UtcNow - startAt).TotalMilliseconds:F1}, checkedNic={currentSnapshot.ActiveNicCount}, checkedIpv4={matchedSubnetCount}, snapshotVersion={currentSnapshot.Version}");
			return false;
		}
		/// <summary>
		/// 标记网卡快照失效，下一次目标判定会自动重建快照。
		/// </summary>
		private void MarkSnapshotDirty(string reason)
		{
			_networkSnapshotDirty = true;
			NLogHelper.LogInfo(LogModuleType.DeviceManager, $"UDP验证阶段: 网段判断-检测到网络变化 reason={reason}, action=MarkSnapshotDirty");
		}

		/// <summary>
		/// 获取可复用的网卡快照；仅在网络变化后第一次调用时会重建。
		/// </summary>
		private SubnetSnapshot GetOrBuildSnapshot(string ipAddress, DateTime startAt)
		{
			// Fast path without the lock; the field is read once into a local so the snapshot that
			// was checked is the one returned.
			var snapshot = _currentSnapshot;
			if (!_networkSnapshotDirty && snapshot != null)
			{
				NLogHelper.LogInfo(LogModuleType.DeviceManager, $"UDP验证阶段: 网段判断-复用网卡快照 ip={ipAddress}, snapshotVersion={snapshot.Version}, elapsedMs={(DateTime.UtcNow - startAt).TotalMilliseconds:F1}");
				return snapshot;
			}

			lock (_snapshotLock)
			{
				// Checked again under the lock, because another caller may have finished a rebuild
				// while this one waited.
				snapshot = _currentSnapshot;
				if (!_networkSnapshotDirty && snapshot != null)
				{
					NLogHelper.LogInfo(LogModuleType.DeviceManager, $"UDP验证阶段: 网段判断-复用网卡快照 ip={ipAddress}, snapshotVersion={snapshot.Version}, elapsedMs={(DateTime.UtcNow - startAt).TotalMilliseconds:F1}");
					return snapshot;
				}

				var refreshStartAt = DateTime.UtcNow;
				var allNics = NetworkInterface.GetAllNetworkInterfaces();
				var subnets = new List<SubnetInfo>(allNics.Length);
				var activeNicCount = 0;

				foreach (var nic in allNics)
				{
					// Interfaces that are not Up are skipped but still counted in the total, which
					// is allNics.Length.
					if (nic.OperationalStatus != OperationalStatus.Up)
					{
						continue;
					}
					activeNicCount++;
					var properties = nic.GetIPProperties();
					foreach (var address in properties.UnicastAddresses)
					{
						// Only IPv4 unicast addresses with a mask become subnets; an interface
						// with two IPv4 addresses yields two entries.
						if (address.Address.AddressFamily != AddressFamily.InterNetwork ||
							address.IPv4Mask == null)
						{
							continue;
						}

						subnets.Add(new SubnetInfo(
							nic.Name,
							address.Address,
							address.IPv4Mask
						));
					}
				}

				var newVersion = Interlocked.Increment(ref _snapshotVersion);
				snapshot = new SubnetSnapshot(newVersion, allNics.Length, activeNicCount, subnets.ToArray());
				_currentSnapshot = snapshot;
				_networkSnapshotDirty = false;
				// The cache is emptied on rebuild, and the version check in IsIpInLocalSubnet also
				// ignores any entry written under an older version.
				_subnetResultCache.Clear();
				NLogHelper.LogInfo(LogModuleType.DeviceManager, $"UDP验证阶段: 网段判断-网卡快照刷新完成 ip={ipAddress}, snapshotVersion={newVersion}, nicCount={allNics.Length}, activeNic={activeNicCount}, ipv4SubnetCount={subnets.Count}, elapsedMs={(DateTime.UtcNow - refreshStartAt).TotalMilliseconds:F1}");
				return snapshot;
			}
		}
		/// <summary>
		/// 判断目标IP是否在指定网段内
		/// </summary>
		/// <param name="targetIp">目标IP地址</param>
		/// <param name="localIp">本地IP地址</param>
		/// <param name="subnetMask">子网掩码</param>
		/// <returns>是否在网段内</returns>
		public static bool IsInSubnet(IPAddress targetIp, IPAddress localIp, IPAddress subnetMask)
		{
			// 将IP地址转换为字节数组
			var targetBytes = targetIp.GetAddressBytes();
			var localBytes = localIp.GetAddressBytes();
			var maskBytes = subnetMask.GetAddressBytes();

			// The loop below assumes four bytes per address, so inputs of any other length return
			// false.
			if (targetBytes.Length != 4 || localBytes.Length != 4 || maskBytes.Length != 4)
			{
				return false;
			}

			// 比较网络部分
			for (int i = 0; i < 4; i++)
			{
				if ((targetBytes[i] & maskBytes[i]) != (localBytes[i] & maskBytes[i]))
				{
					return false;
				}
			}

			return true;
		}
		/// <summary>
		/// 网卡快照（可复用）。
		/// 仅包含判定网段所需的最小信息，避免每次目标都枚举系统网卡。
		/// </summary>
		private sealed class SubnetSnapshot
		{
			/// <summary>
			/// Immutable once built, so readers can keep using a snapshot outside the lock while a
			/// newer one replaces it.
			/// </summary>
			public SubnetSnapshot(long version, int totalNicCount, int activeNicCount, SubnetInfo[] subnets)
			{
				Version = version;
				TotalNicCount = totalNicCount;
				ActiveNicCount = activeNicCount;
				Subnets = subnets;
			}

			public long Version { get; }
			public int TotalNicCount { get; }
			public int ActiveNicCount { get; }
			public SubnetInfo[] Subnets { get; }
		}
		/// <summary>
		/// 网段信息结构
		/// </summary>
		private sealed class SubnetInfo
		{
			public SubnetInfo(string nicName, IPAddress localIp, IPAddress mask)
			{
				NicName = nicName;
				LocalIp = localIp;
				Mask = mask;
			}

			public string NicName { get; }
			public IPAddress LocalIp { get; }
			public IPAddress Mask { get; }
		}

		/// <summary>
		/// 网段判定缓存结果。
		/// 说明：快照版本不一致时，该缓存会被视为失效并重新判定。
		/// </summary>
		private sealed class CachedSubnetResult
		{
			/// <summary>
			/// Ties a result to the snapshot version it was computed under; the result is reused
			/// only while that version is current.
			/// </summary>
			public CachedSubnetResult(long snapshotVersion, bool isInSubnet)
			{
				SnapshotVersion = snapshotVersion;
				IsInSubnet = isInSubnet;
			}

			public long SnapshotVersion { get; }
			public bool IsInSubnet { get; }
		}
	}
}
