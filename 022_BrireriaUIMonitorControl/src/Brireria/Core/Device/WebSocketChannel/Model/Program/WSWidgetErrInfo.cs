namespace Brireria.Core.Device.WebSocketChannel.Model.Program
{
	/// <summary>
	/// 节目素材异常/恢复上报（media_error / media_success 的 data 为其列表）；ErrType 为素材类型名
	/// </summary>
	public class WSWidgetErrInfo
	{
		public string ProgramId { get; set; }

		public string PageId { get; set; }

		public string PageName { get; set; }

		public string MediaId { get; set; }

		public string ErrType { get; set; }

		public int ErrorCode { get; set; }
	}
}
