/*
 * Switches the WPF application's theme. It removes every merged dictionary loaded from the Theme
 * folder URI prefix, then appends the chosen theme dictionary, so at most one theme stays merged
 * after each call.
 */
using System.Windows;
using Config;

namespace Brireria.UI.Resource.Theme
{
    /// <summary>
    /// 软件主题切换：把 Theme/Dark.xaml 或 Theme/Light.xaml 合并进应用资源，并移除先前合并的主题字典
    /// </summary>
    public static class AppThemeManager
    {
        private const string ThemeUriPrefix = "pack://application:,,,/UI.Resource;component/Theme/";

        /// <summary>
        /// 切换主题（调用方传入已解析的 Light/Dark；其余值按深色处理）
        /// </summary>
        public static void ChangeTheme(AppThemeType themeType)
        {
            // FollowingSystem is not resolved here; like any value other than Light, it selects
            // Dark.
            string themeName = themeType == AppThemeType.Light ? "Light" : "Dark";
            var themeDictionary = new ResourceDictionary
            {
                Source = new Uri(ThemeUriPrefix + themeName + ".xaml")
            };

            // 倒序移除旧主题字典，语言字典等其他合并字典保持不动
            var mergedDictionaries = Application.Current.Resources.MergedDictionaries;
            // Iterating backwards keeps the remaining indices valid during removal; the prefix
            // match also clears duplicate theme dictionaries.
            for (int i = mergedDictionaries.Count - 1; i >= 0; i--)
            {
                string source = mergedDictionaries[i].Source?.OriginalString;
                if (source != null && source.StartsWith(ThemeUriPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    mergedDictionaries.RemoveAt(i);
                }
            }

            // Appended last, so its keys override those of earlier merged dictionaries.
            mergedDictionaries.Add(themeDictionary);
        }
    }
}
