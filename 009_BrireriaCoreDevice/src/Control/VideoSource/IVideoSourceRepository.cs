/*
 * Declares the video-source operations of one device, mostly as get/set pairs that report through
 * an onResult callback carrying ResultData. Each setter's callback is typed with the same model it
 * sends, so callers read the reply in the shape they wrote. The south-mode read is the only
 * awaitable member: it returns a Task instead of taking a callback, so code using both styles must
 * handle both.
 */
using brireria.Core.Device.Control.VideoSource.Model;
using brireria.Core.Device.Model.Protocol;

namespace brireria.Core.Device.Control.VideoSource
{
	/// <summary>
	/// 视频源：分辨率、EDID、HDMI、源切换、视频模式 / 策略 / 缩放、自适应模式
	/// </summary>
	public interface IVideoSourceRepository
	{
		void GetSupportedResolution(Action<ResultData<SupportedResolutionData>> onResult);

		void GetResolution(Action<ResultData<ResulutionData>> onResult);

		void SetResolution(ResulutionData resolutionData, Action<ResultData<ResulutionData>> onResult);

		void SetCustomResolution(CustomResolution resolutionData, Action<ResultData<CustomResolution>> onResult);

		void SetRecCustomResolution(RecCustomResolution resolutionData, Action<ResultData<RecCustomResolution>> onResult);

		void GetEDIDConfig(Action<ResultData<EDIDConfig>> onResult);

		void SetEDIDConfig(EDIDConfig model, Action<ResultData<EDIDConfig>> onResult);

		void GetHDMIConfig(Action<ResultData<VideoSourceConfigData>> onResult);

		void SetHDMIConfig(VideoSourceConfigData config, Action<ResultData<VideoSourceConfigData>> onResult);

		void GetALLVideoSourceInfo(Action<ResultData<AllVideoSourceInfo>> onResult);

		void SwitchSource(CurrentSource source, Action<ResultData<CurrentSource>> onResult);

		void GetVideoMode(Action<ResultData<VideoMode>> onResult);

		void SetVideoMode(VideoMode videoMode, Action<ResultData<VideoMode>> onResult);

		void GetVideoPolicy(Action<ResultData<VideoConditions>> onResult);

		void SetVideoPolicy(VideoConditions conditions, Action<ResultData<VideoConditions>> onResult);

		/// <summary>
		/// Zoom and south mode travel as bare integers, not model objects.
		/// </summary>
		void GetVideoZoom(Action<ResultData<int>> onResult);

		void SetVideoZoom(int status, Action<ResultData<int>> onResult);

		void SetVideoSouthMode(int switchType, Action<ResultData<int>> onResult);

		/// <summary>
		/// Read counterpart of SetVideoSouthMode, awaited instead of called back.
		/// </summary>
		Task<ResultData<int>> GetVideoSouthModeAsync();
	}
}
