namespace Brireria.Core.Device.Model.Device
{
	/// <summary>
	/// 自定义服务器的类型
	/// </summary>
	public enum NTPServiceType
	{
		/// <summary>NTP 校时服务器</summary>
		Service = 1,
		/// <summary>云服务器节点</summary>
		TCloud = 2,
	}
}
