namespace brireria.Core.Device.Control.NetWork
{
	/// <summary>
	/// 设备扫描到的 Wi-Fi 列表
	/// </summary>
	public class WifiDescriptionList
	{
		public List<WifiDescription> WifiList { get; set; } = new List<WifiDescription>();
	}
}
