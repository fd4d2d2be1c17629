/*
 * Ethernet GET and PUT body; the empty constructor keeps the default empty list.
 */
namespace brireria.Core.Device.Control.NetWork
{
	/// <summary>
	/// 设备的有线网口配置列表（读写有线网络时的正文）
	/// </summary>
	public class EthernetListData
	{
		public EthernetListData()
		{
		}

		public EthernetListData(List<EthernetConfiguration> ethernetList)
		{
			// Assigns the list as given, so passing null replaces the default empty list with
			// null.
			EthernetList = ethernetList;
		}

		public List<EthernetConfiguration> EthernetList { get; set; } = new List<EthernetConfiguration>();
	}
}
