namespace Brireria.Core.Program.Models.JsonModel.WeatherMedia
{
    /// <summary>
    /// 天气显示项：Key 标识数据种类，UnitIndex 为 UnitList 中选中的单位
    /// </summary>
    public class EnvironmentDataItem
    {
        public string Key { get; set; }

        public List<string> UnitList { get; set; }

        public int UnitIndex { get; set; }
    }
}
