/*
 * Insert-play modes stored in JSON by member name: DEFAULT 0, TEMPORARILY_REPLACE 1,
 * RELATIVE_TEMPORARILY_PLAY 2, ABS_TEMPORARILY_PLAY 3. An unset field reads as DEFAULT.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Brireria.Core.Program.Models.Enums
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum PickType
    {
        /// <summary>
        /// 默认插播
        /// </summary>
        [EnumMember]
        DEFAULT,
        /// <summary>
        /// 暂时替换正常播放的下一页
        /// </summary>
        [EnumMember]
        TEMPORARILY_REPLACE,
        /// <summary>
        /// 相对播放进程插播播完后继续播放
        /// </summary>
        [EnumMember]
        RELATIVE_TEMPORARILY_PLAY,
        /// <summary>
        /// 绝对进程插播播完后继续播放
        /// </summary>
        [EnumMember]
        ABS_TEMPORARILY_PLAY,
    }
}
