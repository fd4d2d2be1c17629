/*
 * Widget kinds written by name, with the same eleven members in the same order as WidgetType, from
 * VIDEO 0 to SIMPLE_WEATHER 10. The numbers differ from MediaTypeEnum, where PICTURE is 0.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Brireria.Core.Program.Models.Enums
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum CopyOfWidgetType
    {
        [EnumMember]
        VIDEO,
        [EnumMember]
        PICTURE,
        [EnumMember]
        GIF,
        [EnumMember]
        HTML,
        [EnumMember]
        PLUGIN_H5,
        [EnumMember]
        RICH_TEXT,
        [EnumMember]
        ARCH_TEXT,
        [EnumMember]
        ANALOG_CLOCK,
        [EnumMember]
        DIGITAL_CLOCK,
        [EnumMember]
        SIMPLE_RSS,
        [EnumMember]
        SIMPLE_WEATHER
    }
}
