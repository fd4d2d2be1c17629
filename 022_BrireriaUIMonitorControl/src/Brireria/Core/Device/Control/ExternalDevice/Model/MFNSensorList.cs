/*
 * Groups a card's sensor slots with its PortIndex and ConnectIndex; SensorData starts empty.
 */
namespace Brireria.Core.Device.Control.ExternalDevice.Model
{
	/// <summary>
	/// 一张多功能卡上的校正传感器（按发送卡网口与级联序号定位）
	/// </summary>
	public class MFNSensorList
	{
		public int PortIndex { get; set; }

		public int ConnectIndex { get; set; }

		public List<MFNSensorData> SensorData { get; set; } = new List<MFNSensorData>();
	}
}
