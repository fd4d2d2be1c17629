namespace Brireria.Core.Device.WebSocketChannel.Model.Program;

/// <summary>
/// 设备推送的分区播放信息（topic av_event_play_region_program 的 data）
/// </summary>
public class WSPlayRegionProgramInfo
{
    public List<int> RegionPlayList { get; set; }
}
