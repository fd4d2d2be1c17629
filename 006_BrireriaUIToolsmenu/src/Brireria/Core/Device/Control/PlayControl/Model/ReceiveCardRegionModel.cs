namespace brireria.Core.Device.Control.PlayControl.Model
{
	/// <summary>
	/// 查询接收卡信息时请求的位置（网口 255、序号 65535 表示由设备自选）
	/// </summary>
	public class ReceiveCardRegionModel : ReceiveCard
	{
	}
}
