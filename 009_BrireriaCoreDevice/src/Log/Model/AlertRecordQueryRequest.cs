/*
 * Request body for the alert list. The class-level null handling drops only the nullable sorts and
 * filters, while page, page size and times are always sent, as 0 when unset.
 */
using Newtonsoft.Json;

namespace Brireria.Core.Device.Log.Model
{
	/// <summary>
	/// 告警记录查询：分页、时间范围（毫秒）、排序（"ASC" / "DESC"，只带一个）与过滤；为 null 的项不发送
	/// </summary>
	[JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
	public class AlertRecordQueryRequest
	{
		[JsonProperty("page")]
		public int Page { get; set; }

		[JsonProperty("pageSize")]
		public int PageSize { get; set; }

		[JsonProperty("startTime")]
		public long StartTime { get; set; }

		[JsonProperty("endTime")]
		public long EndTime { get; set; }

		[JsonProperty("alterTimeSort")]
		public string AlterTimeSort { get; set; }

		[JsonProperty("alterRecoverTimeSort")]
		public string AlterRecoverTimeSort { get; set; }

		/// <summary>
		/// Null leaves out this filter.
		/// </summary>
		[JsonProperty("operateCategory")]
		public int? OperateCategory { get; set; }

		[JsonProperty("operateAction")]
		public int? OperateAction { get; set; }
	}
}
