/*
 * Thin wrappers over Newtonsoft.Json's JsonConvert and JToken for serializing, deserializing,
 * deep-copying, minifying and validating JSON. Default serializer settings apply unless a method
 * sets its own. CopyObject chains SerializeObject and DeserializeObject, so a copy holds only what
 * survives the JSON round trip.
 */
using Brireria.Base.Log;
using Brireria.Base.Utils.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Brireria.Base.Utils.Helper;

/// <summary>
/// JSON 序列化帮助类（Newtonsoft.Json）
/// </summary>
public static class iJsonConvert
{
    public static string SerializeObject(object value)
    {
        return JsonConvert.SerializeObject(value);
    }

    public static string SerializeObject(object value, Formatting formatting)
    {
        return JsonConvert.SerializeObject(value, formatting);
    }

    /// <summary>格式以 JsonSerMode 给出</summary>
    public static string SerializeObject(object value, Brireria.Base.Utils.Serialization.JsonSerMode mode)
    {
        // The cast relies on JsonSerMode using the same numbers as Formatting, 0 and 1.
        return JsonConvert.SerializeObject(value, (Formatting)mode);
    }

    /// <summary>格式以数值给出（0 不缩进，1 缩进，同 Formatting）</summary>
    public static string SerializeObject(object value, int formatting)
    {
        return JsonConvert.SerializeObject(value, (Formatting)formatting);
    }

    public static string SerializeObject(object value, SerializationTypeEnum serializationType)
    {
        // Both options set to Include, so members that are null or hold default values are written
        // out.
        var settings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Include,
            DefaultValueHandling = DefaultValueHandling.Include
        };
        return JsonConvert.SerializeObject(value, settings);
    }

    /// <summary>
    /// 反序列化；null 或空串返回默认值，非法 JSON 抛出异常
    /// </summary>
    public static T DeserializeObject<T>(string json)
    {
        if (string.IsNullOrEmpty(json))
        {
            return default;
        }

        return JsonConvert.DeserializeObject<T>(json);
    }

    /// <summary>
    /// 通过序列化往返深拷贝；源为 null 或拷贝失败时返回默认值
    /// </summary>
    public static T CopyObject<T>(T source)
    {
        if (source == null)
        {
            return default;
        }

        try
        {
            // Serialization uses the runtime type of source, but deserialization builds T, so
            // members that exist only on a derived type are lost. If T cannot be constructed, the
            // exception is logged and default is returned.
            return DeserializeObject<T>(SerializeObject(source));
        }
        catch (Exception e)
        {
            NLogHelper.LogError($"iJsonConvert CopyObject {typeof(T).Name} failed", e);
            return default;
        }
    }

    /// <summary>
    /// 压缩 JSON（去掉缩进与空白）；escapeQuotes 为 true 时双引号转义为 \"，用作命令行参数
    /// </summary>
    public static string MinifyJsonWithConvert(string json, bool escapeQuotes = false)
    {
        // Parse throws on invalid JSON and the exception is not caught here. For example, { "a": 1
        // } becomes {"a":1}, or {\"a\":1} when escaped.
        var minified = JToken.Parse(json).ToString(Formatting.None);
        return escapeQuotes ? minified.Replace("\"", "\\\"") : minified;
    }

    /// <summary>
    /// 是否为合法的 JSON 对象或数组
    /// </summary>
    public static bool IsJson(string str)
    {
        if (string.IsNullOrWhiteSpace(str))
        {
            return false;
        }

        var text = str.Trim();
        // A cheap bracket check runs before parsing, so scalars such as 1 or "x" return false.
        if (!(text.StartsWith('{') && text.EndsWith('}')) && !(text.StartsWith('[') && text.EndsWith(']')))
        {
            return false;
        }

        try
        {
            JToken.Parse(text);
            return true;
        }
        catch (JsonReaderException)
        {
            return false;
        }
    }
}
