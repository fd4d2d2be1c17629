namespace Brireria.Core.Device.WebSocketChannel.Model.ScreenSource;

/// <summary>
/// 程序内广播的屏幕源切换消息（MessageCenter "DEVICE_SCREEN_SOURCE_SWITCHED" 的数据）
/// </summary>
public class ScreenSourceSwitchMessage
{
    public string Sn { get; set; }

    public bool IsInternalSource { get; set; }

    public string Name { get; set; }

    /// <summary>
    /// 关联一次切换操作的标识，用于日志
    /// </summary>
    public string CorrelationId { get; set; }
}
