/*
 * Play rule stored in JSON by name; DURATION is 0 and the default, TIMES is 1.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Brireria.Core.Program.Models.Enums
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum PlayRule
    {
        [EnumMember]
        DURATION,
        [EnumMember]
        TIMES
    }
}
