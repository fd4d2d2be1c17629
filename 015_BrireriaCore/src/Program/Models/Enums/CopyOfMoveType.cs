/*
 * Movement kinds written by name. With no NONE member, CLOCK_WISE is 4, ANTI_CLOCK_WISE 5 and
 * PAN_LEFT 6, each one below MoveType's value.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Brireria.Core.Program.Models.Enums
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum CopyOfMoveType
    {
        [EnumMember]
        MARQUEE_LEFT,
        [EnumMember]
        MARQUEE_RIGHT,
        [EnumMember]
        MARQUEE_DOWN,
        [EnumMember]
        MARQUEE_UP,
        [EnumMember]
        CLOCK_WISE,
        [EnumMember]
        ANTI_CLOCK_WISE,
        [EnumMember]
        PAN_LEFT
    }
}
