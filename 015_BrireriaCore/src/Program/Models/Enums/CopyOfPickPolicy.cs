/*
 * Selection policies written to JSON by name, with the same seven members in the same order as
 * PickPolicy but none of its Description labels.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Brireria.Core.Program.Models.Enums;

[JsonConverter(typeof(StringEnumConverter))]
public enum CopyOfPickPolicy
{
    [EnumMember] ORDER,
    [EnumMember] ORDER_n,
    [EnumMember] RANDOM_ORDER,
    [EnumMember] RANDOM_ORDER_n,
    [EnumMember] RANDOM,
    [EnumMember] RANDOM_n,
    [EnumMember] RANDOM_ESCAPE_n
}
