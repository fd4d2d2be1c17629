/*
 * Maps the Windows UI language to a LanguageType and watches SystemEvents.UserPreferenceChanged
 * for locale changes. The last language seen is kept in a static field. As a result the callback
 * fires only when the mapped language really differs, not on every locale notification.
 */
using System.Globalization;
using Brireria.Base.Utils.Helper;
using Config;
using Microsoft.Win32;

namespace Brireria.UI.Common.Helper;

/// <summary>
/// 系统界面语言：读取对应的软件语言，并在系统区域设置改变后通知监听者。
/// </summary>
public static class SystemLanguageHelper
{
    private static Action<LanguageType?> _onLanguageChanged;
    private static LanguageType? _lastLanguage;

    /// <summary>
    /// 系统界面语言对应的软件语言（规则见 LocalCurrentLanguageHelper），不支持的语言为 null
    /// </summary>
    public static LanguageType? GetSystemLanguage()
    {
        // 丢弃缓存的用户默认区域，读到系统当前的界面语言
        CultureInfo.CurrentUICulture.ClearCachedData();
        return LocalCurrentLanguageHelper.GetLocalLanguageType();
    }

    /// <summary>
    /// 开始监听；系统语言与上次不同时在订阅线程（UI 线程）回调新语言。再次调用替换回调。
    /// </summary>
    public static void StartListening(Action<LanguageType?> onLanguageChanged)
    {
        // Unhooks any earlier subscription first, so repeated calls never attach the handler
        // twice.
        StopListening();
        _lastLanguage = GetSystemLanguage();
        _onLanguageChanged = onLanguageChanged;
        SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;
    }

    public static void StopListening()
    {
        SystemEvents.UserPreferenceChanged -= OnUserPreferenceChanged;
        _onLanguageChanged = null;
    }

    private static void OnUserPreferenceChanged(object sender, UserPreferenceChangedEventArgs e)
    {
        if (e.Category != UserPreferenceCategory.Locale)
        {
            return;
        }

        var language = GetSystemLanguage();
        // Other locale edits that map to the same language are dropped here, including a switch
        // between two unsupported languages that both give null.
        if (language == _lastLanguage)
        {
            return;
        }
        _lastLanguage = language;
        _onLanguageChanged?.Invoke(language);
    }
}
