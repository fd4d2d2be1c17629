/*
 * Turns a weather widget's data into flat properties and writes them out as a single protocol
 * line. ToTrafficModel must run first and return Success, because ToTrafficProtocol only reads the
 * properties it fills, together with the inherited X, Y, W, H and Z. Wind type and speed unit come
 * from the selected unit of the wind display item when one exists. Otherwise they come from the
 * stored strings, normalized to fixed values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Brireria.Base.Log;
using Brireria.Base.Utils.Helper;
using Brireria.Core.Program.Helper;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.JsonModel.WeatherMedia;
using Brireria.Core.Program.Models.JsonModel.WeatherMedia.RealTimeMedia;
using Config;
using Brireria.Core.Program.Models.JsonModel;


namespace Brireria.Core.Program.JtProgram.MediaWidget
{
    public class JtWeatherWidget : JtWidgetContainer
    {
        public string? CityNewCode { get; set; }
        public string? HeadTailSpacing { get; set; }
        public bool? IsHeadTail { get; set; }
        public int? Speed { get; set; }
        public bool? IsShowInOneLine { get; set; }
        public bool? IsShowUnit { get; set; }
        public string? AnimationName { get; set; }
        public string? TemperatureUnit { get; set; }
        public long? RefreshPeriod { get; set; }
        public string? Family { get; set; }
        public int? Size { get; set; }
        public long? MediaDuration { get; set; }  // 播放项持续时间
        public string? Style { get; set; }
        public string? TextColor { get; set; }
        public string? WindSpeedUnit { get; set; }
        public bool? IsUnderline { get; set; }
        public string? Regular { get; set; }
        public string? WindType { get; set; }

        /// <summary>
        /// 从WidgetModel转成实体类
        /// </summary>
        public override JtTranslatorCode ToTrafficModel<T>(T translateData)
        {
            // Input that is not WidgetData, or that has no metadata, returns IsNotWidgetData and
            // leaves every property untouched.
            WidgetData? widgetData = translateData as WidgetData;
            if (widgetData == null || widgetData.Metadata == null)
            {
                NLogHelper.LogInfo("JtEnvironmentWidget translateData is not WidgetData widgetData");
                return JtTranslatorCode.IsNotWidgetData;
            }
            // Typed metadata is used as is; otherwise GetMetadata converts it, and a null result
            // is rejected below.
            WeatherMediaInfo? weatherWidget = (widgetData.Metadata is WeatherMediaInfo metadata)
                ? metadata
                : widgetData.GetMetadata<WeatherMediaInfo>();

            if (weatherWidget == null)
            {
                NLogHelper.LogInfo("JtEnvironmentWidget is not JtEnvironmentWidget");
                return JtTranslatorCode.IsNotWidgetData;
            }
            CityNewCode = weatherWidget.CityNewCode;
            HeadTailSpacing = weatherWidget.Effects.HeadTailSpacing;
            IsHeadTail = weatherWidget.Effects.IsHeadTail;
            Speed = weatherWidget.Effects.Speed;
            IsShowInOneLine = weatherWidget.IsShowInOneLine;
            IsShowUnit = weatherWidget.IsShowUnit;
            // 滚动方式
            AnimationName = weatherWidget.Effects.MoveType.ToString();
            TemperatureUnit = weatherWidget.TemperatureUnit.ToString();
            RefreshPeriod = weatherWidget.RefreshPeriod;
            // Quotes, backslashes and control characters (newlines become the two characters \n) are
            // escaped because Regular is placed inside a JSON string on a single protocol line ending in \r\n.
            string escapedRegular = JsonConvert.ToString(weatherWidget.Regular);
            // JsonConvert.ToString wraps the escaped text in double quotes, and Substring strips
            // them, so the line already supplies its own quotes; for example a"b becomes "a\"b"
            // and then a\"b.
            Regular = escapedRegular.Substring(1, escapedRegular.Length - 2);
            // Only the first family name is sent, and the protocol writes it back as a one-element
            // array.
            Family = weatherWidget.TextInfo.Font.Family[0];
            IsUnderline = weatherWidget.TextInfo.Font.IsUnderline;
            Size = weatherWidget.TextInfo.Font.Size;
            Style = weatherWidget.TextInfo.Font.Style.ToString();
            TextColor = weatherWidget.TextInfo.TextColor;
            ApplyWindFromDisItems(weatherWidget);
            // 播放项持续时间
            MediaDuration = widgetData.Duration / 100;
            return JtTranslatorCode.Success;
        }


        /// <summary>
        /// Braces are doubled to produce literal JSON braces, and booleans are lower-cased because
        /// bool.ToString gives True or False. A null bool is written as false, while a null number
        /// or string gives empty text. The language is read from the app config at each call.
        /// </summary>
        public override string ToTrafficProtocol()
        {
            return $"weather{Z}={{\"duration\":{MediaDuration}," +
                $"\"x\":{X},\"y\":{Y},\"width\":{W},\"height\":{H}," +
                $"\"metaDataWeather\":{{\"cityNewCode\":\"{CityNewCode}\"" +
                $",\"effects\":{{\"animation\":\"{AnimationName}\",\"headTailSpacing\":\"{HeadTailSpacing}\",\"isHeadTail\":{IsHeadTail.GetValueOrDefault().ToString().ToLower()},\"speed\":{Speed},\"speedByPixelEnable\":false}}" +
                $",\"isShowInOneLine\":{IsShowInOneLine.GetValueOrDefault().ToString().ToLower()},\"isShowUnit\":{IsShowUnit.GetValueOrDefault().ToString().ToLower()},\"language\":\"{Brireria.Base.Utils.Helper.LanguageHelper.GetLanguageConversion(Config.CommonAppConfig.AppCurrentLanguage)}\",\"refreshPeriod\":{RefreshPeriod},\"regular\":\"{Regular}\"" +
                $",\"temperatureUnit\":\"{TemperatureUnit}\",\"textAttributes\":{{\"font\":{{\"family\":[\"{Family}\"]" +
                $",\"isUnderline\":{IsUnderline.GetValueOrDefault().ToString().ToLower()},\"size\":{Size},\"style\":\"{Style}\"}},\"textColor\":\"{TextColor}\"}}" +
                $",\"windSpeedUnit\":\"{WindSpeedUnit}\",\"windType\":\"{WindType}\"}}}}\r\n";
        }

        private void ApplyWindFromDisItems(WeatherMediaInfo weatherWidget)
        {
            // The item is accepted only when UnitIndex lies inside its UnitList; an in-range index
            // above 2 matches no case and falls through to the stored values.
            EnvironmentDataItem? windItem = weatherWidget.DisItems?.FirstOrDefault(x => x.Key == EnvironmentMediaDataHelper.KeyWindSpeedAndScale);
            if (windItem != null && windItem.UnitList != null && windItem.UnitIndex >= 0 && windItem.UnitIndex < windItem.UnitList.Count)
            {
                // Index 0 selects wind scale, index 1 selects speed with unit "m", and index 2
                // selects speed with unit "i".
                switch (windItem.UnitIndex)
                {
                    case 0:
                        WindType = "wind_sc";
                        WindSpeedUnit = "m";
                        return;
                    case 1:
                        WindType = "wind_spd";
                        WindSpeedUnit = "m";
                        return;
                    case 2:
                        WindType = "wind_spd";
                        WindSpeedUnit = "i";
                        return;
                }
            }
            // 无风速风级展示项时，保留 WidgetData 中原有的 windType / windSpeedUnit
            WindType = NormalizeWindType(weatherWidget.WindType);
            // The unit is checked against the raw stored windType rather than the normalized one,
            // which gives the same answer because both match "wind_spd" after trimming and
            // ignoring case.
            WindSpeedUnit = NormalizeWindSpeedUnit(weatherWidget.WindType, weatherWidget.WindSpeedUnit);
        }

        /// <summary>
        /// Null, empty and any value other than a trimmed, case-insensitive "wind_spd" all map to
        /// "wind_sc".
        /// </summary>
        private static string NormalizeWindType(string? windType)
        {
            if (string.IsNullOrEmpty(windType))
            {
                return "wind_sc";
            }

            return string.Equals(windType.Trim(), "wind_spd", StringComparison.OrdinalIgnoreCase)
                ? "wind_spd"
                : "wind_sc";
        }

        /// <summary>
        /// The result is "i" only when the type is wind_spd and the unit is "i" or "km/h"; for
        /// example ("WIND_SPD ", " KM/H") gives "i", while ("wind_sc", "i") gives "m".
        /// </summary>
        private static string NormalizeWindSpeedUnit(string? windType, string? windSpeedUnit)
        {
            if (!string.Equals(windType?.Trim(), "wind_spd", StringComparison.OrdinalIgnoreCase))
            {
                return "m";
            }

            if (string.IsNullOrEmpty(windSpeedUnit))
            {
                return "m";
            }

            string unit = windSpeedUnit.Trim().ToLowerInvariant();
            if (unit == "i" || unit == "km/h")
            {
                return "i";
            }

            return "m";
        }
    }
}
