/*
 * JSON model of the GPS time source: an enable flag and its sync status. SyncStatus stays null
 * until it is assigned or deserialized, so check it before reading LastMessageTime or Status.
 */
using Newtonsoft.Json;

namespace Brireria.Core.Device.Control.TimeManager.Model
{
    public class Gps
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
        /// 同步状态
        /// </summary>
        private Model.SyncStatus _syncStatus;
        /// <summary>
        /// 同步状态
        /// </summary>
        [JsonProperty("syncStatus")]
        public SyncStatus SyncStatus
        {
            get { return _syncStatus; }
            set { _syncStatus = value; }
        }
    }
}
