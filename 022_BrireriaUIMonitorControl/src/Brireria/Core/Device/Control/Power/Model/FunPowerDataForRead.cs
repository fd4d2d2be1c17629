/*
 * Relay states of one card, located by sending-card port and cascade index; the list starts empty.
 */
namespace Brireria.Core.Device.Control.Power.Model
{
	/// <summary>
	/// 一张多功能卡的继电器状态（按发送卡网口与级联序号定位）
	/// </summary>
	public class FunPowerDataForRead
	{
		public int PortIndex { get; set; }

		public int ConnectIndex { get; set; }

		public List<OnePowerInfo> PowesrInfo { get; set; } = new List<OnePowerInfo>();
	}
}
