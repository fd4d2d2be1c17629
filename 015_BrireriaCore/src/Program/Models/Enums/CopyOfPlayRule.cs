/*
 * Mirrors PlayRule: DURATION is 0, TIMES is 1, and JSON stores the member name.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Brireria.Core.Program.Models.Enums
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum CopyOfPlayRule
    {
        [EnumMember]
        DURATION,
        [EnumMember]
        TIMES
    }
}
