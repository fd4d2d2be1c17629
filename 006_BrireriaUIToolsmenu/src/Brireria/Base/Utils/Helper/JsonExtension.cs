/*
 * Extension for any object that returns its JSON text under Newtonsoft's default settings.
 */
using Newtonsoft.Json;

namespace Brireria.Base.Utils.Helper
{
    /// <summary>
    /// 对象转 JSON 文本（日志用）
    /// </summary>
    public static class JsonExtension
    {
        public static string ToJson(this object obj)
        {
            return JsonConvert.SerializeObject(obj);
        }
    }
}
