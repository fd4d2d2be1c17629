/*
 * Request body for the run record list, serialized like the alert query: the sort and nullable
 * filters are left out when null, and paging and times are always sent.
 */
using Newtonsoft.Json;

namespace Brireria.Core.Device.Log.Model
{
	/// <summary>
	/// 运行（操作）记录查询：分页、时间范围（毫秒）、时间排序与过滤；为 null 的项不发送
	/// </summary>
	[JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
	public class RunRecordQueryRequest
	{
		[JsonProperty("page")]
		public int Page { get; set; }

		[JsonProperty("pageSize")]
		public int PageSize { get; set; }

		[JsonProperty("startTime")]
		public long StartTime { get; set; }

		[JsonProperty("endTime")]
		public long EndTime { get; set; }

		[JsonProperty("timeSortOrder")]
		public string TimeSortOrder { get; set; }

		[JsonProperty("operateCategory")]
		public int? OperateCategory { get; set; }

		[JsonProperty("operateResult")]
		public int? OperateResult { get; set; }

		/// <summary>
		/// A list, so several platforms can be filtered at once; null leaves out the filter.
		/// </summary>
		[JsonProperty("operatePlatform")]
		public List<int> OperatePlatform { get; set; }
	}
}
