using Brireria.Bll.Model.Upgrade;
using Brireria.Core.Device.Model.Upgrade;

namespace Brireria.Bll.Device.Maintenance
{
    /// <summary>
    /// 升级状态回调；result 为进度（UpgradeProgress）、失败原因（UpgradeFailedResult）或 null
    /// </summary>
    public delegate void UpgradeCallback(UpgradeState upgradeState, BaseUpgradeResult result);
}
