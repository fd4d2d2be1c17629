/*
 * Insert-play modes written by name, matching PickType member for member. DEFAULT 0 through
 * ABS_TEMPORARILY_PLAY 3 agree numerically, so an explicit cast between the two types keeps the
 * meaning.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Brireria.Core.Program.Models.Enums
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum CopyOfPickType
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
