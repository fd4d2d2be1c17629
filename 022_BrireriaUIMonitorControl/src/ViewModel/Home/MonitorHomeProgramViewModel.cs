/*
 * Serves the monitor home page's program list. It holds the devices on offer (one device, or a
 * group from the device tree), the selected device, and a paged list of that device's programs
 * fetched through DeviceProgramService. Most refreshes pass through a 300 ms debouncer into
 * UpdateDeviceProgramList, and the _isLoading flag turns away any load that starts while another
 * is running. Message-center handlers, subscribed in OnLoaded and removed in OnUnLoad, either
 * reload the list or patch StatusCode in place when device selection, play status, program count
 * or USB mount state changes. Clicking a program sends play, pause or resume through
 * PlayControlService and sets StatusCode only when the reply reports success.
 */
using Base.MessageCenter;
using Brireria.Base.Log;
using Brireria.Base.TrackingPoint.Models.Enums;
using Brireria.Base.Utils.Helper;
using Brireria.Base.Utils.Models;
using Brireria.Bll.Device.Control;
using Brireria.Bll.Model.Device;
using Brireria.Bll.Program;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;
using Brireria.Core.Device.Program.Model;
using Brireria.Core.Device.WebSocketChannel.Model.Program;
using Brireria.Core.Program.Model.Data;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.View;
using Brireria.UI.MonitorControl.Helper;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.Practices.Composite;
using Microsoft.Practices.Composite.Presentation.Commands;

namespace Brireria.UI.MonitorControl.ViewModel.Home
{
    /// <summary>
    /// 主界面 节目
    /// </summary>
    public class MonitorHomeProgramViewModel : AbsSettingViewModel
    {
        /// <summary>
        /// One request object is reused for every load. Its Page is advanced by load-more and
        /// rolled back on failure, so the page position carries over between calls.
        /// </summary>
        private readonly GetDeviceProgramRequest _getDeviceProgramRequest = new GetDeviceProgramRequest();

        /// <summary>
        /// This is only the starting text. UpdateDeviceProgramList replaces it with a "select a
        /// screen", offline or logged-out tip depending on the device state.
        /// </summary>
        private string _noDataTips = ResourceDictionaryManager.GetResource("Program_NoneText");
        private bool _hasMoreData;
        private bool _isLoadingMore;

        private ObservableCollection<TreeDeviceItemModel>
            _deviceList = new ObservableCollection<TreeDeviceItemModel>();

        /// <summary>
        /// Holds the search text of the last load that returned data. OnSearchAction compares
        /// against it to skip a search that would repeat the same query.
        /// </summary>
        private string _lastSearchText = string.Empty;
        private string _searchText = string.Empty;
        /// <summary>
        /// Serial of the selected device. Event handlers use it to ignore messages about other
        /// devices, and OnUpdateTreeDeviceModelList uses it to pick the same device again after the
        /// group list is replaced.
        /// </summary>
        private string _selectedDeviceSn = string.Empty;


        public bool HasMoreData
        {
            get => _hasMoreData;
            set => SetProperty(ref _hasMoreData, value);
        }

        public bool IsLoadingMore
        {
            get => _isLoadingMore;
            set => SetProperty(ref _isLoadingMore, value);
        }

        public string NoDataTips
        {
            get => _noDataTips;
            set => SetProperty(ref _noDataTips, value);
        }

        public ObservableCollection<TreeDeviceItemModel> DeviceList
        {
            get => _deviceList;
            set => SetProperty(ref _deviceList, value);
        }

        public string SearchText
        {
            get => _searchText;
            set => SetProperty(ref _searchText, value);
        }

        private bool _isLoading;

        private TreeDeviceItemModel? _selectDeviceModel;

        public TreeDeviceItemModel? SelectDeviceModel
        {
            get => _selectDeviceModel;
            set
            {
                // A reload starts only when SetProperty reports a real change. The serial is
                // synced on every set, and setting null clears it to empty, which makes the next
                // group refresh fall back to the first device.
                if (SetProperty(ref _selectDeviceModel, value))
                    InitDeviceProgramList(_selectDeviceModel);

                _selectedDeviceSn = _selectDeviceModel?.SN ?? string.Empty;
            }
        }

