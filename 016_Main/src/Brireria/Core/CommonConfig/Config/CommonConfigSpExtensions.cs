/*
 * Adds typed getters and setters for startup and main-window settings as extension methods on
 * CommonConfigSp. They ignore the instance and read and write SharePreference directly. Every
 * value is stored as a string: bools through ToString and bool.TryParse, enums by member name. A
 * missing or unparseable value falls back to the stated default, or to null for the enums.
 */
using Brireria.Base.Utils.Helper;
using Config;

namespace Brireria.Core.CommonConfig.Config
{
    /// <summary>
    /// 启动与主窗口使用的本机通用配置项（CommonConfigSp 在 UI.Toolsmenu，这些项只有主程序使用）；
    /// 与 CommonConfigSp 同存于 SharePreference
    /// </summary>
    public static class CommonConfigSpExtensions
    {
        /// <summary>
        /// These key strings are how values are found again in storage; renaming one leaves its
        /// saved value unread.
        /// </summary>
        private const string AutoScreenShotKey = "IsAutoScreenShot";
        private const string DistinctIdKey = "DistinctId";
        private const string StartArpKey = "IsStartArp";
        private const string AppThemeKey = "CurAppTheme";
        private const string LanguageFollowSystemKey = "IsLanguageFollowSystem";
        private const string LanguageKey = "CurLanguage";

        /// <summary>
        /// 是否自动截图；未保存过时为 true
        /// </summary>
        public static bool IsAutoScreenShot(this CommonConfigSp sp) => GetBool(AutoScreenShotKey, true);

        /// <summary>
        /// 用户标识；未保存过时为空
        /// </summary>
        public static string GetDistinctId(this CommonConfigSp sp) =>
            SharePreference.GetInstance().TryGetValue(DistinctIdKey, out var id) ? id : string.Empty;

        public static void SaveDistinctId(this CommonConfigSp sp, string distinctId) =>
            SharePreference.GetInstance().SetValue(DistinctIdKey, distinctId);

        /// <summary>
        /// 是否开启 ARP 搜索；未保存过时为 true
        /// </summary>
        public static bool IsStartArp(this CommonConfigSp sp) => GetBool(StartArpKey, true);

        /// <summary>
        /// 保存的应用主题；未保存过或无法解析时为 null
        /// </summary>
        public static AppThemeType? GetCurAppTheme(this CommonConfigSp sp) =>
            SharePreference.GetInstance().TryGetValue(AppThemeKey, out var value) && Enum.TryParse(value, out AppThemeType theme)
                ? theme
                : null;

        public static void UpdateCurAppTheme(this CommonConfigSp sp, AppThemeType theme) =>
            SharePreference.GetInstance().SetValue(AppThemeKey, theme.ToString());

        /// <summary>
        /// 语言是否跟随系统；未保存过时为 false
        /// </summary>
        public static bool GetIsLanguageFollowSystem(this CommonConfigSp sp) => GetBool(LanguageFollowSystemKey, false);

        public static void UpdateIsLanguageFollowSystem(this CommonConfigSp sp, bool isFollowSystem) =>
            SharePreference.GetInstance().SetValue(LanguageFollowSystemKey, isFollowSystem.ToString());

        /// <summary>
        /// 保存的界面语言；未保存过或无法解析时为 null
        /// </summary>
        public static LanguageType? GetCurLanguage(this CommonConfigSp sp) =>
            SharePreference.GetInstance().TryGetValue(LanguageKey, out var value) && Enum.TryParse(value, out LanguageType language)
                ? language
                : null;

        public static void UpdateCurLanguage(this CommonConfigSp sp, LanguageType language) =>
            SharePreference.GetInstance().SetValue(LanguageKey, language.ToString());

        /// <summary>
        /// bool.TryParse ignores case, so both the stored "True" and a hand-written "true" parse.
        /// Anything else gives the default.
        /// </summary>
        private static bool GetBool(string key, bool defaultValue) =>
            SharePreference.GetInstance().TryGetValue(key, out var value) && bool.TryParse(value, out var result)
                ? result
                : defaultValue;
    }
}
