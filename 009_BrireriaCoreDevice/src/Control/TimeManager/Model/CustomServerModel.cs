/*
 * A user-defined time server entry. With no [JsonProperty], Json.NET uses the member names as
 * keys, including the lowercase address and type.
 */
using Newtonsoft.Json;
using Brireria.Core.Device.Model.Device;
using System;

namespace Brireria.Core.Device.Control.TimeManager.Model
{
    [Serializable]
    public class CustomServerModel
    {
        public string address { get; set; }
        public int type { get; set; }
        public DateTime UpdateTime { get; set; }
        /// <summary>
        /// 终端记录使用
        /// </summary>
        public string DeviceSN { get; set; }
        public NTPServiceType ServiceType { get; set; }

    }
}