        /// <summary>
        /// In this file it moves between Normal, Loading (a fresh load is running) and Network (the
        /// first page failed to load).
        /// </summary>
        private LoadType _loadType = LoadType.Normal;
        private bool _isSelectedGroup;
        /// <summary>
        /// Set just before a user-triggered play, pause or resume so that the next play-status
        /// event is ignored; that handler clears it again.
        /// </summary>
        private bool _clickChangePlayStatus;

        /// <summary>
        /// 上次拉取节目列表是否成功
        /// </summary>
        private bool _isUpdateDeviceProgramListSuccess;

        private ObservableCollection<PlayListData> _programList = new ObservableCollection<PlayListData>();

        public Brireria.UI.Common.View.LoadType LoadType
        {
            get => _loadType;
            set => SetProperty(ref _loadType, value);
        }

        public ObservableCollection<PlayListData> ProgramList
        {
            get => _programList;
            set => SetProperty(ref _programList, value);
        }

        public bool IsSelectedGroup
        {
            get => _isSelectedGroup;
            set => SetProperty(ref _isSelectedGroup, value);
        }

        /// <summary>
        /// The getter builds a new command on every read. The command can always execute and simply
        /// reloads the currently selected device.
        /// </summary>
        public ICommand ReadBackCommand => new DelegateCommand<object>(
            applay => { OnReadBackAction(applay); }, _ => true);

        private void OnReadBackAction(object? obj)
        {
            InitDeviceProgramList(SelectDeviceModel);
        }

        public override void OnLoaded()
        {
            base.OnLoaded();
            NLogHelper.LogInfo(LogModuleType.MonitorControlPerf,
                $"[PerfTiming] MonitorHomeProgramVM.OnLoaded vmHash={GetHashCode()}");
            // Each Subscribe here needs a matching Unsubscribe in OnUnLoad with the same handler,
            // or the view model keeps receiving messages after it is unloaded.
            MessageCenter.Instance.Subscribe("ScreenShotSelectDevice", OnDeviceChangeAction);
            MessageCenter.Instance.Subscribe("DEVICE_PLAY_STATUS_CHANGED",
                OnDevicePlayStatusChangedAction);
            MessageCenter.Instance.Subscribe("DEVICE_PLAY_Count_CHANGED",
                OnDeviceProgramListChangedAction);
            MessageCenter.Instance.Subscribe("DEVICE_UDISK_MOUNT_STATUS_CHANGED",
                OnUdiskMountStatusChangedAction);
        }

        public override void OnUnLoad()
        {
            base.OnUnLoad();
            NLogHelper.LogInfo(LogModuleType.MonitorControlPerf,
                $"[PerfTiming] MonitorHomeProgramVM.OnUnLoad vmHash={GetHashCode()}");
            MessageCenter.Instance.Unsubscribe("ScreenShotSelectDevice", OnDeviceChangeAction);
            MessageCenter.Instance.Unsubscribe("DEVICE_PLAY_STATUS_CHANGED",
                OnDevicePlayStatusChangedAction);
            MessageCenter.Instance.Unsubscribe("DEVICE_PLAY_Count_CHANGED",
                OnDeviceProgramListChangedAction);
            MessageCenter.Instance.Unsubscribe("DEVICE_UDISK_MOUNT_STATUS_CHANGED",
                OnUdiskMountStatusChangedAction);
        }

        private void OnUdiskMountStatusChangedAction(object sender, MessageEventArgs e)
        {
            // The payload has to be a serial string that matches the selected device. Anything
            // else is ignored.
            if (e.Data is not string sn || sn != _selectedDeviceSn)
            {
                return;
            }

            // The list reloads only if it already shows source 4 entries, the USB plug-and-play
            // items the log refers to, because only those are affected by a mount change.
            if (ProgramList.Any(x => x.DeviceProgramSource == 4))
            {
                NLogHelper.LogInfo(LogModuleType.UsbMonitor,
                    $"{sn} OnUdiskMountStatusChangedAction found usb plug-and-play item, refresh list vmHash={GetHashCode()}");
                InitDeviceProgramList(SelectDeviceModel);
            }
        }

