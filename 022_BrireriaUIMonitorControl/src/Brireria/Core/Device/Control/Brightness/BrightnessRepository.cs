/*
 * Thin brightness client: each method issues one GET or PUT through BaseRepository's SendGet or
 * SendPut on a fixed gateway path and passes the typed result to onResult. A getter and its setter
 * share one path and use the same model type for the body and the reply.
 */
using brireria.Core.Device.Control.Brightness.Model;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;

namespace brireria.Core.Device.Control.Brightness
{
	/// <summary>
	/// 屏幕亮度：调节方式、当前亮度、定时方案、环境亮度映射表
	/// </summary>
	public class BrightnessRepository : BaseRepository
	{
		private const string ModePath = "/terminal/core/v1/screen/brightness/mode";
		/// <summary>
		/// Parent of the other three paths; it addresses the current brightness value itself.
		/// </summary>
		private const string ValuePath = "/terminal/core/v1/screen/brightness";
		private const string TimingPath = "/terminal/core/v1/screen/brightness/timing";
		private const string AutoPath = "/terminal/core/v1/screen/brightness/auto";

		public BrightnessRepository(DeviceModel deviceModel) : base(deviceModel)
		{
		}

		public void GetModel(Action<ResultData<BrightnessMode>> onResult) => SendGet(ModePath, onResult);

		public void SetModel(BrightnessMode mode, Action<ResultData<BrightnessMode>> onResult) => SendPut(ModePath, mode, onResult);

		public void GetScreenBrightness(Action<ResultData<BrightValue>> onResult) => SendGet(ValuePath, onResult);

		public void SetScreenBrightness(BrightValue value, Action<ResultData<BrightValue>> onResult) => SendPut(ValuePath, value, onResult);

		public void GetTimesAdjustSolution(Action<ResultData<BrightnessTimingSolution>> onResult) => SendGet(TimingPath, onResult);

		public void SetTimesAdjustSolution(BrightnessTimingSolution solution, Action<ResultData<BrightnessTimingSolution>> onResult) => SendPut(TimingPath, solution, onResult);

		public void GetAutoAdjustSolution(Action<ResultData<BrightnessAutoSolution>> onResult) => SendGet(AutoPath, onResult);

		/// <summary>
		/// The whole segment list is sent in one PUT; there is no per-segment call.
		/// </summary>
		public void SetAutoAdjustSolution(BrightnessAutoSolution solution, Action<ResultData<BrightnessAutoSolution>> onResult) => SendPut(AutoPath, solution, onResult);
	}
}
