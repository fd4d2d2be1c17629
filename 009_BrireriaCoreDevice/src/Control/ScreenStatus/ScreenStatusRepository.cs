/*
 * Sends each IScreenStatusRepository call as one gateway request on one of three fixed paths,
 * using GET for reads and PUT for writes. The requests go through BaseRepository helpers bound to
 * the device passed to the constructor, and each reply comes back through the caller's onResult.
 */
using brireria.Core.Device.Control.ScreenStatus.Model;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;

namespace brireria.Core.Device.Control.ScreenStatus
{
	public class ScreenStatusRepository : BaseRepository, IScreenStatusRepository
	{
		private const string ModePath = "/terminal/core/v1/screen/status/mode";
		/// <summary>
		/// The current state lives at the bare status path; mode and timing extend it with /mode
		/// and /timing.
		/// </summary>
		private const string StatePath = "/terminal/core/v1/screen/status";
		private const string TimingPath = "/terminal/core/v1/screen/status/timing";

		public ScreenStatusRepository(DeviceModel deviceModel) : base(deviceModel)
		{
		}

		public void GetModel(Action<ResultData<ScreenStatusMode>> onResult) => SendGet(ModePath, onResult);

		public void SetModel(ScreenStatusMode model, Action<ResultData<ScreenStatusMode>> onResult) => SendPut(ModePath, model, onResult);

		public void GetScreenState(Action<ResultData<ScreenStatusData>> onResult) => SendGet(StatePath, onResult);

		public void SetScreenState(ScreenStatusData state, Action<ResultData<ScreenStatusData>> onResult) => SendPut(StatePath, state, onResult);

		public void GetTimingScreenState(Action<ResultData<ScreenStatusSolution>> onResult) => SendGet(TimingPath, onResult);

		public void SetTimingScreenState(ScreenStatusSolution solution, Action<ResultData<object>> onResult) => SendPut(TimingPath, solution, onResult);
	}
}
