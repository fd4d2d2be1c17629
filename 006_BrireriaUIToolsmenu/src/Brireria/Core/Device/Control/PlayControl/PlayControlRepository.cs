/*
 * Maps each play-control operation to one fixed gateway path and a verb through BaseRepository's
 * SendGet, SendPut and SendPost, and hands the parsed result to the caller's callback. Each
 * instance is bound to the DeviceModel given to its constructor. Reads use GET and changes use
 * PUT, while the receive card query uses POST so that its body can list the positions to query.
 * The firmware version read is the odd one out: it returns an awaitable Task through
 * GatewayProtocol directly instead of taking a callback.
 */
using brireria.Core.Device.Control.PlayControl.Model;
using brireria.Core.Device.Model.Auth;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;
using brireria.Core.Device.Protocol;

namespace brireria.Core.Device.Control.PlayControl
{
	/// <summary>
	/// 播放控制：节目播放/暂停/恢复、音量、多屏拼接，以及存储、内存、接收卡、版本信息，设备重启
	/// </summary>
	public class PlayControlRepository : BaseRepository
	{
		/// <summary>
		/// The play action name is appended to this path, which is why it ends with a slash; action
		/// start gives /terminal/core/v1/play/start.
		/// </summary>
		private const string PlayPath = "/terminal/core/v1/play/";
		private const string VolumePath = "/terminal/core/v1/screen/volume";
		private const string AutoSplicePath = "/terminal/core/v1/screen/autosplice";
		private const string ReceiveCardPath = "/terminal/core/v1/screen/receivecard/info";
		private const string StoragePath = "/terminal/core/v1/storage/info";
		private const string MemoryPath = "/terminal/core/v1/memory/info";
		private const string VersionPath = "/terminal/core/v1/version";
		private const string RebootPath = "/terminal/core/v1/reboot";

		public PlayControlRepository(DeviceModel deviceModel) : base(deviceModel)
		{
		}

		/// <summary>
		/// action 为 start、pause 或 resume
		/// </summary>
		public void Play(string action, string identifier, Action<ResultData<object>> onResult) => SendPut(PlayPath + action, new { identifier }, onResult);

		public void GetVolume(Action<ResultData<VolumeValue>> onResult) => SendGet(VolumePath, onResult);

		/// <summary>
		/// The int ratio is put into the float Ratio, and the PUT body is that VolumeValue.
		/// </summary>
		public void SetVolume(int ratio, Action<ResultData<VolumeValue>> onResult) => SendPut(VolumePath, new VolumeValue { Ratio = ratio }, onResult);

		public void GetAutoSpliceInfo(Action<ResultData<AutoSpliceManageInfo>> onResult) => SendGet(AutoSplicePath, onResult);

		public void SetAutoSpliceInfo(AutoSpliceManageInfo info, Action<ResultData<AutoSpliceManageInfo>> onResult) => SendPut(AutoSplicePath, info, onResult);

		public void GetReceiveCardInfo(ReceiveCardGetInfo info, Action<ResultData<ReceiveCardGetInfo>> onResult) => SendPost(ReceiveCardPath, info, onResult);

		public void GetStorageInfo(Action<ResultData<StorageJson>> onResult) => SendGet(StoragePath, onResult);

		public void GetMemoryInfo(Action<ResultData<MemoryInfo>> onResult) => SendGet(MemoryPath, onResult);

		/// <summary>
		/// 重启设备
		/// </summary>
		public void Reboot(Action<ResultData<object>> onResult) => SendPut(RebootPath, new { }, onResult);

		/// <summary>
		/// Awaitable instead of callback-based, and it passes the stored DeviceModel to
		/// GatewayProtocol itself.
		/// </summary>
		public Task<ResultData<FirmwareVersionInfo>> GetFirmwareVersionInfoAsync() => GatewayProtocol.Instance.GetTask<FirmwareVersionInfo>(DeviceModel, VersionPath);
	}
}
