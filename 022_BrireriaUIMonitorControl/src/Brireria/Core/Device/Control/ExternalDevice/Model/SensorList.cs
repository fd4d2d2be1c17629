/*
 * GET and PUT body holding the sensors; the list defaults to empty.
 */
namespace Brireria.Core.Device.Control.ExternalDevice.Model
{
	/// <summary>
	/// 设备上的（本板）传感器
	/// </summary>
	public class SensorList
	{
		public List<SensorInfo> Sensors { get; set; } = new List<SensorInfo>();
	}
}
