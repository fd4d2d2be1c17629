/*
 * Version record with JSON names Version and VersionCode; the two long properties carry no
 * JsonProperty attribute, so Newtonsoft binds them by their own names.
 */
using Newtonsoft.Json;

namespace Config
{
    /// <summary>
    /// 软件版本信息记录
    /// </summary>
    public class SoftVersion
    {
        [JsonProperty("Version")]
        public string VersionName { get; set; } = "V4.0.0.0101";

        /// <summary>
        /// 多版本做推送,支持不区分操作系统版本做统一升级.通过新增Code 解决更新的问题
        /// </summary>
        [JsonProperty("VersionCode")]
        public string VersionCode { get; set; } = "4000000101";//左边是VersionMain+Minor 右边是即写死的范围:Low36,Version80,CTM2

        public long VersionCodeInt { get; set; } = 4000000101;

        public long CTMCodeInt { get; set; } = 0;
    }
}
