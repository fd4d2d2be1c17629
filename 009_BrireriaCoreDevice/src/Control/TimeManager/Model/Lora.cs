/*
 * JSON model of the LoRa block inside CorrectTimeConfig: enable flag, node mode, address, channel,
 * group id, whether RF data is synced from the server, and the sync status. RFManageInfo carries a
 * similar address, channel and group id, but it gives them defaults, int types and a group id
 * check. This class applies no defaults or checks and stores address and channel as double.
 */
using Newtonsoft.Json;
using System.Runtime.Serialization;

namespace Brireria.Core.Device.Control.TimeManager.Model
{
    [DataContract]
    public class Lora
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
        /// 节点类型
        /// </summary>
        private ModeType _mode;
        /// <summary>
        /// 节点类型
        /// </summary>
        [JsonProperty("mode")]
        public ModeType Mode
        {
            get { return _mode; }
            set { _mode = value; }
        }

        /// <summary>
        /// 终端ID
        /// </summary>
        private double _address;
        /// <summary>
        /// 终端ID
        /// </summary>
        [JsonProperty("address")]
        public double Address
        {
            // Stored as double, so Json.NET writes an address of 1 back as 1.0, and copying into
            // the int RFManageInfo.Address needs an explicit conversion.
            get { return _address; }
            set { _address = value; }
        }

        /// <summary>
        /// 频点
        /// </summary>
        private double _channel;
        /// <summary>
        /// 频点
        /// </summary>
        [JsonProperty("channel")]
        public double Channel
        {
            get { return _channel; }
            set { _channel = value; }
        }

        /// <summary>
        /// 组ID
        /// </summary>
        private string _groupID;
        /// <summary>
        /// 组ID
        /// </summary>
        [JsonProperty("groupId")]
        public string GroupID
        {
            // Any string, including null, is accepted here. The letter-and-digit check exists only
            // on RFManageInfo.GroupID.
            get { return _groupID; }
            set { _groupID = value; }
        }

        /// <summary>
        /// 是否从服务器同步
        /// </summary>
        private bool _syncRFData;
        /// <summary>
        /// 是否从服务器同步
        /// </summary>
        [JsonProperty("syncRFData")]
        public bool SyncRFData
        {
            get { return _syncRFData; }
            set { _syncRFData = value; }
        }

        /// <summary>
        /// 反馈状态
        /// </summary>
        private Model.SyncStatus _syncStatus;
        /// <summary>
        /// 反馈状态
        /// </summary>
        [JsonProperty("syncStatus")]
        public SyncStatus SyncStatus
        {
            // Null until assigned or deserialized.
            get { return _syncStatus; }
            set { _syncStatus = value; }
        }
    }
}
