namespace Brireria.Core.Device.WebSocketChannel.Model.Program;

/// <summary>
/// 设备推送的播放事件（topic av_event_play 的 data）
/// </summary>
public class WSPlayEvent
{
    /// <summary>
    /// 0 开始播放，1/3 恢复播放，2 停止播放，其他为暂停
    /// </summary>
    public int PlayType { get; set; }

    /// <summary>
    /// 节目 Id（节目 Uuid）
    /// </summary>
    public string Id { get; set; }

    public string Identifier { get; set; }

    public string Name { get; set; }

    /// <summary>
    /// 节目来源类型（4 为 U 盘节目）
    /// </summary>
    public int Type { get; set; }

    /// <summary>
    /// 设备序列号；推送内容里没有，由接收方填写
    /// </summary>
    public string Sn { get; set; }
}
