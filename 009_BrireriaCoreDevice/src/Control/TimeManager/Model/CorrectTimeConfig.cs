/*
 * JSON model of a device's time-correction settings: the correction type, an enable flag, the
 * source order, the built-in NTP server block and one block each for NTP, LoRa and GPS. The
 * wrapper properties only read and write their backing fields. Because the class carries
 * [DataContract], Json.NET serializes only members with [JsonProperty], and here every public
 * property has one.
 */
using Newtonsoft.Json;
using brireria.Core.Device.Control.CommonModel;
using System.Runtime.Serialization;

namespace Brireria.Core.Device.Control.TimeManager.Model
{
    [DataContract]
    public class CorrectTimeConfig
    {
        /// <summary>
        /// 是否启用
        /// </summary>
        private bool? _enabled;
        /// <summary>
        /// 类型：net_timing，gps_single，lora_timing
        /// </summary>
        [JsonProperty("type")]
        public string Type { get; set; } = "NET_TIMING";
        /// <summary>
        /// 是否启用
        /// </summary>
        [JsonProperty("enable")]
        public bool? Enabled
        {
            // Nullable, so null (never set or sent) stays distinct from an explicit false.
            get { return _enabled; }
            set { _enabled = value; }
        }

        /// <summary>
        /// 校时时间源标示符：该属性预留三个值gps、lota、ntp。后面如有需求新增其它值即可，当其中一个时钟源不可用以后，从该属性中选择下一个可用的时钟源校时。”
        /// </summary>
        [JsonProperty("source")]
        public Source Source { get; set; }

        /// <summary>
        /// Ntp内部服务
        /// </summary>
        [JsonProperty("ntpServer")]
        public NtpServerConfig NtpServer { get; set; }

        /// <summary>
        /// NTP
        /// </summary>
        private Ntp _ntp;
        /// <summary>
        /// NTP
        /// </summary>
        [JsonProperty("ntp")]
        public Ntp Ntp
        {
            get { return _ntp; }
            set { _ntp = value; }
        }

        /// <summary>
        /// LORA
        /// </summary>
        private Lora _lora;
        /// <summary>
        /// LORA
        /// </summary>
        [JsonProperty("lora")]
        public Lora Lora
        {
            get { return _lora; }
            set { _lora = value; }
        }

        /// <summary>
        /// GPS
        /// </summary>
        private Gps _gps;
        /// <summary>
        /// GPS
        /// </summary>
        [JsonProperty("gps")]
        public Gps Gps
        {
            get { return _gps; }
            set { _gps = value; }
        }

        /// <summary>
        /// 兼容信息
        /// </summary>
        private CompatibilityInfo _compatibilityInfo = new CompatibilityInfo();
        /// <summary>
        /// 兼容信息
        /// </summary>
        [JsonProperty("compatibility")]
        public CompatibilityInfo CompatibilityInfo
        {
            // Starts as a new instance, so with default Json.NET settings a payload without a
            // compatibility key leaves SupportLoraInfo false instead of the property null. Ntp,
            // Lora, Gps, Source and NtpServer have no such default and stay null.
            get { return _compatibilityInfo; }
            set { _compatibilityInfo = value; }
        }
    }
}
