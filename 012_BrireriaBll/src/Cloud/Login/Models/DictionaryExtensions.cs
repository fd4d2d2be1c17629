/*
 * Adds a typed lookup on object-valued dictionaries that falls back to a given default.
 */
using System.Collections.Generic;

namespace Brireria.BLL.Cloud.Login.Models;

/// <summary>
/// 字典扩展方法
/// </summary>
public static class DictionaryExtensions
{
    /// <summary>
    /// 获取字典中的值，如果不存在则返回默认值
    /// </summary>
    public static TValue GetValueOrDefault<TKey, TValue>(this Dictionary<TKey, object> dictionary, TKey key, TValue defaultValue)
    {
        if (dictionary == null || !dictionary.TryGetValue(key, out var value))
        {
            return defaultValue;
        }

        // No conversion is done, so a stored long 5 read as int, or a stored null, gives
        // defaultValue.
        if (value is TValue typedValue)
        {
            return typedValue;
        }

        return defaultValue;
    }
}
