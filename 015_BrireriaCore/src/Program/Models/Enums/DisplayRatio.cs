/*
 * Display ratio modes in JSON by name: FULL 0, ORIGINAL_SIZE 1, ORIGINAL_RATIO 2, R16_9 3, R4_3 4,
 * CUSTOM 5.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Brireria.Core.Program.Models.Enums
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum DisplayRatio
    {
        [EnumMember]
        FULL,
        [EnumMember]
        ORIGINAL_SIZE,
        [EnumMember]
        ORIGINAL_RATIO,
        [EnumMember]
        R16_9,
        [EnumMember]
        R4_3,
        [EnumMember]
        CUSTOM
    }
}
