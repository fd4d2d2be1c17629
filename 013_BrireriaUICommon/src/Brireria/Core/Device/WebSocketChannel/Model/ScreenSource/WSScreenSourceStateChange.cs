namespace Brireria.Core.Device.WebSocketChannel.Model.ScreenSource;

/// <summary>
/// 屏幕输入源状态（源切换结果、screen_source_change / screen_source_state_change 的 data）
/// </summary>
public class WSScreenSourceStateChange
{
    /// <summary>
    /// 是否内部源（播放器自身的节目）
    /// </summary>
    public bool IsInternalSource { get; set; }

    /// <summary>
    /// 源名称
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// 源信号状态
    /// </summary>
    public int SourceStatus { get; set; }
}
