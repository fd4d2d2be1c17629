namespace Brireria.UI.MonitorControl.Models.ScreenConfig
{
    /// <summary>
    /// 配屏下发结果的 errorCode：Success 为已受理（最终结果由 WebSocket 推送），ConfigSuccess 为配屏完成，其余为各类超带载
    /// </summary>
    public enum OverLoadType
    {
        Success = 0,
        PortOverLoad = 1,
        ControlOverLoad = 2,
        HubOverLoad = 3,
        TotalOverLoad = 4,
        ConfigSuccess = 5,
    }
}
