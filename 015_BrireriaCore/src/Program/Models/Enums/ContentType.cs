/*
 * Marks content as PAGE or PLAYLIST; JSON carries the member name, not its number.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Brireria.Core.Program.Models.Enums
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum ContentType
    {
        [EnumMember]
        PAGE,
        [EnumMember]
        PLAYLIST
    }
}
