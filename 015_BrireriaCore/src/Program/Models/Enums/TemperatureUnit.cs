/*
 * Temperature unit serialized by name; Celsius is 0, so an unset field means Celsius.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Brireria.Core.Program.Models.Enums;

[JsonConverter(typeof(StringEnumConverter))]
public enum TemperatureUnit
{
    [EnumMember]
    Celsius,
    [EnumMember]
    Fahrenheit,
}
