namespace Brireria.Core.Program.Models.JsonModel.WeatherMedia
{
    /// <summary>
    /// 天气城市属性中的地区（JSON 键 "area"）；面板不读取其字段
    /// </summary>
    public class AreaAttribute
    {
    }
}
