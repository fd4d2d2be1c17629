/*
 * Forwards playback, volume, storage, memory, firmware, receive-card and multi-screen splice
 * requests to the device last passed to SetDeviceModel. Each call goes through a fresh
 * PlayControlRepository, and results arrive by callback or task. It also holds pure splice helpers
 * that turn a device's splice info into a display mode and width limits, build the request to send
 * from page state and the last read-back, and decide whether the page differs from that read-back.
 * The single shared Instance means one current device for all callers.
 */
using brireria.Core.Device;
using brireria.Core.Device.Control.PlayControl;
using brireria.Core.Device.Control.PlayControl.Model;
using brireria.Core.Device.Model.Auth;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;
using brireria.Core.Device.Model.Publish;

namespace Brireria.Bll.Device.Control
{
    /// <summary>
    /// 播放控制相关的设备操作。作用于最近一次 SetDeviceModel 的设备；未设置时不请求也不回调。
    /// </summary>
    public class PlayControlService
    {
        public static PlayControlService Instance { get; } = new PlayControlService();

        private DeviceModel _deviceModel;

        private PlayControlService()
        {
        }

        public void SetDeviceModel(DeviceModel deviceModel)
        {
            _deviceModel = deviceModel;
        }

        public DeviceModel DeviceModel => _deviceModel;

        /// <summary>
        /// Built anew on each access, so a device change takes effect on the next call; with no
        /// device it is null, and the ?. calls below do nothing and never call onResult.
        /// </summary>
        private PlayControlRepository Repository => _deviceModel == null ? null : new PlayControlRepository(_deviceModel);

        /// <summary>
        /// 播放设备上标识为 identifier 的节目
        /// </summary>
        public void StartPlay(Action<ResultData<object>> onResult, string identifier) => Repository?.Play("start", identifier, onResult);

        /// <summary>
        /// Pause and resume send the same Play request as StartPlay, only with the action text
        /// pause or resume.
        /// </summary>
        public void PausePlay(Action<ResultData<object>> onResult, string identifier) => Repository?.Play("pause", identifier, onResult);

        public void ResumePlay(Action<ResultData<object>> onResult, string identifier) => Repository?.Play("resume", identifier, onResult);

        public void GetVolume(Action<ResultData<VolumeValue>> onResult) => Repository?.GetVolume(onResult);

        public void SetVolume(int ratio, Action<ResultData<VolumeValue>> onResult) => Repository?.SetVolume(ratio, onResult);

        public void GetStorageInfo(Action<ResultData<StorageJson>> onResult) => Repository?.GetStorageInfo(onResult);

        /// <summary>
        /// 重启设备
        /// </summary>
        public void Reboot(Action<ResultData<object>> onResult) => Repository?.Reboot(onResult);

        public void GetMemoryInfo(Action<ResultData<MemoryInfo>> onResult) => Repository?.GetMemoryInfo(onResult);

        public void GetReceiveCardInfo(ReceiveCardGetInfo info, Action<ResultData<ReceiveCardGetInfo>> onResult) => Repository?.GetReceiveCardInfo(info, onResult);

        /// <summary>
        /// 未设置设备时也会完成：错误码 -2001
        /// </summary>
        public Task<ResultData<FirmwareVersionInfo>> GetFirmwareVersionInfoAsync() =>
            Repository?.GetFirmwareVersionInfoAsync() ?? Task.FromResult(ResultData<FirmwareVersionInfo>.Error(-2001));

        public void GetAutoSpliceInfo(Action<ResultData<AutoSpliceManageInfo>> onResult) => Repository?.GetAutoSpliceInfo(onResult);

        /// <summary>
        /// 读取指定设备的多屏拼接设置，不改变当前设备
        /// </summary>
        public void GetAutoSpliceInfo(DeviceModel deviceModel, Action<ResultData<AutoSpliceManageInfo>> onResult) => new PlayControlRepository(deviceModel).GetAutoSpliceInfo(onResult);

        public void SetAutoSpliceInfo(AutoSpliceManageInfo info, Action<ResultData<AutoSpliceManageInfo>> onResult) => Repository?.SetAutoSpliceInfo(info, onResult);

        /// <summary>
        /// 旧协议设备不报告拼接模式
        /// </summary>
        public bool IsAutoSpliceLegacyProtocol(AutoSpliceManageInfo info) => info?.SpliceMode == null;

        /// <summary>
        /// 设备明确报告自己不是主设备
        /// </summary>
        public bool IsAutoSpliceSlaveDevice(AutoSpliceManageInfo info) => info?.IsMasterDevice == false;

        /// <summary>
        /// 0 关闭、1 自动、2 自适应；其他值按关闭
        /// </summary>
        public int NormalizeAutoSpliceMode(int? mode) => mode is 1 or 2 ? mode.Value : 0;

