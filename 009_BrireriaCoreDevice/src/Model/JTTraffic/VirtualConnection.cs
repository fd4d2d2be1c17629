/*
 * Decodes the virtual connection settings from the response bytes.
 */
namespace Brireria.Core.Device.Model.JTTraffic
{
	/// <summary>
	/// 虚拟连接：开关、时间阈值（两字节，低位在前）、播放节目号
	/// </summary>
	public class VirtualConnection
	{
		public bool IsVirtualConnection { get; set; }

		public int TimeThreshold { get; set; }

		public int PlayProgramNumber { get; set; }

		/// <summary>
		/// 解析回应中指令码之后的字节
		/// </summary>
		public static VirtualConnection ByteArrayToObject(byte[] data)
		{
			// Short replies fall back to defaults. For example, 01 2C 01 05 gives enabled,
			// threshold 0x2C | 0x01<<8 = 300 and program 5, while three bytes give program 0.
			return new VirtualConnection
			{
				IsVirtualConnection = data.Length > 0 && data[0] == 1,
				TimeThreshold = data.Length > 2 ? data[1] | (data[2] << 8) : 0,
				PlayProgramNumber = data.Length > 3 ? data[3] : 0,
			};
		}
	}
}
