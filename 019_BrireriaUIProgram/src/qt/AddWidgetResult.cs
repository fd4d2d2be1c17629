using System.Collections.Generic;
using Newtonsoft.Json;

namespace Brireria.UI.Program.qt
{
    /// <summary>
    /// Deserialised with Newtonsoft.Json. The JSON key "widgets" maps to WidgetList. Missing keys
    /// leave references null and numbers zero.
    /// </summary>
    public class AddWidgetResult
    {
        [JsonProperty("layout")]
        public WidgetLayout Layout { get; set; }

        [JsonProperty("zOrder")]
        public int ZOrder { get; set; }

        [JsonProperty("parentUuid")]
        public string ParentUuid { get; set; }

        [JsonProperty("widgets")]
        public List<WidgetItem> WidgetList { get; set; }
    }

    /// <summary>
    /// Position and size are whole numbers.
    /// </summary>
    public class WidgetLayout
    {
        [JsonProperty("x")]
        public int X { get; set; }

        [JsonProperty("y")]
        public int Y { get; set; }

        [JsonProperty("width")]
        public int Width { get; set; }

        [JsonProperty("height")]
        public int Height { get; set; }
    }

    public class WidgetItem
    {
        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("uuid")]
        public string Uuid { get; set; }
    }
}
