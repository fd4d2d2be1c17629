/*
 * Reads entries from the running WPF application's resources by key: GetResourceObj returns the
 * resource only if the key is present and the object is a T, otherwise defaultValue, and
 * GetResource layers string fallbacks on top of it.
 */
using System.Windows;
namespace Brireria.Base.Utils.Helper;
/// <summary>
/// 当前App的资源字典获取类
/// </summary>
public static class ResourceDictionaryManager
{
    /// <summary>
    /// 多语言/资源字典获取
    /// </summary>
    public static string GetResource(this string key, string? defaultValue = null)
    {
        string _defaultValue = @"Not Found " + key;
        // Null here means lookup failed with no defaultValue given; for a missing key "Title" the
        // result is the "Default_Tips" string if that resource exists, else "Not Found Title".
        string? resourcesIdKey = key.GetResourceObj<string>(defaultValue);
        if (resourcesIdKey == null)
            resourcesIdKey = "Default_Tips".GetResourceObj(_defaultValue) ?? _defaultValue;
        return resourcesIdKey;
    }

    /// <summary>
    /// 获取全局object 注意使用的时候用as转一下，并且判断一下是否为Null
    /// </summary>
    public static T? GetResourceObj<T>(this string key, T? defaultValue = default(T?))
    {
        if (!string.IsNullOrEmpty(key) && Application.Current.Resources.Contains(key))
        {
            try
            {
                object? o = Application.Current.FindResource(key);
                if (o is T t)
                {
                    return t;
                }
                else
                {
                    return defaultValue;
                }
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }
        else
        {
            return defaultValue;
        }
    }
}
