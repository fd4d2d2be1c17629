/*
 * Switch request for one card, located by port and cascade index; each condition pairs a relay
 * index with a status.
 */
namespace Brireria.Core.Device.Control.Power.Model
{
	/// <summary>
	/// 按继电器序号开关一张多功能卡上的继电器
	/// </summary>
	public class FunPowerInfoSet
	{
		public int PortIndex { get; set; }

		public int ConnectIndex { get; set; }

		public List<OnePowerInfo> Conditions { get; set; } = new List<OnePowerInfo>();
	}
}
