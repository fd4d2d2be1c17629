/*
 * Result of the relay-state read, one entry per multifunction card, starting as an empty list.
 */
namespace Brireria.Core.Device.Control.Power.Model
{
	/// <summary>
	/// 设备上各多功能卡的继电器状态
	/// </summary>
	public class FunPowerInfo
	{
		public List<FunPowerDataForRead> FunStatusInfos { get; set; } = new List<FunPowerDataForRead>();
	}
}
