namespace Brireria.Core.Device.Control.ExternalDevice.Model
{
	/// <summary>
	/// 设备上存放传感器配置文件的目录（带存储前缀，如 "file:/sdcard/sensor"）
	/// </summary>
	public class SensorPath
	{
		public string SensorDir { get; set; }
	}
}