        private void OnDeviceProgramListChangedAction(object sender, MessageEventArgs e)
        {
            // Two payload shapes are handled. A list of solution data removes entries by
            // identifier locally, with no request to the device. A device model for the selected
            // device triggers a full reload. The ToList snapshot lets Remove run without changing
            // the collection while it is being enumerated.
            if (e.Data is List<brireria.Core.Device.Model.Publish.SolutionData> playDataList)
            {
              
                var identifiersToRemove = playDataList.Select(s => s.identifier).ToHashSet();
                foreach (var item in ProgramList.Where(x => identifiersToRemove.Contains(x.Identifier)).ToList())
                    ProgramList.Remove(item);
            }
            else if (e.Data is brireria.Core.Device.Model.Device.DeviceModel deviceModel &&
                     deviceModel.Sn == _selectedDeviceSn)
            {
                InitDeviceProgramList(SelectDeviceModel);
            }
        }

        private void OnDevicePlayStatusChangedAction(object sender, MessageEventArgs e)
        {
            if (e.Data is WSPlayEvent playData)
            {
                // Events for other devices are skipped, and so is the first event after a click
                // (see _clickChangePlayStatus).
                if (playData.Sn == SelectDeviceModel?.SN && !_clickChangePlayStatus)
                {
                    // If no entry matches, a reload is attempted only when the name is not
                    // ambiguous among USB entries and the last fresh load succeeded. A fresh load
                    // resets that flag at its start, so events arriving while a reload runs, or
                    // after a failed one, do not start further reloads.
                    var playListData = TryFindProgramForPlayEvent(playData);
                    if (playListData == null)
                    {
                        if (IsAmbiguousUsbProgramName(playData))
                        {
                            NLogHelper.LogWarn(LogModuleType.UsbMonitor,
                                $"{playData.Sn} OnDevicePlayStatusChangedAction ambiguous usb program name={playData.Name}, skip InitDeviceProgramList type={playData.Type} programListCount={ProgramList.Count}");
                        }
                        else if (_isUpdateDeviceProgramListSuccess)
                        {
                            NLogHelper.LogInfo(LogModuleType.UsbMonitor,
                                $"{playData.Sn} OnDevicePlayStatusChangedAction playListData null, will InitDeviceProgramList playType={playData.PlayType} id={playData.Id} programListCount={ProgramList.Count} vmHash={GetHashCode()}");
                            InitDeviceProgramList(SelectDeviceModel);
                        }
                        else
                        {
                            NLogHelper.LogInfo(LogModuleType.UsbMonitor,
                                $"{playData.Sn} OnDevicePlayStatusChangedAction playListData null, skip Init (updateSuccess=false) playType={playData.PlayType} id={playData.Id} identifier={playData.Identifier} programListCount={ProgramList.Count} vmHash={GetHashCode()}");
                        }
                    }
                    else
                    {
                        // Maps the event's PlayType onto the list's status codes: 0, 1 and 3
                        // become 1 (playing), 4 becomes 2 (paused), and anything else becomes 0.
                        // For example, PlayType 2 yields 0, which the stop log below records.
                        var statusCode = 0;
                        switch (playData.PlayType)
                        {
                            case 0:
                            case 1:
                            case 3:
                                statusCode = 1;
                                break;
                            case 4:
                                statusCode = 2;
                                break;
                            default:
                                statusCode = 0;
                                break;
                        }

                        // Any entry marked as playing is cleared first, so at most one entry shows
                        // 1 afterwards. The matched entry then receives its new code even if it
                        // had just been cleared.
                        foreach (var program in ProgramList.Where(x => x.StatusCode == 1))
                            program.StatusCode = 0;

                        playListData.StatusCode = statusCode;
                        if (playData.PlayType == 2)
                        {
                            NLogHelper.LogInfo(LogModuleType.UsbMonitor,
                                $"{playData.Sn} OnDevicePlayStatusChangedAction found playListData, stop => set StatusCode={statusCode} uuid={playListData.Uuid} identifier={playData.Identifier}");
                        }

                        // The entry takes the identifier the device reported, so later identifier
                        // lookups and play commands use the device's current value.
                        if (!string.IsNullOrEmpty(playData.Identifier) && playListData.Identifier != playData.Identifier)
                        {
                            playListData.Identifier = playData.Identifier;
                        }
                    }
                }
            }

            // This runs for every event, including ones for other devices or with other payloads.
            // A click therefore suppresses exactly the next event received, whichever it is.
            if (_clickChangePlayStatus) _clickChangePlayStatus = false;
        }

