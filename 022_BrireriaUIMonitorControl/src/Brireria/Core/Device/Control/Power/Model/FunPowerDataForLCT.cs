/*
 * Settings for one card, located by PortIndex and ConnectIndex. It carries the relay labels and
 * sensor types in two lists that start empty.
 */
namespace Brireria.Core.Device.Control.Power.Model
{
	/// <summary>
	/// 一张多功能卡的继电器标签与传感器类型设置
	/// </summary>
	public class FunPowerDataForLCT
	{
		public int PortIndex { get; set; }

		public int ConnectIndex { get; set; }

		public List<PowerBeanInfo> PowerBeanList { get; set; } = new List<PowerBeanInfo>();

		public List<DeviceBeanInfo> ExDeviceBeanList { get; set; } = new List<DeviceBeanInfo>();
	}
}
