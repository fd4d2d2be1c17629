/*
 * Device system log configuration as JSON; SetSysLogConfigPara inherits it unchanged, so a write
 * sends the same keys that a read returns.
 */
using Newtonsoft.Json;

namespace Brireria.Bll.Device.Log
{
    /// <summary>
    /// 设备系统日志配置（回读）：保存目录、来源（android / kernel，逗号分隔）、级别代码与大小上限
    /// </summary>
    public class SysLogConfigPara
    {
        [JsonProperty("basePath")]
        public string BasePath { get; set; }

        [JsonProperty("mode")]
        public string Mode { get; set; }

        [JsonProperty("level")]
        public string Level { get; set; }

        [JsonProperty("totalLimitSize")]
        public int TotalLimitSize { get; set; }

        [JsonProperty("singleLimitSize")]
        public int SingleLimitSize { get; set; }
    }
}
