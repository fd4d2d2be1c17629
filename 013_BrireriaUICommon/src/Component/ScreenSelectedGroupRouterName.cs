/*
 * String constants, each equal to its own member name through nameof, naming pages the screen area
 * routes to.
 */
namespace Brireria.UI.Common.Component;

/// <summary>
/// 选中分组时屏幕区路由的页面名称
/// </summary>
public static class ScreenSelectedGroupRouterName
{
    public const string DeviceOperationLogGroup = nameof(DeviceOperationLogGroup);
    public const string DeviceTypeView = nameof(DeviceTypeView);
    public const string MonitorControlHomeGroupSettingDetails = nameof(MonitorControlHomeGroupSettingDetails);
}
