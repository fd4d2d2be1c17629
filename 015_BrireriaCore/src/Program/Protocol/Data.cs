using Newtonsoft.Json;

namespace brireria.Core.Program.Protocol
{
    /// <summary>
    /// vnnox根节点
    /// </summary>
    public class Data
    {
        /// <summary>
        /// Stays null when the JSON has no "calrano" key.
        /// </summary>
        [JsonProperty("calrano")]
        public Calrano? Calrano { get; set; }
    }
    /// <summary>
    /// vnnox数据
    /// </summary>
    public class Calrano
    {
        /// <summary>
        /// calrano
        /// </summary>
        public Calrano()
        {
            // Starts every field as an empty string, so a property that is never assigned reads as
            // empty rather than null.
            Manager = "";
            Key = "";
            Domain = "";
            Oss = "";
        }

        /// <summary>
        /// 地址
        /// </summary>
        [JsonProperty("manager")]
        public required string Manager { get; set; }
        /// <summary>
        /// 密钥
        /// </summary>
        [JsonProperty("key")]
        public required string Key { get; set; }
        /// <summary>
        /// 本地域名
        /// </summary>
        [JsonProperty("domain")]
        public required string Domain { get; set; }
        /// <summary>
        /// 图片域名
        /// </summary>
        [JsonProperty("oss")]
        public required string Oss { get; set; }
    }
    /// <summary>
    /// 红点数据
    /// </summary>
    public class OverSpecDB
    {
        /// <summary>
        /// Any JSON shape is accepted here; Newtonsoft turns objects and arrays into token objects,
        /// not typed models.
        /// </summary>
        [JsonProperty("data")]
        public object? Data { get; set; }
    }
}
