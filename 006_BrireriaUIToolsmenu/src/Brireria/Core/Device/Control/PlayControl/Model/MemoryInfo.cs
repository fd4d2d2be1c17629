/*
 * Carries a device's total and available memory as two doubles.
 */
namespace brireria.Core.Device.Control.PlayControl.Model
{
	/// <summary>
	/// 设备内存，以字节计
	/// </summary>
	public class MemoryInfo
	{
		public double TotalMemory { get; set; }

		public double AvailableMemory { get; set; }
	}
}
