/*
 * Maps each IScreenControlRepository call to one gateway request for the device given at
 * construction. Reads go through SendGet, writes through SendPut and the resolution check through
 * SendPost, each on a path built from Prefix or RealResolutionPath. UploadFile alone bypasses
 * those helpers and calls GatewayProtocol.Instance directly on a tools path.
 */
using brireria.Core.Device.Control;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;
using brireria.Core.Device.Model.Publish;
using brireria.Core.Device.Protocol;
using Brireria.Core.Device.Control.ScreenConfig.Model;

namespace Brireria.Core.Device.Control.ScreenConfig
{
	public class ScreenControlRepository : BaseRepository, IScreenControlRepository
	{
		/// <summary>
		/// Root of all config paths; GetScreenConfigInfo and SetScreenConfigInfo use it bare, while
		/// the others append a suffix such as /link or /backup.
		/// </summary>
		private const string Prefix = "/terminal/core/v1/screen/config";
		/// <summary>
		/// Kept apart from Prefix, so the real-resolution pair sits under screen/resolution rather
		/// than screen/config.
		/// </summary>
		private const string RealResolutionPath = "/terminal/core/v1/screen/resolution/real";

		public ScreenControlRepository(DeviceModel deviceModel) : base(deviceModel)
		{
		}

		public void SetMappingStatus(MappingInfo info, Action<ResultData<object>> onResult) => SendPut(Prefix + "/mapping", info, onResult);

		public void GetLinkStates(Action<ResultData<List<PortLinkInfo>>> onResult) => SendGet(Prefix + "/link", onResult);

		public void GetScreenConfigInfo(Action<ResultData<ScreenConfigInfo>> onResult) => SendGet(Prefix, onResult);

		/// <summary>
		/// 回应为带载检查结果，最终结果由 WebSocket 推送
		/// </summary>
		public void SetScreenConfigInfo(ScreenConfigInfo info, Action<ResultData<OverLoadInfo>> onResult) => SendPut(Prefix, info, onResult);

		public void GetFirstLinkScanBoardCardInfo(Action<ResultData<ScanBoardSize>> onResult) => SendGet(Prefix + "/scanboard/first", onResult);

		public void SetBackupPortsInfo(BackupPortsInfo portsInfo, Action<ResultData<object>> onResult) => SendPut(Prefix + "/backup", portsInfo, onResult);

		public void SetPortConfigInfo(ScreenConfigInfo info, Action<ResultData<object>> onResult) => SendPut(Prefix + "/port", info, onResult);

		public void UploadFile(string localPath, string remotePath, Action<ResultData<GatewayFilePath>> onResult)
		{
			// A null onResult is passed on as null instead of being wrapped, so a caller can
			// upload without a callback.
			GatewayProtocol.Instance.UploadAsync(onResult == null ? null : new GatewayProtocolCallBack<GatewayFilePath>(onResult), DeviceModel,
				"/terminal/tools/v1/file/uploadUseBinary", localPath, remotePath, null);
		}

		public void SetConfigFileInfo(ScanBoardConfig configInfo, Action<ResultData<object>> onResult) => SendPut(Prefix + "/file", configInfo, onResult);

		public void CheckResolutionStatus(int width, int height, ScreenConfigInfo configInfo, Action<ResultData<ResolutionCheckStatus>> onResult)
		{
			// The anonymous object's member names become the body keys width, height and
			// screenConfigInfo.
			SendPost(Prefix + "/resolution/check", new { width, height, screenConfigInfo = configInfo }, onResult);
		}

		/// <summary>
		/// 通知网关配屏完成，不关心回应
		/// </summary>
		public void ReportScreenConfigFinished() => SendPut<object>(Prefix + "/finished", null, null);

		public void SetRealScreenResolution(int width, int height, Action<ResultData<object>> onResult)
		{
			// Wraps the two ints in a ScreenSize, so the body has the same shape that
			// GetRealScreenResolution returns.
			SendPut(RealResolutionPath, new ScreenSize { Width = width, Height = height }, onResult);
		}

		public void GetRealScreenResolution(Action<ResultData<ScreenSize>> onResult) => SendGet(RealResolutionPath, onResult);
	}
}
