/*
 * Wraps one package query result as a device's upgrade target; the result is set once and exposed
 * read-only.
 */
namespace Brireria.Bll.Model.Upgrade
{
    /// <summary>
    /// 设备升级目标对应的升级包
    /// </summary>
    public class UpgradePackageInfo
    {
        public UpgradePackageInfo(GetUpgradePackageResult getUpgradePackageResult)
        {
            GetUpgradePackageResult1 = getUpgradePackageResult;
        }

        public GetUpgradePackageResult GetUpgradePackageResult1 { get; }
    }
}
