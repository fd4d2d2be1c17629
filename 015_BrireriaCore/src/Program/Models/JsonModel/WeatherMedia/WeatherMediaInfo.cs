/*
 * Weather widget settings with explicit camelCase JSON names; DisItems has none and serialises
 * under its C# name. Effects and TextInfo start as new instances, and the rest take type defaults.
 */
using Brireria.Core.Program.Models.Enums;
using Brireria.Core.Program.Models.JsonModel.RichText;
using Newtonsoft.Json;

namespace Brireria.Core.Program.Models.JsonModel.WeatherMedia
{
    /// <summary>
    /// 天气组件元数据
    /// </summary>
    public class WeatherMediaInfo
    {
        [JsonProperty("cityNewCode")]
        public string CityNewCode { get; set; }

        [JsonProperty("effects")]
        public ScrollEffect Effects { get; set; } = new ScrollEffect();

        [JsonProperty("isShowInOneLine")]
        public bool IsShowInOneLine { get; set; }

        [JsonProperty("isShowUnit")]
        public bool IsShowUnit { get; set; }

        /// <summary>
        /// 刷新周期
        /// </summary>
        [JsonProperty("refreshPeriod")]
        public int RefreshPeriod { get; set; }

        /// <summary>
        /// 显示格式
        /// </summary>
        [JsonProperty("regular")]
        public string Regular { get; set; }

        /// <summary>
        /// No converter is attached here, so under default Newtonsoft settings this enum is written
        /// as a number.
        /// </summary>
        [JsonProperty("temperatureUnit")]
        public TemperatureUnit TemperatureUnit { get; set; }

        /// <summary>
        /// The C# name differs from the JSON key textAttributes, so code and stored files use
        /// different names for the same style.
        /// </summary>
        [JsonProperty("textAttributes")]
        public TextInfo TextInfo { get; set; } = new TextInfo();

        /// <summary>
        /// "wind_sc"（风级）或 "wind_spd"（风速）
        /// </summary>
        [JsonProperty("windType")]
        public string WindType { get; set; }

        /// <summary>
        /// 风速单位："m" 或 "i"
        /// </summary>
        [JsonProperty("windSpeedUnit")]
        public string WindSpeedUnit { get; set; }

        /// <summary>
        /// 显示项
        /// </summary>
        public List<EnvironmentDataItem> DisItems { get; set; }
    }
}
