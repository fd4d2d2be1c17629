/*
 * Lists the debugging-tool calls a device supports, each reporting through an onResult callback.
 * ADB and RS-485 settings come as get and set pairs that reply with the same model type. Play
 * services are listed, started and stopped through PlayServiceSetModel. Installed and running apps
 * share InstalledAppInfoList, and run, stop and uninstall each take a RunSoftwareRequest naming
 * the package.
 */
using brireria.Core.Device.Model.Protocol;
using Brireria.Core.Device.Control.Tools.Model;

namespace brireria.Core.Device.Control.Tools
{
	/// <summary>
	/// 调试工具：ADB、485 串口、播控服务、已安装软件
	/// </summary>
	public interface IToolsRepository
	{
		void GetADBStateInfo(Action<ResultData<ADBModel>> onResult);

		void SetADBStateInfo(ADBModel reqData, Action<ResultData<ADBModel>> onResult);

		void GetSerial485StateInfo(Action<ResultData<Serial485Model>> onResult);

		void SetSerial485StateInfo(Serial485Model reqData, Action<ResultData<Serial485Model>> onResult);

		void GetPlayServiceListInfo(Action<ResultData<PlayServiceListModel>> onResult);

		void StartPlayServiceInfo(PlayServiceSetModel reqData, Action<ResultData<PlayServiceSetModel>> onResult);

		void StopPlayServiceInfo(PlayServiceSetModel reqData, Action<ResultData<PlayServiceSetModel>> onResult);

		void GetInstalledSoftwareInfo(Action<ResultData<InstalledAppInfoList>> onResult);

		void GetRunningSoftwareInfo(Action<ResultData<InstalledAppInfoList>> onResult);

		void RunSoftware(RunSoftwareRequest reqData, Action<ResultData<object>> onResult);

		void StopSoftware(RunSoftwareRequest reqData, Action<ResultData<object>> onResult);

		void UninstallSoftware(RunSoftwareRequest reqData, Action<ResultData<object>> onResult);
	}
}
