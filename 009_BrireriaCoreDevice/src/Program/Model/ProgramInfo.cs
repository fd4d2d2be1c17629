/*
 * Data holder for one program on a device: its ids, name, play status, source, type, thumbnail
 * link and an optional nested base-info object.
 */
namespace Brireria.Core.Device.Program.Model
{
	/// <summary>
	/// 设备上的一个节目；statusCode 1 为播放中，2 为暂停中。老设备没有 programBaseInfo
	/// </summary>
	public class ProgramInfo
	{
		public string id { get; set; }

		public string identifier { get; set; }

		public string name { get; set; }

		public int statusCode { get; set; }

		/// <summary>
		/// 节目来源
		/// </summary>
		public int source { get; set; }

		public DeviceProgramType programType { get; set; }

		public string thumbnailUrl { get; set; }

		public ProgramBaseInfo programBaseInfo { get; set; }
	}
}
