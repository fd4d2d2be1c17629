/*
 * Route names for the monitor frame; each value is its own constant name.
 */
namespace Brireria.UI.Common.Component;

/// <summary>
/// 监控区路由的页面名称
/// </summary>
public static class MonitorRouterName
{
    public const string DeviceOperationLogGroup = nameof(DeviceOperationLogGroup);
    public const string MonitorLog = nameof(MonitorLog);
    public const string LEDScreenConfig = nameof(LEDScreenConfig);
}
