/*
 * Plain data holder for one device program's identifier, pixel size, byte size, millisecond
 * duration and schedule flag.
 */
namespace Brireria.Core.Device.Program.Model
{
	/// <summary>
	/// 设备节目的基本信息；size 为字节，duration 为毫秒
	/// </summary>
	public class ProgramBaseInfo
	{
		public string uuid { get; set; }

		public int width { get; set; }

		public int height { get; set; }

		public long size { get; set; }

		public long duration { get; set; }

		public bool isSchedule { get; set; }
	}
}
