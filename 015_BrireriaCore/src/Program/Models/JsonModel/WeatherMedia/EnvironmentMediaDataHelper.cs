namespace Brireria.Core.Program.Models.JsonModel.WeatherMedia
{
    /// <summary>
    /// 天气显示项的 Key
    /// </summary>
    public static class EnvironmentMediaDataHelper
    {
        /// <summary>
        /// 风速/风级；UnitList 依次为风级、风速（m/s）、风速（km/h）
        /// </summary>
        public const string KeyWindSpeedAndScale = "windSpeedAndScale";
    }
}
