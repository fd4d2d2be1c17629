/*
 * Reports whether an RF card is inserted, mapped from the JSON key exist. It is false when the key
 * is absent.
 */
using Newtonsoft.Json;

namespace Brireria.Core.Device.Control.TimeManager.Model
{
    public class LoraInfo
    {
        /// <summary>
        /// 是否插入射频卡
        /// </summary>
        [JsonProperty("exist")]
        public bool IsExisted { get; set; }
    }
}
