/*
 * Query for the device program list, converted into string query parameters by ToDictionary.
 */
namespace Brireria.Core.Device.Program.Model
{
	/// <summary>
	/// 设备节目列表查询条件；未设置的条件取默认值（第 1 页、每页 20 条、全部类型、按时间倒序）
	/// </summary>
	public class GetDeviceProgramRequest
	{
		public int? Page { get; set; }

		public int? PageSize { get; set; }

		public DeviceProgramType ProgramType { get; set; } = DeviceProgramType.All;

		/// <summary>
		/// 节目名称关键字；为空时不带此条件
		/// </summary>
		public string CompleteKeyword { get; set; }

		/// <summary>
		/// 转为 /terminal/core/v1/program/list 的查询参数
		/// </summary>
		public static Dictionary<string, string> ToDictionary(GetDeviceProgramRequest request)
		{
			// A null request is accepted, and every field then falls back to its default.
			var type = request?.ProgramType ?? DeviceProgramType.All;
			// programType is the enum name with its first letter lowercased, so All becomes "all".
			// Sorting, order and the source list are fixed values.
			var parameters = new Dictionary<string, string>
			{
				{ "page", (request?.Page ?? 1).ToString() },
				{ "pageSize", (request?.PageSize ?? 20).ToString() },
				{ "sortType", "0" },
				{ "sortOrder", "DESC" },
				{ "sourceList", "0,1,2,3,4,5,6,7" },
				{ "programType", char.ToLowerInvariant(type.ToString()[0]) + type.ToString().Substring(1) },
				{ "isCompleteInfo", "true" },
			};
			// A null or empty keyword is left out of the query rather than sent as an empty value.
			if (!string.IsNullOrEmpty(request?.CompleteKeyword))
			{
				parameters["completeKeyword"] = request.CompleteKeyword;
			}
			return parameters;
		}
	}
}
