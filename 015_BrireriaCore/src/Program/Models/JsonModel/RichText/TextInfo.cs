/*
 * Text style serialised with explicit camelCase JSON names, so renaming a property here does not
 * change the stored keys. Font starts as a new instance, while the colour strings stay null until
 * set.
 */
using Newtonsoft.Json;

namespace Brireria.Core.Program.Models.JsonModel.RichText
{
    /// <summary>
    /// 文字样式：字体、颜色（#AARRGGBB）、阴影、描边、字间距
    /// </summary>
    public class TextInfo
    {
        [JsonProperty("font")]
        public CustomFont Font { get; set; } = new CustomFont();

        [JsonProperty("textColor")]
        public string TextColor { get; set; }

        [JsonProperty("backgroundColor")]
        public string BackgroundColor { get; set; }

        [JsonProperty("letterSpacing")]
        public int LetterSpacing { get; set; }

        /// <summary>
        /// The shadow fields below are stored independently of this flag, so turning it off keeps
        /// their values.
        /// </summary>
        [JsonProperty("shadowEnable")]
        public bool ShadowEnable { get; set; }

        [JsonProperty("shadowColor")]
        public string ShadowColor { get; set; }

        [JsonProperty("shadowRadius")]
        public int ShadowRadius { get; set; }

        [JsonProperty("shadowDx")]
        public int ShadowDx { get; set; }

        [JsonProperty("shadowDy")]
        public int ShadowDy { get; set; }

        [JsonProperty("strokeEnable")]
        public bool StrokeEnable { get; set; }

        [JsonProperty("strokeWidth")]
        public int StrokeWidth { get; set; }

        [JsonProperty("strokeColor")]
        public string StrokeColor { get; set; }
    }
}