        /// <summary>
        /// GD 等应用下发与列表里 Uuid 可能不一致，需要按 identifier、U 盘同名唯一等方式兜底。
        /// </summary>
        private PlayListData? TryFindProgramForPlayEvent(WSPlayEvent playEvent)
        {
            // Matching is tried in order: Uuid against the event Id, then an ordinal identifier
            // match, then a name that matches exactly one source 4 entry. For example, if two USB
            // entries are both named "A", this returns null and IsAmbiguousUsbProgramName returns
            // true.
            var byId = ProgramList.FirstOrDefault(x => x.Uuid == playEvent.Id);
            if (byId != null)
                return byId;

            if (!string.IsNullOrEmpty(playEvent.Identifier))
            {
                var byIdentifier = ProgramList.FirstOrDefault(x =>
                    string.Equals(x.Identifier, playEvent.Identifier, StringComparison.Ordinal));
                if (byIdentifier != null)
                    return byIdentifier;
            }

            // 只匹配在列表内唯一且类型为 U 盘的同名节目
            if (!string.IsNullOrEmpty(playEvent.Name) && playEvent.Type == 4)
            {
                var usbMatches = ProgramList.Where(x =>
                    x.DeviceProgramSource == 4 &&
                    string.Equals(x.Name, playEvent.Name, StringComparison.Ordinal)).ToList();
                if (usbMatches.Count == 1)
                    return usbMatches[0];
            }

            return null;
        }

        private bool IsAmbiguousUsbProgramName(WSPlayEvent playEvent)
        {
            // Returns true only for type 4 events with a non-empty name shared by more than one
            // source 4 entry, which is the case where the name step of TryFindProgramForPlayEvent
            // declines to choose.
            if (string.IsNullOrEmpty(playEvent.Name) || playEvent.Type != 4)
                return false;

            return ProgramList.Count(x =>
                       x.DeviceProgramSource == 4 &&
                       string.Equals(x.Name, playEvent.Name, StringComparison.Ordinal)) > 1;
        }

        private void OnDeviceChangeAction(object sender, MessageEventArgs e)
        {
            // The serial is stored even if the device is not in DeviceList yet, so a later group
            // refresh can still select it.
            if (e.Data is string deviceSn)
            {
                _selectedDeviceSn = deviceSn;
                var deviceModel = DeviceList.FirstOrDefault(x => x.SN == _selectedDeviceSn);
                if (deviceModel != null) SelectDeviceModel = deviceModel;
            }
        }

        protected override void OnUpdateDeviceModel(DeviceModel? deviceModel)
        {
            base.OnUpdateDeviceModel(deviceModel);

            // Switches to single-device mode: the list is replaced by one item that wraps the
            // given device.
            IsSelectedGroup = false;
            DeviceList.Clear();
            if (deviceModel != null)
            {
                _selectedDeviceSn = deviceModel.Sn;
                CurrentDeviceModel = deviceModel;
                SelectDeviceModel = new TreeDeviceItemModel(deviceModel, 1);
                DeviceList.Add(SelectDeviceModel);
            }
            else
            {
                // Setting null starts a load only if the selection changed, so the explicit call
                // makes sure the "select a screen" tip appears even when nothing was selected
                // before. When both calls happen, they go through the same debouncer.
                SelectDeviceModel = null;
                //节目锁屏显示 显示提示没有选中设备
                InitDeviceProgramList(SelectDeviceModel);
            }
        }

        public override void OnUpdateTreeDeviceModelList(List<TreeDeviceItemModel>? treeDeviceModelList)
        {
            base.OnUpdateTreeDeviceModelList(treeDeviceModelList);

            // Switches to group mode. A non-null list replaces the collection instance, and a null
            // list only empties the current one.
            IsSelectedGroup = true;
            if (treeDeviceModelList != null)
                DeviceList = new ObservableCollection<TreeDeviceItemModel>(treeDeviceModelList);
            else
                DeviceList.Clear();

            RaisePropertyChanged(nameof(DeviceList));
            // The previous serial is matched first. If that serial is empty, the first device is
            // chosen. If the serial is set but not found, the selection becomes null.
            SelectDeviceModel = !string.IsNullOrEmpty(_selectedDeviceSn)
                ? DeviceList.FirstOrDefault(x => x.SN == _selectedDeviceSn)
                : DeviceList.FirstOrDefault();

            // When the selection was already null, the setter sees no change and starts no load,
            // so the empty-state load is requested here.
            if (SelectDeviceModel == null) InitDeviceProgramList(null);
        }

