/*
 * Generic page wrapper shared by the alert and run record lists.
 */
using Newtonsoft.Json;

namespace Brireria.Core.Device.Log.Model
{
	/// <summary>
	/// 一页记录及总数
	/// </summary>
	public class RecordPage<T>
	{
		[JsonProperty("totalCount")]
		public long TotalCount { get; set; }

		[JsonProperty("currentPage")]
		public int CurrentPage { get; set; }

		[JsonProperty("totalPages")]
		public int TotalPages { get; set; }

		/// <summary>
		/// No initializer, so Records is null when the reply omits the key.
		/// </summary>
		[JsonProperty("records")]
		public List<T> Records { get; set; }
	}
}
