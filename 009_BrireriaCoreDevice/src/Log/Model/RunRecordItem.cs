/*
 * Maps one run record; category, platform and result stay raw integers, and the time stays the
 * device's string, with no parsing here.
 */
using Newtonsoft.Json;

namespace Brireria.Core.Device.Log.Model
{
	/// <summary>
	/// 一条运行（操作）记录：时间、类别、来源平台、内容与结果（0 完成，1 失败）
	/// </summary>
	public class RunRecordItem
	{
		[JsonProperty("currentTime")]
		public string CurrentTime { get; set; }

		[JsonProperty("operateCategory")]
		public int OperateCategory { get; set; }

		[JsonProperty("operatePlatform")]
		public int OperatePlatform { get; set; }

		[JsonProperty("value")]
		public string Value { get; set; }

		[JsonProperty("operateResult")]
		public int OperateResult { get; set; }
	}
}
