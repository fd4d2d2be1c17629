using Newtonsoft.Json;

namespace Brireria.Core.Device.Control.Tools.Model
{
	/// <summary>
	/// 要运行 / 停止 / 卸载的软件包名
	/// </summary>
	public class RunSoftwareRequest
	{
		[JsonProperty("packageName")]
		public string PackageName { get; set; }
	}
}
