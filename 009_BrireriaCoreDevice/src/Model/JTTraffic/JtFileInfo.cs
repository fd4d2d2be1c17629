/*
 * File name reply; FileNames defaults to an empty array, not null.
 */
namespace Brireria.Core.Device.Model.JTTraffic
{
	/// <summary>
	/// 设备上的文件名列表
	/// </summary>
	public class JtFileInfo
	{
		public string[] FileNames { get; set; } = Array.Empty<string>();

		public bool IsSuccess { get; set; }
	}
}
