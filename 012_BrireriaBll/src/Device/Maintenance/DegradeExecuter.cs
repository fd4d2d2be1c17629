/*
 * Degrading reuses UpgradeExecuter's whole flow and adds two things. CheckIsCanDegrade gates first
 * on product support and then on the device's verification of the description. OnUpgrade makes
 * sure the request handed to the base flow is a LocalDegradeRequest.
 */
using brireria.Core.Device.Model.Device;
using Brireria.Bll.Model.Upgrade;
using Brireria.Core.Device.Model.Upgrade;

namespace Brireria.Bll.Device.Maintenance
{
    /// <summary>
    /// 降级执行逻辑：流程与升级相同，升级命令标明为降级（LocalDegradeRequest），降级不校验版本高低
    /// </summary>
    public class DegradeExecuter : UpgradeExecuter
    {
        public DegradeExecuter(DeviceModel deviceModel, Task<string> getMd5Task = null) : base(deviceModel, getMd5Task)
        {
        }

        /// <summary>
        /// 先校验产品，再由设备校验包描述
        /// </summary>
        public async Task<CheckIsCanUpgradeResult> CheckIsCanDegrade(string descriptionInfo, List<string> supportProducts)
        {
            // An unsupported product returns before the device is asked to verify anything.
            if (!CheckProduct(supportProducts))
            {
                return CheckIsCanUpgradeResult.ProductNotSupported;
            }

            return await Verification(descriptionInfo);
        }

        public override void OnUpgrade(BaseUpgradeRequest baseUpgradeRequest, UpgradeCallback upgradeCallback)
        {
            // A request that is already a LocalDegradeRequest passes as is. Any other request is
            // copied field by field into a new one, so only these six fields carry over.
            var degradeRequest = baseUpgradeRequest as LocalDegradeRequest ?? new LocalDegradeRequest
            {
                MD5 = baseUpgradeRequest.MD5,
                UpgradeFileName = baseUpgradeRequest.UpgradeFileName,
                LocalPath = baseUpgradeRequest.LocalPath,
                Version = baseUpgradeRequest.Version,
                Size = baseUpgradeRequest.Size,
                IsSystemPackage = baseUpgradeRequest.IsSystemPackage,
            };
            base.OnUpgrade(degradeRequest, upgradeCallback);
        }
    }
}
