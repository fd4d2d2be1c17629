namespace Brireria.Bll.Model.Upgrade
{
    /// <summary>
    /// 升级方式类型
    /// </summary>
    public enum UpgradeMethodType
    {
        /// <summary>
        /// LocalUpgrade is 0 and therefore the default value.
        /// </summary>
        LocalUpgrade,       // 本地升级
        OnLine,             // 在线升级
        LocalDegrade, // 本地降级

        // 本地升级页面的两种模式
        Upgrade = LocalUpgrade,
        Degrade = LocalDegrade,
    }
}
