namespace Brireria.Core.Program.Models.JsonModel.WeatherMedia
{
    /// <summary>
    /// 天气特效属性中的滚动特效（与 ScrollEffect 同一 JSON 结构的副本）
    /// </summary>
    public class CopyOfScrollEffect : ScrollEffect
    {
    }
}
