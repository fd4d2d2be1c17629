/*
 * Numbers the two stages a device reports while switching source.
 */
namespace Brireria.Core.Device.WebSocketChannel.Model.ScreenSource;

/// <summary>
/// 源切换的步骤
/// </summary>
public enum SourceSwitchStep
{
    SwitchStart = 0,
    SwitchFinish = 1,
}
