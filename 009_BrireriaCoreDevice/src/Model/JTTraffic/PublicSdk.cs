/*
 * Decodes the public SDK receiver settings from the response bytes.
 */
namespace Brireria.Core.Device.Model.JTTraffic
{
	/// <summary>
	/// 公共 SDK 接收端：工作模式（非 0 为客户端）、IPv4 地址、端口（低位在前）
	/// </summary>
	public class PublicSdk
	{
		public int IsClient { get; set; }

		public string IP { get; set; }

		public int Port { get; set; }

		/// <summary>
		/// 解析回应中指令码之后的字节
		/// </summary>
		public static PublicSdk ByteArrayToObject(byte[] data)
		{
			return new PublicSdk
			{
				IsClient = data.Length > 0 ? data[0] : 0,
				IP = data.Length > 4 ? $"{data[1]}.{data[2]}.{data[3]}.{data[4]}" : null,
				Port = data.Length > 6 ? data[5] | (data[6] << 8) : 0,
			};
		}
	}
}