        /// <summary>
        /// Every non-paged refresh in this class goes through this instance, which is constructed
        /// with a 300 ms interval.
        /// </summary>
        private ActionDebouncer<TreeDeviceItemModel?> _deviceProgramListDebouncer =
            new(TimeSpan.FromMilliseconds(300));

        private void InitDeviceProgramList(TreeDeviceItemModel? deviceModel)
        {
            _deviceProgramListDebouncer.Debounce((device, result) =>
            {
                // FromCurrentSynchronizationContext captures the context of the thread running
                // this lambda, and it throws if that thread has none. ContinueWith without options
                // calls result() whether the update finished, faulted or was skipped.
                UpdateDeviceProgramList(device, false).ContinueWith(_ => result(),
                    TaskScheduler.FromCurrentSynchronizationContext());
            }, deviceModel, false);
        }

        private async Task UpdateDeviceProgramList(TreeDeviceItemModel? treeDeviceModel, bool isLoadMore)
        {
            NLogHelper.LogInfo("开始UpdateDeviceProgramList");
            // A call made while another load is running returns at once, so that request is
            // dropped, not queued.
            if (_isLoading) return;
            _isLoading = true;

            try
            {
                // With no device, only the tip and the paging state change and no request is sent.
                if (treeDeviceModel == null)
                {
                    NoDataTips = ResourceDictionaryManager.GetResource("BatchPublish_PleaseSelectScreen");
                    HasMoreData = false;
                    LoadType = Brireria.UI.Common.View.LoadType.Normal;
                    RaisePropertyChanged(nameof(ProgramList));
                    return;
                }

                // A fresh load clears the list and the success flag and shows the loading state. A
                // load-more keeps the existing items and appends to them.
                if (!isLoadMore)
                {
                    LoadType = Brireria.UI.Common.View.LoadType.Loading;
                    ProgramList.Clear();
                    _isUpdateDeviceProgramListSuccess = false;
                    IsLoadingMore = false;
                }
                else
                {
                    IsLoadingMore = true;
                }

                // Devices that are not online send no request. Offline gets its own tip and every
                // other status gets the logged-out tip. The Loading state set above is put back to
                // Normal.
                if (treeDeviceModel.Status != DeviceStatus.Online)
                {
                    NoDataTips = treeDeviceModel.Status == DeviceStatus.Offline
                        ? ResourceDictionaryManager.GetResource("ScreenShotText_Offline")
                        : ResourceDictionaryManager.GetResource("ScreenShotText_LogOut");

                    HasMoreData = false;
                    _loadType = Brireria.UI.Common.View.LoadType.Normal;
                    RaisePropertyChanged(nameof(ProgramList));
                    RaisePropertyChanged(nameof(LoadType));
                    return;
                }

                NoDataTips = ResourceDictionaryManager.GetResource("Program_NoneText");

                // A null result means the request failed or returned no programInfos.
                DevicePlayListData? data = await LoadDeviceProgram(treeDeviceModel, isLoadMore);
                // Only a failed first page shows the network-error state. A failed load-more keeps
                // the items already shown and reaches the else branch.
                if (!isLoadMore && data == null)
                {
                    LoadType = Brireria.UI.Common.View.LoadType.Network;
                }
                else
                {
                    if (data != null)
                    {
                        _lastSearchText = SearchText;

                        // A full page is taken to mean more pages may exist. The count is taken
                        // before built-in programs are filtered out. Example: with PageSize null
                        // the limit is 20, so 20 items gives true and 7 gives false.
                        HasMoreData = (data.programInfos?.Count ?? 0) >= (_getDeviceProgramRequest.PageSize ?? 20);

                        // Built-in programs are left out. Duration is divided by 1000 before
                        // formatting. Missing base info, a duration of zero or less, or a
                        // formatted value of "00:00" all display "---". The program type comes
                        // from SelectDeviceModel, not from the treeDeviceModel parameter.
                        var programs = (data.programInfos ?? new List<ProgramInfo>())
                            .Where(x => x.programType != DeviceProgramType.Builtin)
                            .Select(x => new PlayListData
                            {
                                Uuid = x.id ?? "",
                                Identifier = x.identifier ?? "",
                                Duration = x.programBaseInfo is { duration: > 0 }
                                    ? FormatSeconds.FormatSecondsConvert(x.programBaseInfo.duration / 1000) == "00:00"
                                        ? "---"
                                        : FormatSeconds.FormatSecondsConvert(x.programBaseInfo.duration / 1000)
                                    : "---",
                                ProgramType = SelectDeviceModel?.DeviceModel?.IsJtDevice() == true
                                    ? ProgramType.Jt
                                    : ProgramType.Normal,
                                Name = x.name ?? "",
                                StatusCode = x.statusCode,
                                DeviceProgramSource = x.source,
                                IsSchedule = x.programType == DeviceProgramType.Schedule,
                                Thumbpath = x.thumbnailUrl ?? "",
                            });
                        ProgramList.AddRange(programs);
                    }

                    RaisePropertyChanged(nameof(ProgramList));
                    LoadType = Brireria.UI.Common.View.LoadType.Normal;
                    // This branch also runs after a load-more that returned nothing, and the flag
                    // is then left true.
                    if (!_isUpdateDeviceProgramListSuccess) _isUpdateDeviceProgramListSuccess = true;
                }
            }
            finally
            {
                // The finally block clears the guard even when an exception is thrown, so later
                // loads are not blocked for good.
                _isLoading = false;
                if (isLoadMore) IsLoadingMore = false;

                NLogHelper.LogInfo("结束UpdateDeviceProgramList");
            }
        }

