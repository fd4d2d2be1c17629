/*
 * Sorts UpgradeState values into in-progress and finished groups. The two sets do not overlap, and
 * states in neither group, such as NotStart, make both methods return false.
 */
namespace Brireria.Bll.Model.Upgrade
{
    public static class UpgradeStateExtensions
    {
        /// <summary>
        /// 升级进行中：已排队、下载、传输、升级或重启中
        /// </summary>
        public static bool IsUpgrading(this UpgradeState state)
        {
            return state is UpgradeState.Waiting or UpgradeState.DownLoading or UpgradeState.DeviceDownloading
                or UpgradeState.Transferring or UpgradeState.TransferCompleted or UpgradeState.Started
                or UpgradeState.Upgrading or UpgradeState.OtaUpgrading or UpgradeState.Restarting;
        }

        /// <summary>
        /// 升级已结束（成功或失败）
        /// </summary>
        public static bool IsUpgradeComplete(this UpgradeState state)
        {
            return state is UpgradeState.UpgradeSuccessed or UpgradeState.UpgradeFailed;
        }
    }
}
