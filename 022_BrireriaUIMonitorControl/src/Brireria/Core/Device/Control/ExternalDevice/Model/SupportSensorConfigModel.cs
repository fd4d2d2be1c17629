/*
 * Model of the sensor config file, reusing SensorInfo for each entry; Sensors defaults to empty.
 */
namespace Brireria.Core.Device.Control.ExternalDevice.Model
{
	/// <summary>
	/// 传感器配置文件（supportSensorConfig.json）：设备读取传感器的文件节点与支持的传感器
	/// </summary>
	public class SupportSensorConfigModel
	{
		public string OsFileNodePath { get; set; }

		public List<SensorInfo> Sensors { get; set; } = new List<SensorInfo>();
	}
}
