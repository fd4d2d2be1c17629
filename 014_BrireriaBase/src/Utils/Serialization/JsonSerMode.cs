namespace Brireria.Base.Utils.Serialization;

/// <summary>
/// JSON 输出格式（值与 Newtonsoft.Json.Formatting 相同）
/// </summary>
public enum JsonSerMode
{
    None = 0,
    Indented = 1
}
