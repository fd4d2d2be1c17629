using Newtonsoft.Json;
using System.Runtime.Serialization;

namespace Brireria.Core.Device.Control.TimeManager.Model
{
    /// <summary>
    /// Network-time source settings. Server and NtpDeviceSN stay null when absent, and so does
    /// SyncStatus.
    /// </summary>
    [DataContract]
    public class Ntp
    {
        /// <summary>
        /// 是否启用
        /// </summary>
        private bool _enable;
        /// <summary>
        /// 是否启用
        /// </summary>
        [JsonProperty("enable")]
        public bool Enable
        {
            get { return _enable; }
            set { _enable = value; }
        }

        /// <summary>
        /// NTP地址
        /// </summary>
        private string _server;
        /// <summary>
        /// NTP地址
        /// </summary>
        [JsonProperty("server")]
        public string Server
        {
            get { return _server; }
            set { _server = value; }
        }

        /// <summary>
        /// ntp服务是否开启
        /// </summary>
        private bool _ntpLocal;
        /// <summary>
        /// ntp地址是否为本地ntp
        /// </summary>
        [JsonProperty("ntpLocal")]
        public bool NtpLocal
        {
            get { return _ntpLocal; }
            set { _ntpLocal = value; }
        }
        /// <summary>
        /// ntp 设备原始路径地址，
        /// </summary>
        private string _ntpDeviceSN;
        /// <summary>
        /// ntp 设备原始路径地址，由 后段ntpLocal控制开启地址替换
        /// </summary>
        [JsonProperty("ntpDeviceSN")]

        public string NtpDeviceSN
        {
            get { return _ntpDeviceSN; }
            set { _ntpDeviceSN = value; }
        }

        /// <summary>
        /// 同步状态
        /// </summary>
        private Model.SyncNTPStatus _syncStatus;
        /// <summary>
        /// 同步状态
        /// </summary>
        [JsonProperty("syncStatus")]
        public SyncNTPStatus SyncStatus
        {
            // Uses SyncNTPStatus, which also reports ntpLocal and the local server port.
            get { return _syncStatus; }
            set { _syncStatus = value; }
        }
    }

    /// <summary>
    /// Settings for the built-in time server. Port defaults to 16672, the same default as
    /// TimeConfigOptions.NtpServerPort, so the two should change together.
    /// </summary>
    public class NtpServerConfig
    {
        /// <summary>
        /// 是否启用
        /// </summary>
        [JsonProperty("enable")]
        public bool Enable { get; set; }

        /// <summary>
        /// ntp 服务端的端口
        /// </summary>
        [JsonProperty("port")]
        public int Port { get; set; } = 16672;
    }
}
