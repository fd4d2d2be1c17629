/*
 * Pages an operation is tracked from. The terminal control and resolution builders send the member
 * name as pageName.
 */
namespace Brireria.Base.TrackingPoint.Models.Enums
{
    /// <summary>
    /// 埋点：操作所在页面
    /// </summary>
    public enum ControlPageName
    {
        HomePage,
        Control,
        ScreenState,
        TerminalControl,
        TerminalDeviceDetail,
        DeviceManagement,
        OperatorControl
    }
}
