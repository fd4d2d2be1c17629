/*
 * Vertical text alignment written by name; BOTTOM is 0, so an unset value means bottom.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Brireria.Core.Program.Models.Enums;

[JsonConverter(typeof(StringEnumConverter))]
public enum VTextAlignment
{
    [EnumMember]
    BOTTOM,
    [EnumMember]
    CENTER,
    [EnumMember]
    TOP
}
