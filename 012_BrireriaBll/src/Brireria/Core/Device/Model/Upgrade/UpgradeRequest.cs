using System;

namespace Brireria.Core.Device.Model.Upgrade
{
    /// <summary>
    /// 本地升级请求参数
    /// </summary>
    /// <remarks>
    /// 本地升级
    /// </remarks>
    public class LocalUpgradeRequest : BaseUpgradeRequest
    {
        /// <summary>
        /// Null means the caller did not specify the value; the same holds for both nullable flags
        /// below. LocalDegradeRequest adds no fields, so its type alone marks a downgrade.
        /// </summary>
        public PackageType? PackageType { get; set; }
        /// <summary>
        /// 安装后是否启动
        /// </summary>
        public bool? StartupAfterInstalled { get; set; }
        /// <summary>
        /// 开机后是否启动
        /// </summary>
        public bool? StartupAfterBoot { get; set; }
    }
    /// <summary>
    /// 在线升级请求参数
    /// </summary>
    /// <remarks>
    /// 在线升级
    /// </remarks>
    public class OnlineUpgradeRequest : BaseUpgradeRequest
    {
        /// <summary>
        /// 升级包云文件地址
        /// </summary>
        public string Url { get; set; } = string.Empty;
    }
    /// <summary>
    /// 本地降级请求参数
    /// </summary>
    /// <remarks>
    /// 本地降级
    /// </remarks>
    public class LocalDegradeRequest : BaseUpgradeRequest
    {
 
    }

    /// <summary>
    /// 升级请求抽象
    /// <param name="MD5">在线升级包md5校验(Base64编码)</param>
    /// <param name="UpgradeFileName">升级包文件名(带后缀) eg: update.zip</param>
    /// <param name="LocalPath">本地包地址</param>
    /// </summary>
    /// <remarks>定义升级请求抽象</remarks>
    public abstract class BaseUpgradeRequest
    {
        /// <summary>
        /// 在线升级包md5校验(Base64编码)
        /// </summary>
        public string MD5 { get; set; } = string.Empty;
        /// <summary>
        /// 升级包文件名(带后缀) eg: update.zip
        /// </summary>
        public string UpgradeFileName { get; set; } = string.Empty;
        /// <summary>
        /// 本地包地址
        /// </summary>
        public string LocalPath { get; set; } = string.Empty;
        /// <summary>
        /// 当前版本号
        /// </summary>
        public string Version { get; set; } = string.Empty;
        /// <summary>
        /// size
        /// </summary>
        public long Size { get; set; }
        /// <summary>
        /// 是否系统包
        /// </summary>
        public bool IsSystemPackage { get; set; }

    }

    /// <summary>
    /// 升级结果抽象
    /// </summary>
    /// <remarks>定义升级结果抽象</remarks>
    public abstract class BaseUpgradeResult
    {

    }

}
