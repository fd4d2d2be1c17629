/*
 * The numeric values match the source signal state: 0 for off and 1 for on.
 */
namespace Brireria.Core.Device.WebSocketChannel.Model.ScreenSource
{
	/// <summary>
	/// 输入源信号状态（WSScreenSourceStateChange.SourceStatus）
	/// </summary>
	public enum ScreenStatus
	{
		SourceOff = 0,
		SourceOn = 1,
	}
}
