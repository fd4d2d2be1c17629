using System.Net;
using System.Net.Sockets;

namespace Brireria.Core.Device.Control.JTTraffic.Extension
{
	/// <summary>
	/// 直连 UDP 发送 StartLog / StopLog 指令：与网关 /traffic/udp 相同的指令字节（0x22 + 服务器 IPv4 + 端口小端序；0x23），
	/// 直接发到设备的 UDP 端口。设备或服务器地址不是 IPv4、或发送失败时返回 false，由调用方改走网关 /traffic/udp。
	/// </summary>
	public static class JtUdpProtocolUtils
	{
		/// <summary>设备接收 UDP 报文的端口（即应答局域网搜索包的端口）。</summary>
		public static int DeviceUdpPort { get; set; } = 16600;

		public static bool SendStartLogSocketCommandDirectUdp(string deviceIp, string serverIp, int serverPort)
		{
			if (!IPAddress.TryParse(serverIp, out var server) || server.AddressFamily != AddressFamily.InterNetwork)
			{
				return false;
			}

			var ip = server.GetAddressBytes();
			return SendDirect(deviceIp, new byte[] { 0x22, ip[0], ip[1], ip[2], ip[3], (byte)(serverPort & 0xFF), (byte)((serverPort >> 8) & 0xFF) });
		}

		public static bool SendStopLogSocketCommandDirectUdp(string deviceIp)
		{
			return SendDirect(deviceIp, new byte[] { 0x23 });
		}

		/// <summary>A datagram handed to the network counts as sent; no reply is read.</summary>
		private static bool SendDirect(string deviceIp, byte[] command)
		{
			if (!IPAddress.TryParse(deviceIp, out var device) || device.AddressFamily != AddressFamily.InterNetwork)
			{
				return false;
			}

			try
			{
				using var udp = new UdpClient(AddressFamily.InterNetwork);
				return udp.Send(command, command.Length, new IPEndPoint(device, DeviceUdpPort)) == command.Length;
			}
			catch (SocketException)
			{
				return false;
			}
		}
	}
}
