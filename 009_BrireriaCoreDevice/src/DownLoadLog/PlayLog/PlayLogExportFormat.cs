namespace Brireria.Core.Device.DownLoadLog.PlayLog
{
	/// <summary>
	/// 播放日志导出格式（按整数存入任务内容）
	/// </summary>
	public enum PlayLogExportFormat
	{
	}
}
