/*
 * Holds one device's LAN search reply. The lower-case property names are the JSON keys themselves.
 * Integers read 0 when their key is absent, and ipBeans stays null unless the reply carries that
 * list.
 */
namespace brireria.Core.Device.Model.Device
{
	/// <summary>
	/// 局域网搜索回包（UDP 报文中的 JSON）
	/// </summary>
	public class SearchResultDeviceModel
	{
		public string sn { get; set; }
		public string productName { get; set; }
		public string platform { get; set; }
		public string aliasName { get; set; }
		public string key { get; set; }
		public int width { get; set; }
		public int height { get; set; }
		public int maxWidth { get; set; }
		public int ftpPort { get; set; }
		public int tcpPort { get; set; }
		public int syssetFtpPort { get; set; }
		public int syssetTcpPort { get; set; }
		public int terminalEntrancePortHttps { get; set; }
		public int terminalEntrancePortWebSocket { get; set; }
		public int modelId { get; set; }
		public bool privacy { get; set; }
		public List<IpBean> ipBeans { get; set; }
	}
}