        /// <summary>
        /// 显示用的模式：旧协议开为 1（自动）关为 0，新协议为设备报告的模式；没有数据为 null
        /// </summary>
        public int? ResolveAutoSpliceDisplayMode(AutoSpliceManageInfo info)
        {
            if (info == null)
            {
                return null;
            }

            // E.g. legacy info with Enable true gives 1; new-protocol info with SpliceMode 2 gives
            // 2 whatever Enable says.
            return IsAutoSpliceLegacyProtocol(info) ? (info.Enable ? 1 : 0) : info.SpliceMode;
        }

        /// <summary>
        /// 拼接总宽度的上下限；设备未报告（或报告非正数）时为 64 与 4096
        /// </summary>
        public (int MinWidth, int MaxWidth) ResolveAutoSpliceWidthLimits(AutoSpliceManageInfo info)
        {
            var config = info?.Info?.SpliceHdmiConfig?.AutospliceHdmiConfig;
            // A lifted comparison with null is false, so a missing limit takes the default:
            // MinWidth null and MaxWidth 3840 give (64, 3840).
            return (config?.MinWidth > 0 ? config.MinWidth.Value : 64, config?.MaxWidth > 0 ? config.MaxWidth.Value : 4096);
        }

        /// <summary>
        /// 由页面取值生成下发的设置。旧协议下发开关；新协议下发模式，开关随模式（非关闭即开）。
        /// 按数量（Mode 0）时总宽度为 屏数（1..MaxAmount）× 屏宽，按宽度时为页面宽度；总宽度再限制在上下限内（下限优先）。
        /// 设备报告的限制（SpliceHdmiConfig）从上次的设置原样带回；主从标识不下发。
        /// </summary>
        public AutoSpliceManageInfo BuildAutoSpliceSetRequest(AutoSpliceManageInfo last, AutoSpliceUiState state)
        {
            // A non-positive screen width counts as 1, so neither the product here nor the
            // division in IsAutoSpliceDirty works with zero.
            int screenWidth = state.ScreenWidth <= 0 ? 1 : state.ScreenWidth;
            // E.g. Amount 9 with MaxAmount 4 gives 4; Amount 0 gives 1, and 1 also wins when
            // MaxAmount is below 1.
            int amount = Math.Max(1, Math.Min(state.Amount, state.MaxAmount));
            // E.g. Mode 0 with 3 screens of 1920 gives 5760; any other Mode takes the entered
            // Width.
            int totalLength = state.Mode == 0 ? amount * screenWidth : state.Width;
            // E.g. with limits 64 and 4096, a total of 5760 becomes 4096 and 30 becomes 64; if the
            // minimum exceeds the maximum, a total below the minimum still ends at the minimum.
            totalLength = totalLength < state.MinScreenWidth ? state.MinScreenWidth : Math.Min(totalLength, state.MaxScreenWidth);
            // A null or unknown selection normalizes to 0, which on new-protocol devices also
            // sends Enable as false.
            int mode = NormalizeAutoSpliceMode(state.SelectedSpliceMode);
            return new AutoSpliceManageInfo
            {
                Enable = state.IsLegacy ? state.Enable : mode != 0,
                SpliceMode = state.IsLegacy ? null : mode,
                Info = new AutoSpliceManageInfo.AutoSpliceInfo
                {
                    Direction = state.Direction,
                    Mode = state.Mode,
                    TotalLength = totalLength,
                    SpliceHdmiConfig = last?.Info?.SpliceHdmiConfig
                }
            };
        }

        /// <summary>
        /// 页面取值与上次回读（或下发成功）的设置是否不同；没有上次的设置时算作不同。
        /// 按数量时比较屏数，因为回读的总宽度不一定是屏宽的整数倍
        /// </summary>
        public bool IsAutoSpliceDirty(AutoSpliceManageInfo last, AutoSpliceUiState state)
        {
            if (last?.Info == null)
            {
                return true;
            }

            // The comparison goes through the same builder as a real send, so clamping and
            // normalization apply before comparing.
            var request = BuildAutoSpliceSetRequest(last, state);
            int screenWidth = state.ScreenWidth <= 0 ? 1 : state.ScreenWidth;
            // E.g. with screen width 1920, a read-back total of 5800 and a request of 5760 both
            // divide to 3, so no change is reported.
            bool lengthChanged = state.Mode == 0
                ? request.Info.TotalLength / screenWidth != last.Info.TotalLength / screenWidth
                : request.Info.TotalLength != last.Info.TotalLength;
            return request.Enable != last.Enable
                   || request.SpliceMode != last.SpliceMode
                   || request.Info.Direction != last.Info.Direction
                   || request.Info.Mode != last.Info.Mode
                   || lengthChanged;
        }

        /// <summary>
        /// 把本地文件上传到设备的 remotePath（目录加文件名）
        /// </summary>
        public void SetFile(string localPath, string remotePath, Action<ResultData<GatewayFilePath>> onResult)
        {
            if (_deviceModel == null)
            {
                return;
            }

            // Upload goes through the screen-control repository, not PlayControlRepository.
            new DeviceControlRepositories(_deviceModel).ScreenControlRepository.UploadFile(localPath, remotePath, onResult);
        }
    }
}
