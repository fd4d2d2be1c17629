/*
 * Display echo and screenshot calls for one device. Echo methods map to a GET or PUT under one
 * prefix through BaseRepository, with results delivered to callbacks. GetScreenShotV2 chains a
 * capture POST, which returns a device-side path, with a byte download of that path bridged into a
 * Task.
 */
using brireria.Core.Device.Control.DisplayEcho.Model;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;
using brireria.Core.Device.Protocol;

namespace brireria.Core.Device.Control.DisplayEcho
{
	public class DisplayEchoRepository : BaseRepository, IDisplayEchoRepository
	{
		private const string Prefix = "/terminal/core/v1/display/echo";
		private const string ScreenShotPath = "/terminal/core/v1/screenshot";

		public DisplayEchoRepository(DeviceModel deviceModel) : base(deviceModel)
		{
		}

		public void GetDisplayEchoEnabled(Action<ResultData<DisplayEchoEnableData>> onResult) => SendGet(Prefix + "/enable", onResult);

		public void SetDisplayEchoEnabled(DisplayEchoEnableData data, Action<ResultData<DisplayEchoResult>> onResult) => SendPut(Prefix + "/enable", data, onResult);

		public void GetDisplayEchoSatteAndConfig(Action<ResultData<DisplayEchoStateAndConfigData>> onResult) => SendGet(Prefix, onResult);

		public void StartDisplayEcho(BaseDisplayEchoConfigData configData, Action<ResultData<DisplayEchoResult>> onResult) => SendPut(Prefix + "/start", configData, onResult);

		public void StopDisplayEcho(StopDisplayEchoData stopData, Action<ResultData<DisplayEchoResult>> onResult) => SendPut(Prefix + "/stop", stopData, onResult);

		/// <summary>
		/// 设备截图，回应为图片在设备上的路径
		/// </summary>
		public void GetScreenShot(ScreenShotRequestData requestData, Action<ResultData<ScreenShotResultData>> onResult) => SendPost(ScreenShotPath, requestData, onResult);

		/// <summary>
		/// 读取设备上 path 处的图片；失败时回调 null
		/// </summary>
		public void GetScreenShotStreamAsync(string path, Action<byte[]> onResult)
		{
			GatewayProtocol.Instance.DownloadBytesAsync(DeviceModel, path, onResult);
		}

		/// <summary>
		/// 截图并读回图片；截图失败或读取失败时为 null
		/// </summary>
		public async Task<byte[]> GetScreenShotV2(ScreenShotRequestData requestData, CancellationToken cancellationToken)
		{
			var result = await GatewayProtocol.Instance.PostTask<ScreenShotResultData>(DeviceModel, ScreenShotPath, content: requestData,
				cancellationToken: cancellationToken).ConfigureAwait(false);
			// Stops here if cancelled during the POST, so no download starts.
			cancellationToken.ThrowIfCancellationRequested();
			// A failed request or an empty path gives null without downloading.
			if (!result.IsSuccess || string.IsNullOrEmpty(result.Data?.Path))
			{
				return null;
			}

			// RunContinuationsAsynchronously keeps the awaiting code off the download callback's
			// thread.
			var bytes = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
			// A null from a failed download becomes the method's null result.
			GetScreenShotStreamAsync(result.Data.Path, data => bytes.TrySetResult(data));
			// WaitAsync ends the wait on cancellation with OperationCanceledException, though no
			// token reaches the download call.
			return await bytes.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
		}
	}
}
