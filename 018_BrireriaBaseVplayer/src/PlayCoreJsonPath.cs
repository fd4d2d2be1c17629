/*
 * Holds the playback module's three path settings, which Newtonsoft.Json maps to the JSON keys
 * planlistPath, mediaPath and pluginPath.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Brireria.Base.Vplayer
{
    #region 内部类定义
    /// <summary>
    /// 界面播放服务模块中的JSON配置文件类
    /// </summary>
    public class PlayCoreJsonPath
    {
        private string _planlistPath = string.Empty;      //计划表路径
        /// <summary>
        /// Starts as an empty list, so a new instance has no media paths instead of null until the
        /// setter replaces it.
        /// </summary>
        private List<string> _mediaPath = new List<string>();           //媒体库路径
        private string _pluginPath = string.Empty;        //插件文件路径

        [JsonProperty("planlistPath")]
        public string PlanlistPath
        {
            //获取或设置计划表路径
            get { return _planlistPath; }
            set { _planlistPath = value; }
        }

        [JsonProperty("mediaPath")]
        public List<string> MediaPath
        {
            //获取或设置媒体库路径
            get { return _mediaPath; }
            // Stores the given list reference, so the caller and this object share one list.
            set { _mediaPath = value; }
        }

        [JsonProperty("pluginPath")]
        public string PluginPath
        {
            //获取或设置插件文件路径
            get { return _pluginPath; }
            set { _pluginPath = value; }
        }
    }
    #endregion
}
