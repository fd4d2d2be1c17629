/*
 * Temperature reading with its normal range. For example, Value 70 with First 0 and Last 85 lies
 * inside the range.
 */
namespace Brireria.Core.Device.WebSocketChannel.Model.Device
{
	/// <summary>
	/// 温度推送（monitor_cpu_temperature / monitor_board_temperature）；Range 为正常范围（含两端）
	/// </summary>
	public class WsCpuTemperature
	{
		public int Value { get; set; }

		public ValueRange Range { get; set; }

		public class ValueRange
		{
			public int First { get; set; }

			public int Last { get; set; }
		}
	}
}
