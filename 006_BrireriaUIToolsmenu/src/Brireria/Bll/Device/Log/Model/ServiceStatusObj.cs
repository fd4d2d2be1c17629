/*
 * JSON body of the device service-status requests. The JsonProperty names map the properties to
 * camel-case keys, so ServiceStatuss goes out as serviceStatus, with one entry per service.
 */
using Newtonsoft.Json;

namespace Brireria.Bll.Device.Log.Model
{
    /// <summary>
    /// 设备服务开关（SSH、监控网页等）：State 1 开启；Persisted 为 true 时重启后保持
    /// </summary>
    public class ServiceStatusObj
    {
        [JsonProperty("serviceStatus")]
        public List<ServiceStatus> ServiceStatuss { get; set; }

        public class ServiceStatus
        {
            [JsonProperty("persisted")]
            public bool Persisted { get; set; }

            [JsonProperty("type")]
            public string Type { get; set; }

            [JsonProperty("state")]
            public int State { get; set; }
        }
    }
}
