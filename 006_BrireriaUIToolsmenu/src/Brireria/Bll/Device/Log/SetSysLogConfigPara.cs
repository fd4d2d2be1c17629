using Newtonsoft.Json;

namespace Brireria.Bll.Device.Log
{
    /// <summary>
    /// 设置设备系统日志配置的参数
    /// </summary>
    public class SetSysLogConfigPara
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
