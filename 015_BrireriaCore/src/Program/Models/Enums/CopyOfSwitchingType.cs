/*
 * Only PAGE_SWITCH 0 and SCROLL 1; SwitchingType keeps these and adds further members.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Brireria.Core.Program.Models.Enums
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum CopyOfSwitchingType
    {
        [EnumMember]
        PAGE_SWITCH,
        [EnumMember]
        SCROLL
    }
}
