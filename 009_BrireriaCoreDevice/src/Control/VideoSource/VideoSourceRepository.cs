/*
 * Implements each video-source operation as one call to the device gateway under a shared path
 * prefix. Reads go through SendGet and writes through SendPut from the base repository, and each
 * hands the reply to the caller's callback. The south-mode read is the exception: it calls the
 * gateway protocol singleton directly and returns a Task. The class adds no state beyond the
 * device passed to the base constructor and the prefix constant.
 */
using brireria.Core.Device.Control.VideoSource.Model;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;
using brireria.Core.Device.Protocol;

namespace brireria.Core.Device.Control.VideoSource
{
	/// <summary>
	/// 缩放、自适应模式的正文与回应为 JSON 整数
	/// </summary>
	public class VideoSourceRepository : BaseRepository, IVideoSourceRepository
	{
		/// <summary>
		/// Every endpoint appends to this; for example "/zoom" gives
		/// "/terminal/core/v1/video/zoom".
		/// </summary>
		private const string Prefix = "/terminal/core/v1/video";

		public VideoSourceRepository(DeviceModel deviceModel) : base(deviceModel)
		{
		}

		public void GetSupportedResolution(Action<ResultData<SupportedResolutionData>> onResult) => SendGet(Prefix + "/resolution/supported", onResult);

		public void GetResolution(Action<ResultData<ResulutionData>> onResult) => SendGet(Prefix + "/resolution", onResult);

		/// <summary>
		/// The read and write of the current resolution share one path, and only the HTTP method
		/// tells them apart.
		/// </summary>
		public void SetResolution(ResulutionData resolutionData, Action<ResultData<ResulutionData>> onResult) => SendPut(Prefix + "/resolution", resolutionData, onResult);

		public void SetCustomResolution(CustomResolution resolutionData, Action<ResultData<CustomResolution>> onResult) => SendPut(Prefix + "/resolution/custom", resolutionData, onResult);

		public void SetRecCustomResolution(RecCustomResolution resolutionData, Action<ResultData<RecCustomResolution>> onResult) => SendPut(Prefix + "/resolution/custom/rec", resolutionData, onResult);

		public void GetEDIDConfig(Action<ResultData<EDIDConfig>> onResult) => SendGet(Prefix + "/edid", onResult);

		public void SetEDIDConfig(EDIDConfig model, Action<ResultData<EDIDConfig>> onResult) => SendPut(Prefix + "/edid", model, onResult);

		public void GetHDMIConfig(Action<ResultData<VideoSourceConfigData>> onResult) => SendGet(Prefix + "/hdmi", onResult);

		public void SetHDMIConfig(VideoSourceConfigData config, Action<ResultData<VideoSourceConfigData>> onResult) => SendPut(Prefix + "/hdmi", config, onResult);

		public void GetALLVideoSourceInfo(Action<ResultData<AllVideoSourceInfo>> onResult) => SendGet(Prefix + "/source/all", onResult);

		/// <summary>
		/// The switch target is written to the current-source path, not to the all-sources path
		/// read above.
		/// </summary>
		public void SwitchSource(CurrentSource source, Action<ResultData<CurrentSource>> onResult) => SendPut(Prefix + "/source/current", source, onResult);

		public void GetVideoMode(Action<ResultData<VideoMode>> onResult) => SendGet(Prefix + "/mode", onResult);

		public void SetVideoMode(VideoMode videoMode, Action<ResultData<VideoMode>> onResult) => SendPut(Prefix + "/mode", videoMode, onResult);

		public void GetVideoPolicy(Action<ResultData<VideoConditions>> onResult) => SendGet(Prefix + "/policy", onResult);

		public void SetVideoPolicy(VideoConditions conditions, Action<ResultData<VideoConditions>> onResult) => SendPut(Prefix + "/policy", conditions, onResult);

		public void GetVideoZoom(Action<ResultData<int>> onResult) => SendGet(Prefix + "/zoom", onResult);

		public void SetVideoZoom(int status, Action<ResultData<int>> onResult) => SendPut(Prefix + "/zoom", status, onResult);

		public void SetVideoSouthMode(int switchType, Action<ResultData<int>> onResult) => SendPut(Prefix + "/southmode", switchType, onResult);

		/// <summary>
		/// Reads the same path that SetVideoSouthMode writes, but awaits GetTask&lt;int&gt; on the
		/// gateway protocol instead of using a callback.
		/// </summary>
		public Task<ResultData<int>> GetVideoSouthModeAsync() => GatewayProtocol.Instance.GetTask<int>(DeviceModel, Prefix + "/southmode");
	}
}
