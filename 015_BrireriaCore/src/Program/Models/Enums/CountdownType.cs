/*
 * Counting direction, down or up, stored in JSON as the member name.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Brireria.Core.Program.Models.Enums;

[JsonConverter(typeof(StringEnumConverter))]
public enum CountdownType
{
    [EnumMember]
    COUNT_DOWN,
    [EnumMember]
    COUNT_UP
}
