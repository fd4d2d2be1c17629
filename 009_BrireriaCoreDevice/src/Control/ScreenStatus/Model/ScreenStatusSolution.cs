/*
 * Body and reply of the timing calls; conditions stay untyped JObject values, so their fields are
 * read and written by key.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace brireria.Core.Device.Control.ScreenStatus.Model
{
	/// <summary>
	/// 定时屏幕状态方案；每个条件按设备给出的内容原样保存
	/// </summary>
	public class ScreenStatusSolution
	{
		[JsonProperty("conditions")]
		public List<JObject> Conditions { get; set; } = new List<JObject>();
	}
}