        /// <summary>
        /// Wraps the callback-based service in a Task through TaskCompletionSource. The Task
        /// completes only when the service invokes the callback.
        /// </summary>
        private Task<DevicePlayListData?> LoadDeviceProgram(TreeDeviceItemModel? treeDeviceModel, bool isLoadMore)
        {
            if (treeDeviceModel == null) return Task.FromResult<DevicePlayListData?>(null);

            var tcs = new TaskCompletionSource<DevicePlayListData?>();
            // The service is a shared singleton, so the device has to be set before each request
            // is issued.
            NormalSingleton<DeviceProgramService>.Instance.SetDeviceModel(treeDeviceModel.DeviceModel);
            // A fresh load asks for page 1, and a load-more asks for the previous page plus one.
            // Math.Max keeps the page at 1 or higher. Example: on page 3, load-more requests 4.
            _getDeviceProgramRequest.Page = Math.Max(1,
                !isLoadMore ? 1 : (_getDeviceProgramRequest.Page ?? 1) + 1);
            _getDeviceProgramRequest.CompleteKeyword = SearchText;
            NormalSingleton<DeviceProgramService>.Instance.GetDeviceProgramList(result =>
            {
                // Success requires both IsSuccess and non-null programInfos. Otherwise a failed
                // load-more steps Page back (from 4 to 3 in the example), and the Task yields
                // null.
                if (result.IsSuccess)
                {
                    if (result.Data?.programInfos != null)
                    {
                        tcs.SetResult(result.Data);
                        return;
                    }
                }

                if (isLoadMore) _getDeviceProgramRequest.Page = _getDeviceProgramRequest.Page - 1;
                tcs.SetResult(null);
            }, GetDeviceProgramRequest.ToDictionary(_getDeviceProgramRequest));

            return tcs.Task;
        }

        /// <summary>
        /// 点击节目 播放/暂停/恢复
        /// </summary>
        public void OnProgramClick(PlayListData playListData)
        {
            // Source 4 entries cannot be played or paused by hand. The warning wording depends on
            // whether the entry is currently marked as playing.
            if (playListData.DeviceProgramSource == 4)
            {
                var msgResult = playListData.StatusCode == 1
                    ? ResourceDictionaryManager.GetResource("Program_usb_plugplay_no_manual_pause")
                    : ResourceDictionaryManager.GetResource("Program_usb_plugplay_no_manual_play");

                ResultBox.Instance.ShowResult(msgResult, ResultType.Warning);
                return;
            }

            // The flag is set before the command is sent. StatusCode 1 is paused, 2 is resumed,
            // and any other code starts playback.
            _clickChangePlayStatus = true;
            if (playListData.StatusCode == 1)
                PauseProgram(playListData);
            else if (playListData.StatusCode == 2)
                ResumeProgram(playListData);
            else
                PlayProgram(playListData);
        }

