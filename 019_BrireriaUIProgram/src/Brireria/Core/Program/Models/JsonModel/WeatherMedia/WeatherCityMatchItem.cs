namespace Brireria.Core.Program.Models.JsonModel.WeatherMedia
{
    /// <summary>
    /// 天气服务城市匹配响应中的一项（JSON "list" 的元素）
    /// </summary>
    public class WeatherCityMatchItem
    {
    }
}
