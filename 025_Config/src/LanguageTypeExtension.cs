/*
 * Maps a LanguageType to a two-letter region code: ZH gives CN, TW gives TW, EN gives GB, and any
 * other value falls back to its enum name.
 */
using Config.Models;

namespace Config
{
    /// <summary>
    /// 语言类型扩展
    /// </summary>
    public static class LanguageTypeExtension
    {
        public static string GetRegion(this LanguageType languageType)
        {
            switch (languageType)
            {
                case LanguageType.ZH:
                    return "CN";

                case LanguageType.TW:
                    return "TW";

                case LanguageType.EN:
                    return "GB";

                default:
                    return languageType.ToString();
            }
        }
    }
}
