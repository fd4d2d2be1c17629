/*
 * Selection policies written to JSON by member name, from ORDER 0 to RANDOM_ESCAPE_n 6. Each
 * Description attribute holds a Chinese display label, and each _n variant follows its base
 * policy.
 */
using System.ComponentModel;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Brireria.Core.Program.Models.Enums
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum PickPolicy
    {
        [Description("顺序播放")]
        [EnumMember]
        ORDER,
        [Description("顺序播完指定次数")]
        [EnumMember]
        ORDER_n,
        [Description("随机播完所有素材")]
        [EnumMember]
        RANDOM_ORDER,
        [Description("随机播完指定次数")]
        [EnumMember]
        RANDOM_ORDER_n,
        [Description("随机播放")]
        [EnumMember]
        RANDOM,
        [Description("每次随机播放指定次数")]
        [EnumMember]
        RANDOM_n,
        [Description("每次随机播放指定次数后切换")]
        [EnumMember]
        RANDOM_ESCAPE_n
    }
}
