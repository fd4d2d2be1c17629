namespace Brireria.Core.Device.Control.Power.Model
{
	/// <summary>
	/// 多功能卡上一个校正传感器的类型（255 无传感器，2 温度，1 湿度，0 亮度）
	/// </summary>
	public class DeviceBeanInfo
	{
		public int DeviceIndex { get; set; }

		public int DeviceType { get; set; }
	}
}