        /// <summary>
        /// 播放视频
        /// </summary>
        private void PlayProgram(PlayListData playListData)
        {
            // Without a selected device, nothing is sent and a play failure is shown.
            if (SelectDeviceModel == null)
            {
                NLogHelper.LogInfo("PlayProgram " + playListData.Name + " 节目未找到设备");
                ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Program_play_fail"),
                    ResultType.Failure);
                return;
            }

            PlayControlService.Instance.SetDeviceModel(SelectDeviceModel.DeviceModel);
            // A tracking event is recorded on success and failure alike. On success, every entry
            // with the same identifier is marked 1 and all others 0.
            PlayControlService.Instance.StartPlay(result =>
            {
                MonitorControlTrackingUtil.TrackDeviceAction(TerminalControlOperationType.PlayProgram,
                    SelectDeviceModel?.DeviceModel, result.IsSuccess, playListData.Identifier,
                    result.OriginalMessage ?? string.Empty);
                if (result.IsSuccess)
                    foreach (var program in ProgramList)
                        program.StatusCode = program.Identifier == playListData.Identifier
                            ? 1
                            : 0;
                else
                    ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Program_play_fail"),
                        ResultType.Failure);
            }, playListData.Identifier);
        }

        /// <summary>
        /// 恢复视频
        /// </summary>
        private void ResumeProgram(PlayListData playListData)
        {
            if (SelectDeviceModel == null)
            {
                NLogHelper.LogInfo("resumeProgram " + playListData.Name + " 节目未找到设备");
                ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Program_play_fail"),
                    ResultType.Failure);
                return;
            }

            PlayControlService.Instance.SetDeviceModel(SelectDeviceModel.DeviceModel);
            // A successful resume sets only this entry to 1 and leaves the other entries as they
            // were.
            PlayControlService.Instance.ResumePlay(result =>
            {
                MonitorControlTrackingUtil.TrackDeviceAction(
                    TerminalControlOperationType.ResumePlay,
                    SelectDeviceModel?.DeviceModel, result.IsSuccess, playListData.Identifier,
                    result.OriginalMessage ?? string.Empty);
                if (result.IsSuccess)
                    playListData.StatusCode = 1;
                else
                    ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Program_play_fail"),
                        ResultType.Failure);
            }, playListData.Identifier);
        }

        /// <summary>
        /// 暂停视频
        /// </summary>
        private void PauseProgram(PlayListData playListData)
        {
            if (SelectDeviceModel == null)
            {
                NLogHelper.LogInfo("PauseProgram " + playListData.Name + " 节目未找到设备");
                ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Program_pause_fail"),
                    ResultType.Failure);
                return;
            }

            PlayControlService.Instance.SetDeviceModel(SelectDeviceModel.DeviceModel);
            // A successful pause sets this entry to 2. Failure shows the pause-specific message.
            PlayControlService.Instance.PausePlay(result =>
            {
                MonitorControlTrackingUtil.TrackDeviceAction(TerminalControlOperationType.PausePlay,
                    SelectDeviceModel?.DeviceModel, result.IsSuccess, playListData.Identifier,
                    result.OriginalMessage ?? string.Empty);
                if (result.IsSuccess)
                    playListData.StatusCode = 2;
                else
                    ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Program_pause_fail"),
                        ResultType.Failure);
            }, playListData.Identifier);
        }

        /// <summary>
        /// 搜索节目
        /// </summary>
        public void OnSearchAction()
        {
            // _lastSearchText changes only when a load returns data, so after a failed search the
            // same text can be searched again.
            if (SearchText == _lastSearchText)
            {
                NLogHelper.LogInfo("OnSearchAction search text is not change");
                return;
            }

            InitDeviceProgramList(SelectDeviceModel);
        }

        /// <summary>
        /// 加载更多
        /// </summary>
        public void LoadMoreItems()
        {
            // Nothing happens when the last page was short or a load is running.
            if (!HasMoreData || _isLoading)
            {
                NLogHelper.LogInfo($"LoadMoreItems skipped: HasMoreData={HasMoreData}, IsLoading={_isLoading}");
                return;
            }

            // Load-more skips the debouncer, and the call is not awaited. LoadDeviceProgram
            // advances the page.
            UpdateDeviceProgramList(SelectDeviceModel, true);
        }
    }
}
