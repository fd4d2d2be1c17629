/*
 * Maintains the list of devices targeted by an upgrade while devices are matched again, using the
 * device SN as the identity of a row. Rows whose state is NotStart can be removed or replaced.
 * Rows already upgrading or finished are kept, and only their DeviceModel reference is refreshed
 * from a current snapshot. SyncInTaskDeviceModels builds that snapshot from DeviceManager and then
 * relies on SyncDeviceModels to do the rebinding.
 */
using brireria.Core.Device;
using brireria.Core.Device.Model.Device;
using Brireria.Base.Log;
using Brireria.Bll.Model.Upgrade;

namespace Brireria.Bll.Device.Maintenance
{
    /// <summary>
    ///     升级目标设备清单的合并策略
    /// </summary>
    public static class UpgradeDeviceMatchMerger
    {
        /// <summary>
        ///     移除尚未开始升级的目标，并写日志。
        ///     返回实际移除的条数。
        /// </summary>
        public static int RemoveNotStarted(IList<UpgradeDeviceModel> devices)
        {
            // An empty list returns 0 without logging.
            if (devices.Count == 0)
                return 0;

            // A List is filtered in place in one pass, and other IList types take the slower path
            // below.
            if (devices is List<UpgradeDeviceModel> list)
            {
                var removed = list.RemoveAll(d => d.UpgradeState == UpgradeState.NotStart);
                if (removed > 0)
                    NLogHelper.LogInfo(LogModuleType.Upgrade,
                        $"UpgradeDeviceMatchMerger.RemoveNotStarted removed={removed} remain={list.Count}");
                return removed;
            }

            // The matches are copied first because removing items while enumerating the list would
            // break the enumeration.
            var notStarted = devices.Where(d => d.UpgradeState == UpgradeState.NotStart).ToList();
            foreach (var item in notStarted)
                devices.Remove(item);
            if (notStarted.Count > 0)
                NLogHelper.LogInfo(LogModuleType.Upgrade,
                    $"UpgradeDeviceMatchMerger.RemoveNotStarted removed={notStarted.Count} remain={devices.Count}");
            return notStarted.Count;
        }

        /// <summary>
        ///     将已开始/终态的目标保留，丢弃重匹配结果中与之 SN 重复的行；
        ///     其余重匹配行追加到列表末尾
        /// </summary>
        public static List<UpgradeDeviceModel> Merge(IReadOnlyList<UpgradeDeviceModel> existing,
            IReadOnlyList<UpgradeDeviceModel> freshlyMatched)
        {
            // Example: existing A(upgrading) and B(NotStart) with fresh A, B and C gives kept [A]
            // and added [B, C], so the result is the old A followed by the new B and C.
            var kept = existing.Where(d => d.UpgradeState != UpgradeState.NotStart).ToList();
            var keptSns = kept.Select(d => d.DeviceModel.Sn).ToHashSet();
            var added = freshlyMatched.Where(d => !keptSns.Contains(d.DeviceModel.Sn)).ToList();
            NLogHelper.LogInfo(LogModuleType.Upgrade,
                $"UpgradeDeviceMatchMerger.Merge existing={existing.Count} kept={kept.Count} fresh={freshlyMatched.Count} added={added.Count}");
            // Neither input is modified, and duplicate SNs within freshlyMatched are not removed.
            return [.. kept, .. added];
        }

        /// <summary>
        ///     按当前设备快照刷新目标清单：按 SN 让每行的 <see cref="UpgradeDeviceModel.DeviceModel" />
        ///     指向快照中的 <see cref="DeviceModel" /> 实例。
        ///     返回被重绑定的行数。
        /// </summary>
        public static int SyncDeviceModels(
            IReadOnlyList<UpgradeDeviceModel> devices,
            IEnumerable<DeviceModel> currentDevices)
        {
            if (devices.Count == 0 || currentDevices == null)
                return 0;

            // Snapshot devices with an empty SN are ignored. A repeated SN makes ToDictionary
            // throw.
            var bySn = currentDevices
                .Where(d => !string.IsNullOrEmpty(d.Sn))
                .ToDictionary(d => d.Sn, d => d);

            var replaced = 0;
            foreach (var item in devices)
            {
                // A row whose SN is missing from the snapshot keeps its current instance.
                if (!bySn.TryGetValue(item.DeviceModel.Sn, out var latest))
                    continue;

                // A row counts as replaced even if the new reference is the same instance.
                item.DeviceModel = latest;
                replaced++;
            }

            if (replaced > 0)
                NLogHelper.LogInfo(LogModuleType.Upgrade,
                    $"UpgradeDeviceMatchMerger.SyncDeviceModels rows={devices.Count} synced={replaced}");
            return replaced;
        }

        /// <summary>
        ///     升级进行中重匹配：只刷新非"未开始"行（正在升级/已成功/已失败）的设备实例，
        ///     不动未开始的行。按 SN 从 DeviceManager 查询当前设备后重绑定。
        /// </summary>
        public static void SyncInTaskDeviceModels(IReadOnlyList<UpgradeDeviceModel> devices)
        {
            if (devices.Count == 0) return;

            var activeSns = devices
                .Where(d => d.UpgradeState != UpgradeState.NotStart)
                .Select(d => d.DeviceModel.Sn)
                .ToHashSet();
            if (activeSns.Count == 0)
                return;

            var currentDevices = new List<DeviceModel>(activeSns.Count);
            // Devices that are not found or that come back null are skipped, so their rows keep
            // their old instance.
            foreach (var sn in activeSns)
                if (DeviceManager.Instance.QueryDeviceModelsBySn(sn, out var device) && device != null)
                    currentDevices.Add(device);

            // Rows are matched by SN across the whole list, so a NotStart row sharing an SN with
            // an active row is also rebound.
            SyncDeviceModels(devices, currentDevices);
        }
    }
}
