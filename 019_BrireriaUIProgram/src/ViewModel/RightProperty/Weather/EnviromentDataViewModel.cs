/*
 * Builds the weather widget's default display items: a single wind entry whose UnitIndex picks one
 * of three unit options, starting at the first.
 */
using Brireria.Core.Program.Models.Enums;
using Brireria.Core.Program.Models.JsonModel.WeatherMedia;

namespace Brireria.UI.Program.ViewModel.RightProperty.Weather;

/// <summary>
/// 天气组件的显示项
/// </summary>
public static class EnviromentDataViewModel
{
    /// <summary>
    /// 默认显示项：风速/风级，UnitList 依次为风级、风速（m/s）、风速（km/h），默认风级
    /// </summary>
    public static List<EnvironmentDataItem> SetDefault(MediaTypeEnum mediaType, bool isJt)
    {
        // Every call builds a new list, so a caller that edits its copy does not change the
        // defaults handed to another widget.
        return new List<EnvironmentDataItem>
        {
            new()
            {
                Key = EnvironmentMediaDataHelper.KeyWindSpeedAndScale,
                UnitList = new List<string> { "wind_sc", "m/s", "km/h" },
                UnitIndex = 0
            }
        };
    }
}
