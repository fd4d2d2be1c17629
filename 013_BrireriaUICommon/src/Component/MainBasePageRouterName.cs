/*
 * Route names for the main page's content frame; each value equals its own constant name.
 */
namespace Brireria.UI.Common.Component;

/// <summary>
/// 主页内容区路由的页面名称
/// </summary>
public static class MainBasePageRouterName
{
    public const string LogFileView = nameof(LogFileView);
    public const string LogPage = nameof(LogPage);
    public const string SettingPage = nameof(SettingPage);
    public const string DeveloperOptionsPage = nameof(DeveloperOptionsPage);
}
