/*
 * Newtonsoft.Json data classes for weather widget settings. Each public property maps one JSON key
 * through JsonProperty: scroll effects with a one-line flag, font style with shadow and stroke
 * values, and a city code with its area. A nested class holds a city-match response. The
 * properties only store values. A key missing from the JSON leaves the default: null for strings
 * and objects, 0 for numbers and false for flags.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Brireria.Core.Program.Models.JsonModel;
using Brireria.Core.Program.Models.JsonModel.RichText;
using Brireria.Core.Program.Models.JsonModel.WeatherMedia;

namespace Brireria.UI.Program.ViewModel.RightProperty.Weather
{
    // 定义一个特效属性类，用于存储特效相关配置及是否需要一行显示
public class EffectProperty
{
    /// <summary>
    /// The Effects setter is a plain assignment. It neither copies the value nor checks it for
    /// null.
    /// </summary>
    private CopyOfScrollEffect _effects;
    /// <summary>
    /// This is written and read under the key "isShowInOneLine". It stays false when the key is
    /// absent.
    /// </summary>
    private bool _isShowInOneLine;

    // 滚动特效配置对象，对应 JSON 中的 effects
    [JsonProperty("effects")]
    public CopyOfScrollEffect Effects
    {
        get => _effects;
        set
        {
            _effects = value;
        }
    }

    // 是否需要一行显示，对应 JSON 中的 isShowInOneLine
    [JsonProperty("isShowInOneLine")]
    public bool IsShowInOneLine
    {
        get => _isShowInOneLine;
        set => _isShowInOneLine = value;
    }
}

// 定义一个字体属性类，用于存储字体样式及阴影、描边配置
public class FontProperty
{
    private string textColor;           // 文本颜色
    private CustomFont font;            // 文本字体配置

    // 阴影效果配置
    private bool shadowEnable;          // 是否启用阴影效果
    /// <summary>
    /// Radius and offsets are plain ints with no range check, so negative values pass through as
    /// given.
    /// </summary>
    private int shadowRadius;           // 阴影半径
    private int shadowDx;               // 阴影 X 方向偏移
    private int shadowDy;               // 阴影 Y 方向偏移
    /// <summary>
    /// Colors are stored as strings with no format check, so the JSON text is kept exactly as it
    /// arrives.
    /// </summary>
    private string shadowColor;         // 阴影颜色
    
    // 描边配置
    private bool _strokeEnable;          // 描边
    private int _strokeWidth;            // 描边的宽
    /// <summary>
    /// The letter spacing sits with the stroke fields but is serialized on its own under
    /// "letterSpacing". It is not tied to StrokeEnable.
    /// </summary>
    private int _letterSpacing;          // 字间距
    private string _strokeColor;         // 描边的颜色

    // 文本颜色属性
    [JsonProperty("textColor")]
    public string TextColor
    {
        get => textColor;
        set => textColor = value;
    }

    // 文本字体属性，包含字体名称、字号及样式信息
    [JsonProperty("font")]
    public CustomFont Font
    {
        get => font;
        set => font = value;
    }

    // 是否启用阴影效果
    [JsonProperty("shadowEnable")]
    public bool ShadowEnable
    {
        get => shadowEnable;
        set => shadowEnable = value;
    }

    // 阴影半径，控制阴影的扩散范围，影响阴影边缘的模糊度
    [JsonProperty("shadowRadius")]
    public int ShadowRadius
    {
        get => shadowRadius;
        set => shadowRadius = value;
    }

    // 阴影在 X 方向的偏移量，正值向右偏移，负值向左偏移
    [JsonProperty("shadowDx")]
    public int ShadowDx
    {
        get => shadowDx;
        set => shadowDx = value;
    }

    // 阴影在 Y 方向的偏移量，正值向下偏移，负值向上偏移
    [JsonProperty("shadowDy")]
    public int ShadowDy
    {
        get => shadowDy;
        set => shadowDy = value;
    }

    // 阴影颜色属性，采用十六进制色值表示
    [JsonProperty("shadowColor")]
    public string ShadowColor
    {
        get => shadowColor;
        set => shadowColor = value;
    }
    
    // 是否启用描边效果
    [JsonProperty("strokeEnable")]
    public bool StrokeEnable
    {
        get => _strokeEnable;
        set => _strokeEnable = value;
    }

    // 描边宽度，描边的大小
    [JsonProperty("strokeWidth")]
    public int StrokeWidth
    {
        get => _strokeWidth;
        set => _strokeWidth = value;
    }
    
    // 描边颜色
    [JsonProperty("strokeColor")]
    public string StrokeColor
    {
        get => _strokeColor;
        set => _strokeColor = value;
    }
    
    // 字间距
    [JsonProperty("letterSpacing")]
    public int LetterSpacing
    {
        get => _letterSpacing;
        // The setter stores the value directly, and 0 is the value when JSON has no
        // "letterSpacing" key.
        set => _letterSpacing = value;
    }
}

/// <summary>
/// Pairs the city identifier under "cityNewCode" with an area object under "area". Both stay null
/// if their keys are missing.
/// </summary>
public class CityProperty
{
    private string cityNewCode;
    private AreaAttribute _areaAttribute;

    // 新版 cityCode 属性
    [JsonProperty("cityNewCode")]
    public string CityNewCode
    {
        get => cityNewCode;
        set => cityNewCode = value;
    }

    // 地区属性
    [JsonProperty("area")]
    public AreaAttribute AreaAttribute
    {
        get => _areaAttribute;
        set => _areaAttribute = value;
    }


    // 表示天气服务返回的城市匹配响应
    // 包含状态码和匹配到的城市项列表
    public class WeatherCityResponse
    {
        /// <summary>
        /// The key uses snake case, "status_code", unlike the camel-case keys above. The value is 0
        /// when the key is absent.
        /// </summary>
        [JsonProperty("status_code")]
        public int StatusCode { get; set; }

        /// <summary>
        /// The list is null, not empty, when the response has no "list" key. Callers reach this
        /// class as CityProperty.WeatherCityResponse.
        /// </summary>
        [JsonProperty("list")]
        public List<WeatherCityMatchItem> CityList { get; set; }
    }

}
}
