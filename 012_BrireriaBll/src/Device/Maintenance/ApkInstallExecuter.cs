/*
 * Installs an APK through the upgrade steps of AbsUpgradeExecuter. OnUpgrade hands the base
 * Upgrade a wrapped callback that folds transfer and unknown failures into
 * SendUpgradeCommandFailed. The command step forwards to the base overload with
 * UpdateType.AbPartition. The progress step reports success at once instead of polling.
 */
using brireria.Core.Device.Model.Device;
using Brireria.Bll.Model.Upgrade;
using Brireria.Core.Device.Control.Upgrade.Local;
using Brireria.Core.Device.Model.Upgrade;

namespace Brireria.Bll.Device.Maintenance
{
    /// <summary>
    /// APK 安装：上传安装包并下发安装命令（PackageType.App），命令成功即安装成功，设备不重启
    /// </summary>
    public class ApkInstallExecuter : AbsUpgradeExecuter
    {
        public ApkInstallExecuter(DeviceModel deviceModel, Task<string> getMd5Task) : base(deviceModel, getMd5Task)
        {
        }

        /// <summary>
        /// 安装的调用方只认 UpgradeSuccessed 与 SendUpgradeCommandFailed：上传失败与异常都报告为 SendUpgradeCommandFailed
        /// </summary>
        public override void OnUpgrade(BaseUpgradeRequest baseUpgradeRequest, UpgradeCallback upgradeCallback)
        {
            // Every other state and its result pass through unchanged. The two trailing booleans
            // go to Upgrade exactly as written.
            Upgrade(baseUpgradeRequest, (state, result) => upgradeCallback(
                state is UpgradeState.TransferFailed or UpgradeState.UnknownFailed ? UpgradeState.SendUpgradeCommandFailed : state, result), false, true);
        }

        protected override Task SendUpgradeCommand(IUpgradeRepository upgradeRepository, BaseUpgradeRequest localUpgradeRequest, UpgradeCallback upgradeCallback, bool isOnlineTrigger = false)
        {
            // The caller's isOnlineTrigger is passed through; only the update type is fixed here.
            return SendUpgradeCommand(upgradeRepository, localUpgradeRequest, upgradeCallback, UpdateType.AbPartition, isOnlineTrigger);
        }

        protected override void GetUpgradeProgress(UpgradeCallback upgradeCallback, bool isSystemPackage, string version, bool isOnlineTrigger = false, bool isLocalUpgrade = true)
        {
            // Whatever version or package flags arrive, success is reported with a null result.
            upgradeCallback(UpgradeState.UpgradeSuccessed, null);
        }
    }
}
