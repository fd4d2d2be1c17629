namespace Brireria.Core.Device.Model.Upgrade
{
    /// <summary>
    /// 升级包类型
    /// </summary>
    public enum PackageType
    {
        /// <summary>应用安装包（APK）</summary>
        App,
    }
}
