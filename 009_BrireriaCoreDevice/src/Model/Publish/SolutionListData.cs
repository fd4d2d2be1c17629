/*
 * Both lists start empty, so a delete body carries two arrays unless a caller sets them to null.
 */
using Newtonsoft.Json;

namespace brireria.Core.Device.Model.Publish
{
	/// <summary>
	/// 要从设备删除的节目方案与局部更新编号
	/// </summary>
	public class SolutionListData
	{
		[JsonProperty("solutions")]
		public List<SolutionData> Solutions { get; set; } = new List<SolutionData>();

		[JsonProperty("partialUpdates")]
		public List<int> PartialUpdates { get; set; } = new List<int>();
	}
}
