/*
 * PUT body naming an uploaded file by its path and MD5.
 */
namespace Brireria.Core.Device.Control.ExternalDevice.Model
{
	/// <summary>
	/// 通知设备改用已上传的传感器配置文件
	/// </summary>
	public class SensorUpdateConfig
	{
		public string FilePath { get; set; }

		public string Md5 { get; set; }
	}
}
