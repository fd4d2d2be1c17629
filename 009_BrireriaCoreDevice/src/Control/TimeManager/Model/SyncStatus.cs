/*
 * Sync feedback view models. SyncStatus holds the last message time and a status code.
 * SyncNTPStatus repeats both and adds whether the NTP address is local and the local NTP server
 * port. Both are [DataContract] ViewModelBase types whose setters call SetProperty, and Json.NET
 * serializes only their [JsonProperty] members. Gps, Lora and RFManageInfo embed SyncStatus, and
 * Ntp embeds SyncNTPStatus.
 */
using Brireria.Base.Uitls.Models;
using Newtonsoft.Json;
using System.Runtime.Serialization;

namespace Brireria.Core.Device.Control.TimeManager.Model
{
    [DataContract]
    public class SyncStatus : ViewModelBase
    {
        /// <summary>
        /// 最后消息时间
        /// </summary>
        private long _lastMessageTime;
        /// <summary>
        /// 最后消息时间
        /// </summary>
        [JsonProperty("lastMessageTime")]
        public long LastMessageTime
        {
            // Kept as a raw long, with no unit or epoch conversion.
            get { return _lastMessageTime; }
            set { SetProperty(ref _lastMessageTime, value); }
        }

        /// <summary>
        /// 状态
        /// </summary>
        private long _status;
        /// <summary>
        /// 状态
        /// </summary>
        [JsonProperty("status")]
        public long Status
        {
            // Passed through as a raw number and not interpreted here.
            get { return _status; }
            set { SetProperty(ref _status, value); }
        }
    }

    [DataContract]
    public class SyncNTPStatus : ViewModelBase
    {
        /// <summary>
        /// 最后消息时间
        /// </summary>
        private long _lastMessageTime;
        /// <summary>
        /// 最后消息时间
        /// </summary>
        [JsonProperty("lastMessageTime")]
        public long LastMessageTime
        {
            get { return _lastMessageTime; }
            set { SetProperty(ref _lastMessageTime, value); }
        }

        /// <summary>
        /// 状态
        /// </summary>
        private long _status;
        /// <summary>
        /// 状态
        /// </summary>
        [JsonProperty("status")]
        public long Status
        {
            get { return _status; }
            set { SetProperty(ref _status, value); }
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
            set { SetProperty(ref _ntpLocal, value); }
        }

        /// <summary>
        /// ntp 服务端的端口
        /// </summary>
        private int _ntpLocalPort;
        /// <summary>
        /// ntp 服务端的端口
        /// </summary>
        [JsonProperty("ntpLocalPort")]
        public int NtpLocalPort
        {
            // Defaults to 0 when absent, unlike NtpServerConfig.Port and
            // TimeConfigOptions.NtpServerPort, which default to 16672.
            get { return _ntpLocalPort; }
            set { SetProperty(ref _ntpLocalPort, value); }
        }
    }
}
