/*
 * Plain program metadata carried inside PublishRequest. The lower-case property names act as the
 * serialized keys, and numeric fields default to zero.
 */
namespace brireria.Core.Device.Model.Publish
{
	/// <summary>
	/// 发布的节目信息（节目或排期）；publishTime 为毫秒，duration 为节目总时长
	/// </summary>
	public class programInfoData
	{
		public string uuid { get; set; }

		public string programName { get; set; }

		public bool isSchedule { get; set; }

		public long size { get; set; }

		public long duration { get; set; }

		public int width { get; set; }

		public int height { get; set; }

		public long publishTime { get; set; }
	}
}
