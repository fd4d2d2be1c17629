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
            // Unlisted values fall back to "zh-cn". German and Turkish return bare language codes,
            // unlike the rest.
            return lanuage switch
            {
                LanguageType.ZH => "zh-cn",
                LanguageType.TW => "zh-tw",
                LanguageType.EN => "en-us",
                LanguageType.JP => "ja-jp",
                LanguageType.ES => "es-es",
                LanguageType.FR => "fr-fr",
                LanguageType.KR => "ko-kr",
                LanguageType.IT => "it-it",
                LanguageType.AR => "ar-sa",
                LanguageType.PT => "pt-pt",
                LanguageType.DE => "de",
                LanguageType.TR => "tr",
                _ => "zh-cn",
            };
        }

        /// <summary>
        /// IETF 语言标记（如 zh-CN、en-US），用于 API Accept-Language、平台 language 字段；相对云端/OTA 业务字符串更规范。
        /// </summary>
        public static string GetIetfLanguageTag(LanguageType lanuage)
        {
            // The fallback here is "en-US", not Chinese. Languages other than Chinese and English
            // map to the bare language subtag.
            return lanuage switch
            {
                LanguageType.ZH => "zh-CN",
                LanguageType.TW => "zh-TW",
                LanguageType.EN => "en-US",
                LanguageType.JP => "ja",
                LanguageType.ES => "es",
                LanguageType.FR => "fr",
                LanguageType.KR => "ko",
                LanguageType.IT => "it",
                LanguageType.AR => "ar",
                LanguageType.PT => "pt",
                LanguageType.DE => "de",
                LanguageType.TR => "tr",
                _ => "en-US",
            };
        }

        public static string GetCurrentCloudLanguageTag()
        {
            // Reads the app-wide language on every call, so the result follows a language switch.
            return GetCloudLanguageTag(CommonAppConfig.AppCurrentLanguage);
        }

        public static string GetOtaUpgradeLanguage()
        {
            // Only Chinese gets "zh-CN". Chinese_tw and every other language get "en".
            if (CommonAppConfig.AppCurrentLanguage == LanguageType.ZH)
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
            // Differs from GetLanguageConversion: Chinese_tw maps to "zh-hk", Portuguese to
            // "pt-br", and Arabic and Italian drop the region. The fallback is "en-us".
            return lanuage switch
            {
                LanguageType.ZH => "zh-cn",
                LanguageType.TW => "zh-hk",
                LanguageType.EN => "en-us",
                LanguageType.JP => "ja-jp",
                LanguageType.ES => "es-es",
                LanguageType.FR => "fr-fr",
                LanguageType.KR => "ko-kr",
                LanguageType.AR => "ar",
                LanguageType.IT => "it",
                LanguageType.PT => "pt-br",
                LanguageType.DE => "de",
                LanguageType.TR => "tr",
                _ => "en-us",
            };
        }

        public static string GetCloudLangeStr()
        {
            // Casing and regions differ from GetCloudLanguageTag (for example "fr-FR" against
            // "fr-fr", and "pt" against "pt-br"), and the fallback is "zh-cn", so the two are not
            // interchangeable.
            switch (CommonAppConfig.AppCurrentLanguage)
            {
                case LanguageType.ZH:
                    return "zh-cn";
                case LanguageType.TW:
                    return "zh-hk";
                case LanguageType.EN:
                    return "en-us";
                case LanguageType.AR:
                    return "ar";
                case LanguageType.FR:
                    return "fr-FR";
                case LanguageType.ES:
                    return "es-ES";
                case LanguageType.JP:
                    return "ja-JP";
                case LanguageType.KR:
                    return "ko";
                case LanguageType.IT:
                    return "it";
                case LanguageType.PT:
                    return "pt";
                case LanguageType.DE:
                    return "de";
                case LanguageType.TR:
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
            // Only Chinese (1) and English (2) have codes. Every other language, Chinese_tw
            // included, sends 0.
            return languageType switch
            {
                LanguageType.ZH => 1,
                LanguageType.EN => 2,
                _ => 0,
            };
        }
    }
}
