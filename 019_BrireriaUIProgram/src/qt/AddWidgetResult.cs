using System.Collections.Generic;
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace Brireria.UI.Program.qt
{
    /// <summary>
    /// Deserialised with Newtonsoft.Json. The JSON key "widgets" maps to WidgetList. Missing keys
    /// leave references null and numbers zero.
    /// </summary>
    // DataMember names repeat the JSON names, so DataContractJsonSerializer (the renderer's add-widget
    // callback) reads the same keys.
    [DataContract]
    public class AddWidgetResult
    {
        [JsonProperty("layout")]
        [DataMember(Name = "layout")]
        public WidgetLayout Layout { get; set; }

        [JsonProperty("zOrder")]
        [DataMember(Name = "zOrder")]
        public int ZOrder { get; set; }

        [JsonProperty("parentUuid")]
        [DataMember(Name = "parentUuid")]
        public string ParentUuid { get; set; }

        [JsonProperty("widgets")]
        [DataMember(Name = "widgets")]
        public List<WidgetItem> WidgetList { get; set; }
    }

    /// <summary>
    /// Position and size are whole numbers.
    /// </summary>
    [DataContract]
    public class WidgetLayout
    {
        [JsonProperty("x")]
        [DataMember(Name = "x")]
        public int X { get; set; }

        [JsonProperty("y")]
        [DataMember(Name = "y")]
        public int Y { get; set; }

        [JsonProperty("width")]
        [DataMember(Name = "width")]
        public int Width { get; set; }

        [JsonProperty("height")]
        [DataMember(Name = "height")]
        public int Height { get; set; }
    }

    [DataContract]
    public class WidgetItem
    {
        [JsonProperty("type")]
        [DataMember(Name = "type")]
        public string Type { get; set; }

        [JsonProperty("uuid")]
        [DataMember(Name = "uuid")]
        public string Uuid { get; set; }
    }
}
