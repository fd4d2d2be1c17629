namespace brireria.Core.Device.Control.NetWork
{
	/// <summary>
	/// 设备扫描到的一个 Wi-Fi 热点。Level 为信号强度等级 0–4；Security 为加密方式（如 "WPA:WPA2"，
	/// 开放网络含 "NONE"）。
	/// </summary>
	public class WifiDescription
	{
		public string SSID { get; set; }

		public string Security { get; set; }

		public int Level { get; set; }

		public AccessPointState State { get; set; }
	}
}
