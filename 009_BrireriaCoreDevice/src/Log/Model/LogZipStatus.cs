using Newtonsoft.Json;

namespace Brireria.Core.Device.Log.Model
{
	/// <summary>
	/// 设备日志压缩状态，Result 为 true 表示压缩完成
	/// </summary>
	public class LogZipStatus
	{
		[JsonProperty("result")]
		public bool Result { get; set; }
	}
}
