/*
 * Body read from and written to the relay-label endpoint, holding one name.
 */
namespace Brireria.Core.Device.Control.Power.Model
{
	/// <summary>
	/// 设备上保存的继电器标签名称
	/// </summary>
	public class RelayPower
	{
		public string Name { get; set; }
	}
}
