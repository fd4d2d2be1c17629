/*
 * Font styles written to JSON by name. Here BOLD is 0 and NORMAL is 1, the reverse of
 * CustomFontStyle, so only the names map across.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Brireria.Core.Program.Models.Enums
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum CopyOfCustomFontStyle
    {
        [EnumMember]
        BOLD,
        [EnumMember]
        NORMAL,
        [EnumMember]
        ITALIC,
        [EnumMember]
        BOLD_ITALIC
    }
}
