/*
 * Three get and set pairs for screen status: adjustment mode, current state and timing solution.
 * Each reports through an onResult callback. SetModel and SetScreenState reply with the same type
 * they send, while SetTimingScreenState replies with a plain object.
 */
using brireria.Core.Device.Control.ScreenStatus.Model;
using brireria.Core.Device.Model.Protocol;

namespace brireria.Core.Device.Control.ScreenStatus
{
	/// <summary>
	/// 屏幕状态：调节方式、当前状态、定时方案
	/// </summary>
	public interface IScreenStatusRepository
	{
		void GetModel(Action<ResultData<ScreenStatusMode>> onResult);

		void SetModel(ScreenStatusMode model, Action<ResultData<ScreenStatusMode>> onResult);

		void GetScreenState(Action<ResultData<ScreenStatusData>> onResult);

		void SetScreenState(ScreenStatusData state, Action<ResultData<ScreenStatusData>> onResult);

		void GetTimingScreenState(Action<ResultData<ScreenStatusSolution>> onResult);

		void SetTimingScreenState(ScreenStatusSolution solution, Action<ResultData<object>> onResult);
	}
}
