/*
 * Groups one locally chosen package with its target devices under a per-instance PackageId, which
 * is a 32-hex-digit GUID without dashes. Devices that finished or failed still count as in the
 * task through IsDeviceInUpgradeTask, but they do not block deletion.
 */
namespace Brireria.Bll.Model.Upgrade
{
    /// <summary>
    /// 一个本地升级包（"浏览"选择的包）及其升级目标设备
    /// </summary>
    public class UpgradePackageSession
    {
        public string PackageId { get; } = Guid.NewGuid().ToString("N");

        public UpgradeMethodType Method { get; set; }

        public string FilePath { get; set; } = string.Empty;

        public string DisplayName { get; set; } = string.Empty;

        public PkgVersionInfoModel PkgInfo { get; set; }

        public List<UpgradeDeviceModel> Devices { get; } = new List<UpgradeDeviceModel>();

        public bool HasUpgradingDevices => Devices.Any(d => d.UpgradeState.IsUpgrading());

        /// <summary>
        /// 没有升级中的设备时才能删除
        /// </summary>
        public bool CanDelete => !HasUpgradingDevices;

        public bool IsDeviceInUpgradeTask(string sn)
        {
            return Devices.Any(d => d.DeviceModel?.Sn == sn && d.UpgradeState != UpgradeState.NotStart);
        }
    }
}
