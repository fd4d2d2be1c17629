/*
 * Maps the app's LanguageType values to the locale strings expected by different consumers, each
 * table with its own casing, regional variants and fallback. GetCurrentCloudLanguageTag,
 * GetOtaUpgradeLanguage and GetCloudLangeStr read CommonAppConfig.AppCurrentLanguage, so their
 * result follows the app setting at call time. The other methods take the language as an argument.
 * Because the tables differ, one language yields different strings depending on the method called;
 * for example, Chinese_tw gives zh-tw from GetLanguageConversion but zh-hk from the cloud methods.
 */
using Config;
using Config.Models;

namespace Brireria.Base.Utils.Helper
{
    /// <summary>
    /// 语言帮助类
    /// </summary>
    public static class LanguageHelper
    {
        /// <summary>
        /// 获取语言转换键
        /// </summary>
        /// <param name="lanuage">语言类型</param>
        /// <returns>语言转换键</returns>
        public static string GetLanguageConversion(LanguageType lanuage)
        {
            // Unmapped values fall back to zh-cn. German and Turkish get bare language codes,
            // while the rest carry a lowercase region.
            return lanuage switch
            {
                LanguageType.Chinese => "zh-cn",
                LanguageType.Chinese_tw => "zh-tw",
                LanguageType.English => "en-us",
                LanguageType.Japanese => "ja-jp",
                LanguageType.Spainish => "es-es",
                LanguageType.Frech => "fr-fr",
                LanguageType.Korean => "ko-kr",
                LanguageType.Italian => "it-it",
                LanguageType.Arabic => "ar-sa",
                LanguageType.Portuguese => "pt-pt",
                LanguageType.German => "de",
                LanguageType.Turkish => "tr",
                _ => "zh-cn",
            };
        }

        /// <summary>
        /// IETF 语言标记（如 zh-CN、en-US），用于 API Accept-Language、平台 language 字段；相对云端/OTA 业务字符串更规范。
        /// </summary>
        public static string GetIetfLanguageTag(LanguageType lanuage)
        {
            // Unmapped values fall back to en-US. Only the two Chinese variants and English keep a
            // region.
            return lanuage switch
            {
                LanguageType.Chinese => "zh-CN",
                LanguageType.Chinese_tw => "zh-TW",
                LanguageType.English => "en-US",
                LanguageType.Japanese => "ja",
                LanguageType.Spainish => "es",
                LanguageType.Frech => "fr",
                LanguageType.Korean => "ko",
                LanguageType.Italian => "it",
                LanguageType.Arabic => "ar",
                LanguageType.Portuguese => "pt",
                LanguageType.German => "de",
                LanguageType.Turkish => "tr",
                _ => "en-US",
            };
        }

        public static string GetCurrentCloudLanguageTag()
        {
            // Reads the current app language on each call and formats it with the cloud table
            // below.
            return GetCloudLanguageTag(CommonAppConfig.AppCurrentLanguage);
        }

        public static string GetOtaUpgradeLanguage()
        {
            // Only simplified Chinese gets zh-CN; every other language, traditional Chinese
            // included, maps to en.
            if (CommonAppConfig.AppCurrentLanguage == LanguageType.Chinese)
            {
                return "zh-CN";
            }
            else
            {
                return "en";
            }
        }

        public static string GetCloudLanguageTag(LanguageType lanuage)
        {
            // Unmapped values fall back to en-us, but traditional Chinese maps to zh-hk and
            // Portuguese to pt-br.
            return lanuage switch
            {
                LanguageType.Chinese => "zh-cn",
                LanguageType.Chinese_tw => "zh-hk",
                LanguageType.English => "en-us",
                LanguageType.Japanese => "ja-jp",
                LanguageType.Spainish => "es-es",
                LanguageType.Frech => "fr-fr",
                LanguageType.Korean => "ko-kr",
                LanguageType.Arabic => "ar",
                LanguageType.Italian => "it",
                LanguageType.Portuguese => "pt-br",
                LanguageType.German => "de",
                LanguageType.Turkish => "tr",
                _ => "en-us",
            };
        }

        public static string GetCloudLangeStr()
        {
            // Switches on the current app language with its own table. Several tags here use an
            // uppercase region (fr-FR, es-ES, ja-JP) where GetCloudLanguageTag uses lowercase, and
            // Portuguese is pt rather than pt-br. Unmapped values fall back to zh-cn instead of
            // en-us.
            switch (CommonAppConfig.AppCurrentLanguage)
            {
                case LanguageType.Chinese:
                    return "zh-cn";
                case LanguageType.Chinese_tw:
                    return "zh-hk";
                case LanguageType.English:
                    return "en-us";
                case LanguageType.Arabic:
                    return "ar";
                case LanguageType.Frech:
                    return "fr-FR";
                case LanguageType.Spainish:
                    return "es-ES";
                case LanguageType.Japanese:
                    return "ja-JP";
                case LanguageType.Korean:
                    return "ko";
                case LanguageType.Italian:
                    return "it";
                case LanguageType.Portuguese:
                    return "pt";
                case LanguageType.German:
                    return "de";
                case LanguageType.Turkish:
                    return "tr";
                default:
                    return "zh-cn";

            }
        }

        /// <summary>
        /// 与 AppLanguage_Def.h 中 APPLanguageType 十进制数值一致（设备自检等模块使用数值代替 IETF 字符串）
        /// </summary>
        public static int GetSelfCheckLanguageCode(LanguageType languageType)
        {
            // Only Chinese and English have codes; every other language, traditional Chinese
            // included, returns 0.
            return languageType switch
            {
                LanguageType.Chinese => 1,
                LanguageType.English => 2,
                _ => 0,
            };
        }
    }
}
