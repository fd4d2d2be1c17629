using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Brireria.Core.Program.Models.Enums
{
    /// <summary>
    /// There is no NONE member, so a default field is VIDEO. JSON uses names, not numbers; video
    /// follows VIDEO, so JSON keeps VIDEO.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum WidgetType
    {
        [EnumMember]
        VIDEO,
        video = VIDEO,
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
