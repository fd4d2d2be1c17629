/*
 * Enumerates three time sync sources, with fixed integer values 0, 1 and 2.
 */
namespace Brireria.Core.Device.Control.TimeManager.Model
{
	/// <summary>
	/// 校时类型
	/// </summary>
	public enum TimeSyncType
	{
		Ntp = 0,
		Gps = 1,
		Lora = 2,
	}
}
