/*
 * Contract for an object that switches a local page between upgrade and downgrade, given an
 * UpgradeMethodType.
 */
using Brireria.Bll.Model.Upgrade;

namespace Brireria.UI.Device.ViewModel.Configuration
{
    /// <summary>
    /// 本地升级页面在升级与降级之间切换
    /// </summary>
    public interface ILocalUpgradeModeApplier
    {
        void ApplyMode(UpgradeMethodType mode);
    }
}
