/*
 * Declares the screen-configuration calls a device exposes. Every method except
 * ReportScreenConfigFinished reports through an onResult callback carrying a ResultData instead of
 * returning a value. The config table and the real resolution each have a get and set pair, and
 * CheckResolutionStatus takes the config table alongside the width and height it checks.
 */
using brireria.Core.Device.Model.Protocol;
using brireria.Core.Device.Model.Publish;
using Brireria.Core.Device.Control.ScreenConfig.Model;

namespace Brireria.Core.Device.Control.ScreenConfig
{
	/// <summary>
	/// 配屏：映射、网口链路、屏体配置表、冗余网口、配屏文件、分辨率
	/// </summary>
	public interface IScreenControlRepository
	{
		void SetMappingStatus(MappingInfo info, Action<ResultData<object>> onResult);

		void GetLinkStates(Action<ResultData<List<PortLinkInfo>>> onResult);

		void GetScreenConfigInfo(Action<ResultData<ScreenConfigInfo>> onResult);

		void SetScreenConfigInfo(ScreenConfigInfo info, Action<ResultData<OverLoadInfo>> onResult);

		void GetFirstLinkScanBoardCardInfo(Action<ResultData<ScanBoardSize>> onResult);

		void SetBackupPortsInfo(BackupPortsInfo portsInfo, Action<ResultData<object>> onResult);

		void SetPortConfigInfo(ScreenConfigInfo info, Action<ResultData<object>> onResult);

		void UploadFile(string localPath, string remotePath, Action<ResultData<GatewayFilePath>> onResult);

		void SetConfigFileInfo(ScanBoardConfig configInfo, Action<ResultData<object>> onResult);

		void CheckResolutionStatus(int width, int height, ScreenConfigInfo configInfo, Action<ResultData<ResolutionCheckStatus>> onResult);

		/// <summary>
		/// Has no callback, so a caller cannot learn whether the notice arrived.
		/// </summary>
		void ReportScreenConfigFinished();

		void SetRealScreenResolution(int width, int height, Action<ResultData<object>> onResult);

		void GetRealScreenResolution(Action<ResultData<ScreenSize>> onResult);
	}
}
