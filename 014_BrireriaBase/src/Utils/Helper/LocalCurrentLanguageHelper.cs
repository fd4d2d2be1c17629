using Config.Models;
using System;
using System.Globalization;

namespace Brireria.Base.Utils.Helper
{
    /// <summary>
    /// 当前操作系统或应用界面区域设置 → LanguageType，规则同 <see cref="ResourceStringHelper"/> 的 AUTO 分支。
    /// </summary>
    public static class LocalCurrentLanguageHelper
    {
        /// <summary>
        /// 与 <see cref="ResourceStringHelper"/> AUTO 规则一致；若无法匹配则返回 <c>null</c>。
        /// </summary>
        public static LanguageType? GetLocalLanguageType()
        {
            // Uses the UI display language, not CurrentCulture, which governs number and date
            // formatting.
            CultureInfo cultureInfo = CultureInfo.CurrentUICulture;
            var langAndLocal = cultureInfo.Name.ToUpperInvariant();
            var lang = cultureInfo.TwoLetterISOLanguageName.ToUpperInvariant();
            var local = cultureInfo.ThreeLetterISOLanguageName.ToUpperInvariant();

            // Chinese is checked on the full name first because both scripts share "ZH". TW, HK,
            // MO or HANT anywhere in the name means Chinese_tw, e.g. "zh-Hant" or "zh-HK", while
            // "zh-CN" and "zh-Hans" give Chinese.
            if (langAndLocal.StartsWith("ZH", StringComparison.Ordinal))
            {
                if (langAndLocal.Contains("TW", StringComparison.Ordinal)
                    || langAndLocal.Contains("HK", StringComparison.Ordinal)
                    || langAndLocal.Contains("MO", StringComparison.Ordinal)
                    || langAndLocal.Contains("HANT", StringComparison.Ordinal))
                    return LanguageType.TW;
                return LanguageType.ZH;
            }

            switch (lang)
            {
                case "EN":
                    return LanguageType.EN;
                case "FR":
                    return LanguageType.FR;
                case "ES":
                    return LanguageType.ES;
                case "JA":
                    return LanguageType.JP;
                case "KO":
                    return LanguageType.KR;
                case "AR":
                    return LanguageType.AR;
                case "IT":
                    return LanguageType.IT;
                case "PT":
                    return LanguageType.PT;
                case "DE":
                    return LanguageType.DE;
                case "TR":
                    return LanguageType.TR;
            }

            // Falls back on the three-letter code, accepting both ISO 639-2 forms where they
            // differ (FRA/FRE, DEU/GER). Anything unmatched, such as the invariant culture, gives
            // null and leaves the default to the caller.
            switch (local)
            {
                case "ENG":
                    return LanguageType.EN;
                case "FRA":
                case "FRE":
                    return LanguageType.FR;
                case "SPA":
                    return LanguageType.ES;
                case "JPN":
                    return LanguageType.JP;
                case "KOR":
                    return LanguageType.KR;
                case "ARA":
                    return LanguageType.AR;
                case "ITA":
                    return LanguageType.IT;
                case "POR":
                    return LanguageType.PT;
                case "DEU":
                case "GER":
                    return LanguageType.DE;
                case "TUR":
                    return LanguageType.TR;
                default:
                    return null;
            }
        }
    }
}
