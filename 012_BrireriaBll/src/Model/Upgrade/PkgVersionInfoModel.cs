/*
 * Version data for a local upgrade package, plus the names of the products it supports.
 */
namespace Brireria.Bll.Model.Upgrade
{
    /// <summary>
    /// 本地升级包的版本信息（包内 package_description.json），Content 为描述原文，Path 为包路径
    /// </summary>
    public class PkgVersionInfoModel
    {
        public string PkgVersion { get; set; } = string.Empty;

        public bool IsSystemPackage { get; set; }

        public long Size { get; set; }

        /// <summary>
        /// 支持的产品名称
        /// </summary>
        public List<string> CommonSupportProducts { get; set; } = new List<string>();

        /// <summary>
        /// A null list yields an empty string instead of throwing; ["A", "B"] gives "A, B".
        /// </summary>
        public string CommonSupportProductsStr => string.Join(", ", CommonSupportProducts ?? new List<string>());

        public string Content { get; set; } = string.Empty;

        public string Path { get; set; } = string.Empty;
    }
}
