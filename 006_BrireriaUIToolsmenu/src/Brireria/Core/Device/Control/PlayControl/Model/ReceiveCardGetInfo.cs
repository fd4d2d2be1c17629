/*
 * Wraps a receive card list that starts empty, so callers add entries directly.
 */
namespace brireria.Core.Device.Control.PlayControl.Model
{
	/// <summary>
	/// 接收卡信息：请求时列出要查询的位置，回应列出查到的接收卡
	/// </summary>
	public class ReceiveCardGetInfo
	{
		public List<ReceiveCard> ReceiveCardList { get; set; } = new List<ReceiveCard>();
	}
}
