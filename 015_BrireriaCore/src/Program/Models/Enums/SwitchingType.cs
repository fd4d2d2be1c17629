using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Brireria.Core.Program.Models.Enums
{
    /// <summary>
    /// PAGE_SWITCH and SCROLL keep the same positions as in CopyOfSwitchingType. Other names follow the
    /// member they stand for, so JSON keeps the first name.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum SwitchingType
    {
        [EnumMember]
        PAGE_SWITCH,
        Page = PAGE_SWITCH,
        Switch = PAGE_SWITCH,
        [EnumMember]
        SCROLL,
        Scroll = SCROLL,
        [EnumMember]
        STATIC,
        [EnumMember]
        SCROLL_TABLE,
        [EnumMember]
        PAGE_SWITCH_TABLE,
        /// <summary>
        /// Excel 信息列表（可带固定表头行）
        /// </summary>
        [EnumMember]
        InfoList,
        ListRegion = InfoList,
    }
}
