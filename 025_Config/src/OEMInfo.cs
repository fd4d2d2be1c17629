/*
 * JSON-mapped OEM settings whose three values match the arguments of CommonAppConfig.UpdateOEM;
 * DataFolderName has no default, so it stays null when the JSON omits it.
 */
using Newtonsoft.Json;

namespace Config
{
    public class OEMInfo
    {
        //2.0  是否OEM 用来理解发布版本是否支持OEM客户处理
        [JsonProperty("IsOEM")]
        public bool IsOEM { get; set; } = false;

        //2.0 针对特定的客户关闭APP商店,对应的也需要在ConfigPath下的AppStoreBlockList关闭列表
        [JsonProperty("IsCloseAPPStore")]
        public bool IsCloseAPPStore { get; set; } = false;

        /// <summary>
        /// 3.0 多数据目录下的OEM数据跟踪
        /// </summary>
        [JsonProperty("DataFolderName")]
        public string DataFolderName { get; set; }
    }
}
