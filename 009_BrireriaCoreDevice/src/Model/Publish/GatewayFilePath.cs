/*
 * Reads the filePath field of an upload reply into FilePath.
 */
using Newtonsoft.Json;

namespace brireria.Core.Device.Model.Publish
{
	/// <summary>
	/// 上传后文件在设备上的路径
	/// </summary>
	public class GatewayFilePath
	{
		[JsonProperty("filePath")]
		public string FilePath { get; set; }
	}
}
