/*
 * Turns every IToolsRepository call into one gateway request under Prefix for the device passed to
 * the constructor. Reads go through SendGet. Every change, including starting services and
 * running, stopping or uninstalling apps, goes through SendPut with the request model as the body.
 */
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;
using Brireria.Core.Device.Control.Tools.Model;

namespace brireria.Core.Device.Control.Tools
{
	public class ToolsRepository : BaseRepository, IToolsRepository
	{
		/// <summary>
		/// All tool paths extend this root; ADB and RS-485 each use one path for both read and
		/// write, told apart only by GET versus PUT.
		/// </summary>
		private const string Prefix = "/terminal/core/v1/tools";

		public ToolsRepository(DeviceModel deviceModel) : base(deviceModel)
		{
		}

		public void GetADBStateInfo(Action<ResultData<ADBModel>> onResult) => SendGet(Prefix + "/adb", onResult);

		public void SetADBStateInfo(ADBModel reqData, Action<ResultData<ADBModel>> onResult) => SendPut(Prefix + "/adb", reqData, onResult);

		public void GetSerial485StateInfo(Action<ResultData<Serial485Model>> onResult) => SendGet(Prefix + "/serial485", onResult);

		public void SetSerial485StateInfo(Serial485Model reqData, Action<ResultData<Serial485Model>> onResult) => SendPut(Prefix + "/serial485", reqData, onResult);

		public void GetPlayServiceListInfo(Action<ResultData<PlayServiceListModel>> onResult) => SendGet(Prefix + "/service", onResult);

		/// <summary>
		/// Start and stop send the same PlayServiceSetModel body and differ only in the /start or
		/// /stop suffix.
		/// </summary>
		public void StartPlayServiceInfo(PlayServiceSetModel reqData, Action<ResultData<PlayServiceSetModel>> onResult) => SendPut(Prefix + "/service/start", reqData, onResult);

		public void StopPlayServiceInfo(PlayServiceSetModel reqData, Action<ResultData<PlayServiceSetModel>> onResult) => SendPut(Prefix + "/service/stop", reqData, onResult);

		public void GetInstalledSoftwareInfo(Action<ResultData<InstalledAppInfoList>> onResult) => SendGet(Prefix + "/app/installed", onResult);

		public void GetRunningSoftwareInfo(Action<ResultData<InstalledAppInfoList>> onResult) => SendGet(Prefix + "/app/running", onResult);

		/// <summary>
		/// Run, stop and uninstall send the same RunSoftwareRequest body; the path suffix alone
		/// selects the action.
		/// </summary>
		public void RunSoftware(RunSoftwareRequest reqData, Action<ResultData<object>> onResult) => SendPut(Prefix + "/app/run", reqData, onResult);

		public void StopSoftware(RunSoftwareRequest reqData, Action<ResultData<object>> onResult) => SendPut(Prefix + "/app/stop", reqData, onResult);

		public void UninstallSoftware(RunSoftwareRequest reqData, Action<ResultData<object>> onResult) => SendPut(Prefix + "/app/uninstall", reqData, onResult);
	}
}
