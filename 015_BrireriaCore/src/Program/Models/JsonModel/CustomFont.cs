/*
 * Font description written under lowercase JSON keys. Family starts as an empty list, so code that
 * takes its first entry must handle the case where none was added.
 */
using Newtonsoft.Json;
using System.Collections.ObjectModel;
using Brireria.Core.Program.Models.Enums;

namespace Brireria.Core.Program.Models.JsonModel
{
    /// <summary>
    /// 字体：字体名列表（取第一个）、字号、样式、下划线
    /// </summary>
    public class CustomFont
    {
        [JsonProperty("family")]
        public ObservableCollection<string> Family { get; set; } = new ObservableCollection<string>();

        [JsonProperty("size")]
        public int Size { get; set; }

        [JsonProperty("style")]
        public CustomFontStyle Style { get; set; }

        [JsonProperty("isUnderline")]
        public bool IsUnderline { get; set; }
    }
}
