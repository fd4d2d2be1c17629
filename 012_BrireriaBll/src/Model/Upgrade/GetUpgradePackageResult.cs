/*
 * Holds an upgrade package offered for a device: version, size, type code, download URL, a nested
 * MD5 checksum and a nested VersionDescription.Zh text. Strings and nested objects start non-null,
 * so Checksum.Md5 can be read without null checks unless a caller replaces them.
 */
namespace Brireria.Bll.Model.Upgrade
{
    /// <summary>
    /// 设备可用的升级包：版本、大小、下载地址与校验值；UpgradePackageType 为 "3" 时是系统包
    /// </summary>
    public class GetUpgradePackageResult
    {
        public string Version { get; set; } = string.Empty;

        public int Size { get; set; }

        public string UpgradePackageType { get; set; } = string.Empty;

        public string Url { get; set; } = string.Empty;

        public ChecksumInfo Checksum { get; set; } = new ChecksumInfo();

        public VersionDescriptionInfo VersionDescription { get; set; } = new VersionDescriptionInfo();

        public bool IsSystemPackage => UpgradePackageType == "3";

        public class ChecksumInfo
        {
            public string Md5 { get; set; } = string.Empty;
        }

        public class VersionDescriptionInfo
        {
            public string Zh { get; set; } = string.Empty;
        }
    }
}
