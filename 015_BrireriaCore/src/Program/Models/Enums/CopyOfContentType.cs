/*
 * Same two members in the same order as ContentType, so the numeric values match too.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;

namespace Brireria.Core.Program.Models.Enums
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum CopyOfContentType
    {
        [EnumMember]
        PAGE,
        [EnumMember]
        PLAYLIST
    }
}
