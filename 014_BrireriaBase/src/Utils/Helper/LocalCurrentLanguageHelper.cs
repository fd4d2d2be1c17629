/*
 * Derives a LanguageType from the current UI culture. It checks the culture name for Chinese
 * first, then the two-letter ISO language code, then the three-letter code, and returns null when
 * none match. All three strings are uppercased with the invariant culture so the comparisons
 * ignore case and do not depend on the current culture.
 */
using Config;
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
            CultureInfo cultureInfo = CultureInfo.CurrentUICulture;
            var langAndLocal = cultureInfo.Name.ToUpperInvariant();
            var lang = cultureInfo.TwoLetterISOLanguageName.ToUpperInvariant();
            var local = cultureInfo.ThreeLetterISOLanguageName.ToUpperInvariant();

            // Chinese is decided from the full culture name so that script and region can pick the
            // variant. zh-Hant-TW, zh-HK and zh-MO map to traditional Chinese, while zh-CN and
            // zh-SG map to simplified.
            if (langAndLocal.StartsWith("ZH", StringComparison.Ordinal))
            {
                if (langAndLocal.Contains("TW", StringComparison.Ordinal)
                    || langAndLocal.Contains("HK", StringComparison.Ordinal)
                    || langAndLocal.Contains("MO", StringComparison.Ordinal)
                    || langAndLocal.Contains("HANT", StringComparison.Ordinal))
                    return LanguageType.Chinese_tw;
                return LanguageType.Chinese;
            }

            // Covers the ten non-Chinese languages by their two-letter codes, so a culture such as
            // en-GB or pt-BR maps by language alone.
            switch (lang)
            {
                case "EN":
                    return LanguageType.English;
                case "FR":
                    return LanguageType.Frech;
                case "ES":
                    return LanguageType.Spainish;
                case "JA":
                    return LanguageType.Japanese;
                case "KO":
                    return LanguageType.Korean;
                case "AR":
                    return LanguageType.Arabic;
                case "IT":
                    return LanguageType.Italian;
                case "PT":
                    return LanguageType.Portuguese;
                case "DE":
                    return LanguageType.German;
                case "TR":
                    return LanguageType.Turkish;
            }

            // Reached only when the two-letter code matched nothing. Both the terminology and
            // bibliographic three-letter codes are accepted for French and German, and anything
            // else, such as the invariant culture, yields null.
            switch (local)
            {
                case "ENG":
                    return LanguageType.English;
                case "FRA":
                case "FRE":
                    return LanguageType.Frech;
                case "SPA":
                    return LanguageType.Spainish;
                case "JPN":
                    return LanguageType.Japanese;
                case "KOR":
                    return LanguageType.Korean;
                case "ARA":
                    return LanguageType.Arabic;
                case "ITA":
                    return LanguageType.Italian;
                case "POR":
                    return LanguageType.Portuguese;
                case "DEU":
                case "GER":
                    return LanguageType.German;
                case "TUR":
                    return LanguageType.Turkish;
                default:
                    return null;
            }
        }
    }
}
