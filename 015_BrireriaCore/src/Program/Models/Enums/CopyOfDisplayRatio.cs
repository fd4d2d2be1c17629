/*
 * Display ratio modes written to JSON by name. The members and their order match DisplayRatio, so
 * the numbers agree as well, with CUSTOM at 5.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Brireria.Core.Program.Models.Enums
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum CopyOfDisplayRatio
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
