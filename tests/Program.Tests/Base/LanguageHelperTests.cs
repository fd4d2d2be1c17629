/*
 * Tests how LanguageType values map to code strings for each target: cloud tags, OTA notes, IETF
 * tags, the conversion table and self-check codes. It also tests how the local LanguageType is
 * read from CultureInfo.CurrentUICulture. Tests that change global state save it first and restore
 * it in finally, so later tests see the original language or culture. The tables differ per
 * target, including in their fallback for values outside the enum.
 */
using System.Globalization;
using Brireria.Base.Utils.Helper;
using Config;
using Xunit;

namespace Program.Tests.Base
{
    /// <summary>
    /// xUnit runs classes in the same collection one after another, so tests that change
    /// CommonAppConfig's current language do not overlap.
    /// </summary>
    [Collection("CommonAppConfig")]
    public class LanguageHelperTests
    {
        [Fact]
        public void CurrentLanguage_GivesCloudAndOtaCodes()
        {
            // The current language is process-wide, so it is saved here and restored in finally
            // even if an assertion fails.
            var before = CommonAppConfig.AppCurrentLanguage;
            try
            {
                CommonAppConfig.UpdateCurrentLanguage(LanguageType.TW);
                // TW gives zh-hk from both cloud getters, so the two must stay in step.
                Assert.Equal("zh-hk", LanguageHelper.GetCurrentCloudLanguageTag());
                Assert.Equal("zh-hk", LanguageHelper.GetCloudLangeStr());
                // Only simplified Chinese gets the Chinese OTA notes
                Assert.Equal("en", LanguageHelper.GetOtaUpgradeLanguage());

                CommonAppConfig.UpdateCurrentLanguage(LanguageType.ZH);
                Assert.Equal("zh-CN", LanguageHelper.GetOtaUpgradeLanguage());
            }
            finally
            {
                CommonAppConfig.UpdateCurrentLanguage(before);
            }
        }

        [Fact]
        public void Tables_DifferPerTarget()
        {
            // PT gives pt-pt for conversion but pt-br for the cloud, so the tables cannot stand in
            // for each other.
            Assert.Equal("pt-pt", LanguageHelper.GetLanguageConversion(LanguageType.PT));
            Assert.Equal("pt-br", LanguageHelper.GetCloudLanguageTag(LanguageType.PT));
            Assert.Equal("de", LanguageHelper.GetLanguageConversion(LanguageType.DE));
            Assert.Equal("zh-TW", LanguageHelper.GetIetfLanguageTag(LanguageType.TW));
            Assert.Equal("ja", LanguageHelper.GetIetfLanguageTag(LanguageType.JP));
            // Unknown values fall back differently per table
            Assert.Equal("zh-cn", LanguageHelper.GetLanguageConversion((LanguageType)99));
            // (LanguageType)99 is no member: the conversion table falls back to zh-cn, the IETF
            // table to en-US and the cloud table to lowercase en-us.
            Assert.Equal("en-US", LanguageHelper.GetIetfLanguageTag((LanguageType)99));
            Assert.Equal("en-us", LanguageHelper.GetCloudLanguageTag((LanguageType)99));
        }

        [Fact]
        public void AliasNames_KeepTheCanonicalNameForStorageAndRegion()
        {
            // The member name is the stored language, the language file name and the region.
            foreach (var (alias, name) in new[] { (LanguageType.Chinese, "ZH"), (LanguageType.zh_hk, "TW"),
                         (LanguageType.ENGLISH, "EN"), (LanguageType.KoreanNew, "KR"), (LanguageType.Turkish, "TR") })
            {
                // Each alias has its canonical member's value, so ToString yields the canonical
                // name. That name is what gets stored and what the region is built from.
                Assert.Equal(name, alias.ToString());
            }
            // Frech resolves to region FR, and parsing "FR" back leads to fr-fr, so the alias
            // round-trips through its stored name.
            Assert.Equal("FR", LanguageType.Frech.GetRegion());
            Assert.Equal("fr-fr", LanguageHelper.GetLanguageConversion(CommonAppConfig.GetLanguageByStr("FR")));
        }

        [Fact]
        public void SelfCheckCode_OnlyChineseAndEnglish()
        {
            // Only ZH (1) and EN (2) have self-check codes, and any other language, such as TW,
            // gives 0.
            Assert.Equal(1, LanguageHelper.GetSelfCheckLanguageCode(LanguageType.ZH));
            Assert.Equal(2, LanguageHelper.GetSelfCheckLanguageCode(LanguageType.EN));
            Assert.Equal(0, LanguageHelper.GetSelfCheckLanguageCode(LanguageType.TW));
        }

        [Theory]
        [InlineData("zh-HK", LanguageType.TW)]
        [InlineData("zh-Hant", LanguageType.TW)]
        [InlineData("zh-Hans", LanguageType.ZH)]
        [InlineData("zh-CN", LanguageType.ZH)]
        [InlineData("pt-BR", LanguageType.PT)]
        [InlineData("ja-JP", LanguageType.JP)]
        public void LocalLanguage_FromUiCulture(string culture, LanguageType expected)
        {
            var before = CultureInfo.CurrentUICulture;
            try
            {
                // Hong Kong and Traditional script map to TW, and Simplified and mainland Chinese
                // map to ZH. Other cultures map by language alone, so pt-BR gives PT and ja-JP
                // gives JP.
                CultureInfo.CurrentUICulture = new CultureInfo(culture);
                Assert.Equal(expected, LocalCurrentLanguageHelper.GetLocalLanguageType());
            }
            finally
            {
                CultureInfo.CurrentUICulture = before;
            }
        }

        [Fact]
        public void LocalLanguage_UnknownCultureIsNull()
        {
            var before = CultureInfo.CurrentUICulture;
            try
            {
                CultureInfo.CurrentUICulture = CultureInfo.InvariantCulture;
                // InvariantCulture carries no language, so no LanguageType is chosen and null
                // comes back.
                Assert.Null(LocalCurrentLanguageHelper.GetLocalLanguageType());
            }
            finally
            {
                CultureInfo.CurrentUICulture = before;
            }
        }
    }
}
