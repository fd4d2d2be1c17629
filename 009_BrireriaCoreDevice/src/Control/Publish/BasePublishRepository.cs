/*
 * Base for publish repositories: reads the device's font list and font upload directory into
 * protected fields before continuing, and uploads a file with up to MaxTransferCount attempts,
 * reporting progress as byte deltas.
 */
using Brireria.Base.Log;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;
using brireria.Core.Device.Model.Publish;
using brireria.Core.Device.Protocol;
using Brireria.Core.Device.Control.JTTraffic;
using Brireria.Core.Device.Model.Publish;

namespace Brireria.Core.Device.Control.Publish
{
	/// <summary>
	/// 发布仓储基类：读取设备字体、带重试的文件上传，以及 JT 帧收发（GetJTData）
	/// </summary>
	public abstract class BasePublishRepository : JtBaseRepository
	{
		private const int MaxTransferCount = 3;
		private const string UploadPath = "/terminal/tools/v1/file/uploadUseBinary";
		private const string FontPath = "/terminal/core/v1/update/font";

		/// <summary>
		/// 设备已有的字体
		/// </summary>
		protected readonly List<FontUpdateItem> _supportFonts = new();

		/// <summary>
		/// 字体上传目录；为空时不上传字体
		/// </summary>
		protected string _uploadFontPath;

		protected BasePublishRepository(DeviceModel deviceModel) : base(deviceModel)
		{
		}

		/// <summary>
		/// 读取设备已有字体与字体上传目录，然后执行 next（读取失败时目录为空）
		/// </summary>
		protected void CheckFontFile(Action next)
		{
			GatewayProtocol.Instance.GetAsync<FontUpdateModel>(result =>
			{
				// Reset before the result is read, so a failed read leaves no fonts or path from
				// an earlier call.
				_supportFonts.Clear();
				_uploadFontPath = null;
				if (result.IsSuccess && result.Data != null)
				{
					_supportFonts.AddRange(result.Data.Fonts ?? new List<FontUpdateItem>());
					_uploadFontPath = result.Data.FontPath;
				}
				else
				{
					NLogHelper.LogWarn(LogModuleType.Publish, $"{DeviceModel.Sn} 读取设备字体失败 code={result.Code} message={result.Message}");
				}
				// Runs after success or failure alike, so callers carry on with an empty list on
				// failure.
				next();
			}, DeviceModel, FontPath);
		}

		/// <summary>
		/// 上传文件，失败后重试，共 MaxTransferCount 次；onProgress 收到的是新增的字节数，
		/// 重试前先退回失败那次已计入的字节。
		/// </summary>
		protected void RetryTransferFile(string localPath, string remotePath, Action<ResultData<GatewayFilePath>> onResult,
			Action<long> onProgress, CancellationToken cancellationToken, int transferCount = 1)
		{
			var transferred = 0L;
			GatewayProtocol.Instance.UploadAsync(result =>
			{
				// Stops on success, cancellation or the last attempt; with MaxTransferCount 3, a
				// third failure goes straight to onResult.
				if (result.IsSuccess || cancellationToken.IsCancellationRequested || transferCount >= MaxTransferCount)
				{
					onResult?.Invoke(result);
					return;
				}

				NLogHelper.LogWarn(LogModuleType.Publish, $"{DeviceModel.Sn} 上传失败，第{transferCount}次重试 {localPath} code={result.Code}");
				// Withdrawing this attempt's reported bytes keeps the caller's running total right
				// before the next attempt reports again.
				onProgress?.Invoke(-transferred);
				RetryTransferFile(localPath, remotePath, onResult, onProgress, cancellationToken, transferCount + 1);
			}, DeviceModel, UploadPath, localPath, remotePath, (current, _) =>
			{
				// Reports only the growth since the last callback; current 300 after 100 sends
				// 200.
				onProgress?.Invoke(current - transferred);
				transferred = current;
			}, null, cancellationToken);
		}
	}
}
