/*
 * One playing entry: program number, text content and open flag.
 */
namespace Brireria.Core.Device.Model.JTTraffic
{
	/// <summary>
	/// 设备当前播放的节目
	/// </summary>
	public class DeviceNowPlayItem
	{
		public int PlayId { get; set; }

		public string Content { get; set; }

		public bool IsOpen { get; set; }
	}
}
