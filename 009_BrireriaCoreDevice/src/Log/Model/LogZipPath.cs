/*
 * Maps the reply of a zip call to its single path string.
 */
using Newtonsoft.Json;

namespace Brireria.Core.Device.Log.Model
{
	/// <summary>
	/// 设备日志压缩包在设备上的路径
	/// </summary>
	public class LogZipPath
	{
		[JsonProperty("zipUrl")]
		public string ZipUrl { get; set; }

		/// <summary>同 ZipUrl（系统日志下载处的读法）</summary>
		[JsonIgnore]
		public string LogPathModel => ZipUrl;
	}
}
