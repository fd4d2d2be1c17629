/*
 * Detail kinds that CreateSettingControlViewModel maps to setting pages; ErrorInfo is the one kind
 * given none.
 */
namespace Brireria.UI.MonitorControl.ViewModel.Home
{
    /// <summary>
    /// 单台设备监控首页卡片打开的详情页
    /// </summary>
    public enum MonitorHomeSettingDetailsViewType
    {
        ScreenState,
        InputSource,
        Netwoek,
        TimeSynchronizationManager,
        MultiScreenSplice,
        Peripheral,
        ErrorInfo,
    }
}
