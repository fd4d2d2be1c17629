namespace brireria.Core.Device.Control.NetWork
{
	/// <summary>
	/// 一个有线网口的配置。DHCPEnabled 为 true 时自动获取地址；Dns 依次为主、备 DNS。
	/// </summary>
	public class EthernetConfiguration
	{
		public bool DHCPEnabled { get; set; }

		public string IpAddress { get; set; }

		public string SubnetMask { get; set; }

		public string DefaultGateway { get; set; }

		public string[] Dns { get; set; } = Array.Empty<string>();
	}
}
