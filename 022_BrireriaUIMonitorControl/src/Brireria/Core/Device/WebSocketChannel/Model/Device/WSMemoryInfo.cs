/*
 * Memory push, with available and total memory held as longs inside a nested object.
 */
namespace Brireria.Core.Device.WebSocketChannel.Model.Device
{
	/// <summary>
	/// 系统内存推送（monitor_memory_info）
	/// </summary>
	public class WSMemoryInfo
	{
		public MemoryUsageInfo MemoryUsage { get; set; }

		public class MemoryUsageInfo
		{
			public long AvailableMemory { get; set; }

			public long TotalMemory { get; set; }
		}
	}
}
