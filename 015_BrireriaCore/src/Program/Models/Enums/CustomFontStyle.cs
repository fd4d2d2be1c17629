/*
 * Font styles stored in JSON by name: NORMAL 0, BOLD 1, ITALIC 2, BOLD_ITALIC 3.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Brireria.Core.Program.Models.Enums
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum CustomFontStyle
    {
        [EnumMember]
        NORMAL,
        [EnumMember]
        BOLD,
        [EnumMember]
        ITALIC,
        [EnumMember]
        BOLD_ITALIC
    }
}
