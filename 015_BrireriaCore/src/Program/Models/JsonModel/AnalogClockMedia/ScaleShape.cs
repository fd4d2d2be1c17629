using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Brireria.Core.Program.Models.JsonModel.AnalogClockMedia
{
    /// <summary>
    /// Serialized by name, so renaming a member breaks existing saved JSON.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum ScaleShape
    {
        /// <summary>
        /// 长方形
        /// </summary>
        RECTANGLE = 0,
        /// <summary>
        /// 椭圆形
        /// </summary>
        OVAL = 1,
        /// <summary>
        /// 数显
        /// </summary>
        DIGITAL = 2
    }
}
