/*
 * Contract for a device's display echo switch, state, start and stop, plus screenshots; every call
 * reports through a callback except GetScreenShotV2, which returns the image bytes as a Task.
 */
using brireria.Core.Device.Control.DisplayEcho.Model;
using brireria.Core.Device.Model.Protocol;

namespace brireria.Core.Device.Control.DisplayEcho
{
	/// <summary>
	/// 画面回显与截图
	/// </summary>
	public interface IDisplayEchoRepository
	{
		void GetDisplayEchoEnabled(Action<ResultData<DisplayEchoEnableData>> onResult);

		void SetDisplayEchoEnabled(DisplayEchoEnableData data, Action<ResultData<DisplayEchoResult>> onResult);

		void GetDisplayEchoSatteAndConfig(Action<ResultData<DisplayEchoStateAndConfigData>> onResult);

		void StartDisplayEcho(BaseDisplayEchoConfigData configData, Action<ResultData<DisplayEchoResult>> onResult);

		void StopDisplayEcho(StopDisplayEchoData stopData, Action<ResultData<DisplayEchoResult>> onResult);

		void GetScreenShot(ScreenShotRequestData requestData, Action<ResultData<ScreenShotResultData>> onResult);

		/// <summary>
		/// Returns void; the image bytes arrive through onResult.
		/// </summary>
		void GetScreenShotStreamAsync(string path, Action<byte[]> onResult);

		/// <summary>
		/// Capture and download in one call, cancellable through the token.
		/// </summary>
		Task<byte[]> GetScreenShotV2(ScreenShotRequestData requestData, CancellationToken cancellationToken);
	}
}
