namespace Brireria.Core.Device.Control.JTTraffic.Extension
{
	/// <summary>
	/// 直连 UDP 发送 StartLog / StopLog 指令。代码中没有给出设备直连 UDP 的端口，
	/// 直连不可用，返回 false，由调用方改走网关 /traffic/udp。
	/// </summary>
	public static class JtUdpProtocolUtils
	{
		public static bool SendStartLogSocketCommandDirectUdp(string deviceIp, string serverIp, int serverPort)
		{
			return false;
		}

		public static bool SendStopLogSocketCommandDirectUdp(string deviceIp)
		{
			return false;
		}
	}
}
