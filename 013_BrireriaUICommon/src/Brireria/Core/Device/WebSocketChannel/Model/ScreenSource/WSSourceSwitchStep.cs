namespace Brireria.Core.Device.WebSocketChannel.Model.ScreenSource;

/// <summary>
/// 设备推送的源切换进度（topic avstream_cmd_switch_ack 的 data）；切换完成时 Data 为新的源状态
/// </summary>
public class WSSourceSwitchStep
{
    public SourceSwitchStep Step { get; set; }

    public WSScreenSourceStateChange Data { get; set; }
}
