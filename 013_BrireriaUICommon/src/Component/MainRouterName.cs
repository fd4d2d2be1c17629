/*
 * Route names for the main window frame; each value is its own name.
 */
namespace Brireria.UI.Common.Component;

/// <summary>
/// 主窗口路由的页面名称
/// </summary>
public static class MainRouterName
{
    public const string MainPage = nameof(MainPage);
    public const string SelfUpgradePage = nameof(SelfUpgradePage);
    public const string UpgradeShellPage = nameof(UpgradeShellPage);
}
