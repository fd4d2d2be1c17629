using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Brireria.Core.Program.Models.Enums
{
    /// <summary>
    /// NONE sits fifth, so CLOCK_WISE is 5 here but 4 in CopyOfMoveType. JSON uses names; other names
    /// follow the member they stand for, so JSON keeps the first name.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum MoveType
    {
        [EnumMember]
        MARQUEE_LEFT,
        RightToLeft = MARQUEE_LEFT,
        LEFT = MARQUEE_LEFT,
        CONTINUOUS = MARQUEE_LEFT,
        [EnumMember]
        MARQUEE_RIGHT,
        LeftToRight = MARQUEE_RIGHT,
        [EnumMember]
        MARQUEE_DOWN,
        [EnumMember]
        MARQUEE_UP,
        [EnumMember]
        NONE,
        [EnumMember]
        CLOCK_WISE,
        Clockwise = CLOCK_WISE,
        [EnumMember]
        ANTI_CLOCK_WISE,
        [EnumMember]
        PAN_LEFT
    }
}
