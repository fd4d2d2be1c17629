/*
 * Wraps the device's log endpoints. Getting a log takes three steps: a zip call starts compression
 * and returns the archive path, the matching status call is repeated until Result is true, and
 * DownloadLog then fetches that path. The zip, status and download calls go straight to the
 * gateway protocol singleton through a callback adapter. The 4G logging call and the record lists
 * use the base repository's SendPut and SendPost.
 */
using Brireria.Base.Network.Http.Interface;
using brireria.Core.Device.Control;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;
using brireria.Core.Device.Protocol;
using Brireria.Core.Device.Log.Model;

namespace Brireria.Core.Device.Log
{
	/// <summary>
	/// 设备日志：请求设备压缩系统日志 / 运行日志，查询压缩状态，下载压缩包；4G 日志记录；告警与运行记录
	/// </summary>
	public class LogRepository : BaseRepository
	{
		public LogRepository(DeviceModel deviceModel) : base(deviceModel)
		{
		}

		/// <summary>
		/// 开始压缩系统日志，返回压缩包在设备上的路径
		/// </summary>
		public void GetSysLogFtpPath(Action<ResultData<LogZipPath>> onResult)
		{
			GatewayProtocol.Instance.GetAsync(new GatewayProtocolCallBack<LogZipPath>(onResult), DeviceModel, "/terminal/core/v1/log/system/zip");
		}

		public void CheckSysLogZip(Action<ResultData<LogZipStatus>> onResult)
		{
			GatewayProtocol.Instance.GetAsync(new GatewayProtocolCallBack<LogZipStatus>(onResult), DeviceModel, "/terminal/core/v1/log/system/zip/status");
		}

		/// <summary>
		/// 开始压缩运行日志，返回压缩包在设备上的路径
		/// </summary>
		public void GetRunningLogFtpPath(Action<ResultData<LogZipPath>> onResult)
		{
			GatewayProtocol.Instance.GetAsync(new GatewayProtocolCallBack<LogZipPath>(onResult), DeviceModel, "/terminal/core/v1/log/running/zip");
		}

		public void CheckRunningLogZip(Action<ResultData<LogZipStatus>> onResult)
		{
			GatewayProtocol.Instance.GetAsync(new GatewayProtocolCallBack<LogZipStatus>(onResult), DeviceModel, "/terminal/core/v1/log/running/zip/status");
		}

		/// <summary>
		/// 4G 日志记录：operation 0 开始记录 durationSeconds 秒，1 结束记录
		/// </summary>
		public void FourGLogOperation(int operation, int? durationSeconds, Action<ResultData<object>> onResult)
		{
			// The anonymous object's property names become the JSON keys operation and duration,
			// and duration is null when durationSeconds is null, for example when ending a
			// recording.
			SendPut("/terminal/core/v1/log/fourg", new { operation, duration = durationSeconds }, onResult);
		}

		public void GetAlertRecordList(AlertRecordQueryRequest request, Action<ResultData<RecordPage<AlertRecordItem>>> onResult)
		{
			// Paging, time range and filters go in a POST body, not in the query string.
			SendPost("/terminal/core/v1/log/alert/list", request, onResult);
		}

		public void GetRunRecordList(RunRecordQueryRequest request, Action<ResultData<RecordPage<RunRecordItem>>> onResult)
		{
			SendPost("/terminal/core/v1/log/run/list", request, onResult);
		}

		/// <summary>
		/// 下载设备上 remotePath 的日志压缩包到 localPath
		/// </summary>
		public void DownloadLog(string localPath, string remotePath, Action<ResultData<string>> onResult, HttpProgressCallback progressCallback, CancellationToken cancellationToken)
		{
			// remotePath is the path returned by a zip call; progress reporting and cancellation
			// are passed straight to the download.
			GatewayProtocol.Instance.DownloadAsync(new GatewayProtocolCallBack<string>(onResult), DeviceModel, localPath, remotePath, progressCallback, cancellationToken);
		}
	}
}
