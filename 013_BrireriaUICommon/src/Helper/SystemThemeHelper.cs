/*
 * Decides light or dark from the per-user AppsUseLightTheme registry value and forwards theme
 * changes to one stored callback. Nothing here hooks a system event. The main window must pass
 * each WM_SETTINGCHANGE lParam to NotifyThemeChangeMessageReceived. That method keeps only the
 * colour-setting message, rereads the registry and calls back only when the theme differs from the
 * last value recorded.
 */
using System.Runtime.InteropServices;
using Brireria.Base.Log;
using Config;
using Microsoft.Win32;

namespace Brireria.UI.Common.Helper;

/// <summary>
/// 系统浅色/深色主题：读取当前应用主题，并在主窗口收到设置变更消息时通知监听者。
/// </summary>
public static class SystemThemeHelper
{
    private const string PersonalizeKey = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

    /// <summary>
    /// WM_SETTINGCHANGE 的 lParam 为此字符串时表示颜色（含浅色/深色）设置改变
    /// </summary>
    private const string ImmersiveColorSet = "ImmersiveColorSet";

    private static Action<AppThemeType> _onThemeChanged;
    private static AppThemeType _lastTheme;

    /// <summary>
    /// 系统应用主题：AppsUseLightTheme 为 0 时深色，否则（包括读不到时）浅色
    /// </summary>
    public static AppThemeType GetSystemTheme()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(PersonalizeKey);
            // Only an int 0 gives Dark. A missing key, a missing value, a non-int value or any
            // other number gives Light.
            return key?.GetValue("AppsUseLightTheme") is int value && value == 0 ? AppThemeType.Dark : AppThemeType.Light;
        }
        catch (Exception ex)
        {
            NLogHelper.LogWarn(LogModuleType.UI, "读取系统主题失败: " + ex.Message);
            return AppThemeType.Light;
        }
    }

    /// <summary>
    /// 开始监听；系统主题与上次不同时回调新主题。再次调用替换回调。
    /// </summary>
    public static void StartListening(Action<AppThemeType> onThemeChanged)
    {
        _lastTheme = GetSystemTheme();
        _onThemeChanged = onThemeChanged;
    }

    public static void StopListening()
    {
        _onThemeChanged = null;
    }

    /// <summary>
    /// 主窗口收到 WM_SETTINGCHANGE 时调用（UI 线程），lParam 为消息的 lParam
    /// </summary>
    public static void NotifyThemeChangeMessageReceived(IntPtr lParam)
    {
        var callback = _onThemeChanged;
        // A missing callback or a zero lParam returns before the string is read or the registry is
        // touched.
        if (callback == null || lParam == IntPtr.Zero || Marshal.PtrToStringUni(lParam) != ImmersiveColorSet)
        {
            return;
        }

        var theme = GetSystemTheme();
        if (theme == _lastTheme)
        {
            return;
        }
        _lastTheme = theme;
        callback(theme);
    }
}
