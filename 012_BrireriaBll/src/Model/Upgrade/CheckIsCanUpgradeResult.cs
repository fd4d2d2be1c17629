namespace Brireria.Bll.Model.Upgrade
{
    /// <summary>
    /// Can is 0, so a default value reads as upgradable, while None (5) is the unknown state.
    /// </summary>
    public enum CheckIsCanUpgradeResult
    {
        /// <summary>
        /// 可以升级
        /// </summary>
        Can,
        /// <summary>
        /// 产品不支持
        /// </summary>
        ProductNotSupported,
        /// <summary>
        /// 设备升级的包版本小于当前设备版本
        /// </summary>
        VersionLower,
        /// <summary>
        /// 可行性验证出错
        /// </summary>
        FeasibilityVerificationError,
        /// <summary>
        /// 设备空余空间不足
        /// </summary>
        InsufficientStorageSpace,
        
        /// <summary>
        /// 升级状态未知
        /// </summary>
        None,
        /// <summary>
        /// 储存目录权限校验失败
        /// </summary>
        StorageDirectoryAccessCheckFailed,
        /// <summary>
        /// 可以升级，设备需先升级过渡版本
        /// </summary>
        CanUpgradeWithTransition,
        /// <summary>
        /// 强制升级
        /// </summary>
        Force,
        /// <summary>
        /// 测试版本，可以升级
        /// </summary>
        Testing,
        /// <summary>
        /// 不能升级
        /// </summary>
        Inability,

        CanUpgrade = Can,
    }
}
