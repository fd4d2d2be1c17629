/*
 * Backs the play-management panel for one device: a program list with type filters, search, play,
 * delete and clear actions, a storage-capacity summary, and a second tab that hands loading and
 * applying to commands supplied from outside. Device changes arrive through OnUpdateDeviceModel,
 * which sets up the filter tabs, binds the device to the PlayControlService and
 * DeviceProgramService singletons (PartialUpdateService on the other tab), then refreshes storage
 * and the list. List and count requests answer through service callbacks, and their results are
 * moved to the UI dispatcher before DeviceProgram is touched. The four type check flags exclude
 * each other and, together with the four count properties, drive ProgramListTitle. Row play states
 * are also updated from DEVICE_PLAY_STATUS_CHANGED messages, subscribed in OnLoaded and dropped in
 * OnUnLoad.
 */
using Brireria.Bll.Device.Control;
using Brireria.Bll.JTTraffic;
using Brireria.Bll.Program;
using brireria.Core.Device.Control.PlayControl.Model;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;
using brireria.Core.Device.Model.Publish;
using Brireria.Core.Device.Program.Model;
using Brireria.Core.Program.Model.Data;
using Brireria.UI.Common.View;
using Brireria.UI.Device.ViewModel;
using Brireria.UI.MonitorControl.ViewModel.Home;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.Practices.Composite.Presentation.Commands;
using Brireria.Base.TrackingPoint.Models.Enums;
using Brireria.Base.Utils.Helper;
using Brireria.Base.Utils.Models;
using Brireria.Core.Device.WebSocketChannel.Model.Program;
using Brireria.UI.Common.Enum;
using Brireria.UI.MonitorControl.Helper;
using System.Windows.Threading;
using Base.MessageCenter;
using Config;
using Brireria.Base.Log;
using Brireria.UI.MonitorControl.Models;

namespace Brireria.UI.MonitorControl.ViewModel.UserControlViewMode;

/// <summary>
/// Settings-panel view model: GetTitle, OnReadBack, OnApply, OnUpdateDeviceModel,
/// SetOnUpdateParentHandle, OnLoaded and OnUnLoad are overridden here, and SelectedTabIndex decides
/// whether each one acts on the program list (tab 0) or on the injected play-control commands (any
/// other tab).
/// </summary>
public class ProgramControlViewModel : AbsSettingControlViewModel
{
    /// <summary>
    /// Reads the base class's CurrentDeviceModel on every access, so inside a callback it gives the
    /// device current at that moment. CurrentDevice is a separate field and is only assigned when
    /// the program tab is refreshed.
    /// </summary>
    private DeviceModel DeviceModel => CurrentDeviceModel;

    /// <summary>
    /// Placeholder for size, duration or resolution when the device reports none. When IsJtDevice
    /// is set, a placeholder duration is later replaced by an empty string.
    /// </summary>
    private const string? DefaultSymbol = "---";
    /// <summary>
    /// GetDeviceProgram's callback sets this to false on the UI dispatcher at the end of a list
    /// load.
    /// </summary>
    public bool IsLoading = false;

    /// <summary>
    /// The collection is created up front so that DeviceProgram is non-null before any device
    /// arrives. The handlers rebuild text that comes from localized resources.
    /// </summary>
    public ProgramControlViewModel()
    {
        DeviceProgram = new ObservableCollection<PlayListData?>();
        RegisterLanguageChangedHandler(LanguageChanged);
        RegisterThemeChangedHandler(ThemeTypeChanged);
    }

    /// <summary>
    /// A theme change requests storage info again, which rebuilds the capacity values and
    /// StringDiskCapacity.
    /// </summary>
    private void ThemeTypeChanged(object? sender, AppThemeType e)
    {
        OnGetStoreSpace(new object());
    }

    /// <summary>
    /// The title and the capacity summary both come from resource strings, so both are rebuilt in
    /// the new language. OnGetStoreSpace makes a fresh device request rather than reformatting the
    /// cached numbers.
    /// </summary>
    private void LanguageChanged(object? sender, LanguageType e)
    {
        UpdateProgramListTitle();
        OnGetStoreSpace(new object());
    }

    #region UI布局
    private int _uniformGridColumns;

    public int UniformGridColumns
    {
        get { return _uniformGridColumns; }
        set
        {
            SetProperty(ref _uniformGridColumns, value);
        }
    }
    
    /// <summary>
    /// Setting UniformGridColumns goes through SetProperty, which notifies the bound grid, so the
    /// layout reflows without any further call.
    /// </summary>
    public void UpdateUniformGridColumns(bool isWindowMaximized)
    {
        // 最大化时显示3列，非最大化时显示2列
        UniformGridColumns = isWindowMaximized ? 3 : 2;
        NLogHelper.LogDebug("更新 UniformGrid 列数为：" + UniformGridColumns);
    }
    #endregion UI布局

    #region 存储空间

    /// <summary>
    /// Device used for list-related checks (thumbnail choice, clear-dialog texts). It is assigned
    /// from DeviceModel only when OnUpdateDeviceModel runs with tab 0 selected, so while the other
    /// tab is active it can still hold an earlier device.
    /// </summary>
    private DeviceModel? _currentDevice;

    public DeviceModel? CurrentDevice
    {
        get { return _currentDevice; }
        set
        {
            SetProperty(ref _currentDevice, value);
        }
    }
    
    /// <summary>
    /// Load state of the storage panel: UpdateStorageInfo moves it to Loading, then to Completed or
    /// Failed depending on GetStorageInfo's result.
    /// </summary>
    private LoadType _diskLoadType;

    public LoadType DiskLoadType
    {
        get { return _diskLoadType; }
        set { SetProperty(ref _diskLoadType, value); }
    }
    /// <summary>
    /// Manual storage refresh. It sets Loading and awaits UpdateStorageInfo, which clears the
    /// program list and sets the state itself, then sets Completed or Failed again from the
    /// returned flag. CanExecute always returns true.
    /// </summary>
    public ICommand DiskReadBackCommand
    {
        get
        {
            return new DelegateCommand<object>(async res =>
            {
                DiskLoadType = LoadType.Loading;
                var isSuccessful = await UpdateStorageInfo();
                DiskLoadType = isSuccessful ? LoadType.Completed : LoadType.Failed;
            }, (arg) => { return true; });
        }
    }
    /// <summary>
    /// Parent callback kept so that later tab switches in SelectedTabIndex can show or hide the
    /// host's apply button.
    /// </summary>
    private Action<MonitorHomeSettingUpdateInfo>? onUpdateParentHandle;
    /// <summary>
    /// The base class gets the handle first. The apply button is hidden at once because tab 0, the
    /// program list, has nothing to apply.
    /// </summary>
    public override void SetOnUpdateParentHandle(Action<MonitorHomeSettingUpdateInfo>? onUpdateParentHandle)
    {
        base.SetOnUpdateParentHandle(onUpdateParentHandle);
        onUpdateParentHandle?.Invoke(new MonitorHomeSettingUpdateInfo { IsShowApplyBtn = false });
        this.onUpdateParentHandle = onUpdateParentHandle;
    }

    /// <summary>
    /// async void, so callers do not wait for it past the first await. The tracking flag is cleared
    /// first so that tab changes made while the view is being set up are not recorded as clicks. It
    /// is set again only after every step, including the awaited storage refresh.
    /// </summary>
    protected override async void OnUpdateDeviceModel(DeviceModel? deviceModel)
    {
        // 重置跟踪状态，避免在页面切换时重复埋点
        _isProgramTabTrackingReady = false;
        // -1 matches no tab, so once the flag is ready the next real tab change is always
        // recorded.
        _lastTrackedTabIndex = -1;
        
        // With no device nothing is set up, but the tracking flag is still restored at the end.
        if (DeviceModel != null)
        {
            // Tab 0 gets the full list refresh. Other tabs only rebind services and rerun the
            // injected load command.
            if (SelectedTabIndex == 0)
            {
                // 播放管理
                CurrentDevice = DeviceModel;
                AllTypeCountVisibility = true;
                // Devices that support monitoring control show only the Program and partial-update
                // filters, with Program preselected. Others show All, Program and Schedule, with
                // All preselected. Each checked flag is set through its setter, which clears the
                // other three flags and rebuilds the title.
                if (CurrentDevice.GetIsSupportMonitoringControl())
                {
                    // 交通设备
                    ProgramTypeIsChecked = true;
                    IsJtDevice = true;
                    AllTypeVisibility = false;
                    ProgramTypeVisibility = true;
                    ScheduleTypeVisibility = false;
                    PartialUpdateTypeVisibility = true;
                }
                else
                {
                    AllTypeIsChecked = true;
                    IsJtDevice = false;
                    AllTypeVisibility = true;
                    ProgramTypeVisibility = true;
                    ScheduleTypeVisibility = true;
                    PartialUpdateTypeVisibility = false;
                }

                // When the device's PlayManager config says counts are not available, the Program,
                // Schedule and partial-update filters and the count in the title are hidden, and
                // only All stays, if AllTypeVisibility allows it. A null SFConfig or PlayManager
                // keeps the choices made above.
                var setting = CurrentDevice.SFConfig?.ConfigInfo.PlayManager;
                if (setting != null && !setting.GetProgramCount)
                {
                    ProgramTypeVisibility = false;
                    ScheduleTypeVisibility = false;
                    PartialUpdateTypeVisibility = false;
                    AllTypeCountVisibility = false;
                }
                // 更新设备模型
                PlayControlService.Instance.SetDeviceModel(DeviceModel);
                DeviceProgramService.Instance.SetDeviceModel(DeviceModel);
                // Storage is awaited before the search starts. UpdateStorageInfo clears
                // DeviceProgram, and the search fills it again after its 300 ms debounce.
                await UpdateStorageInfo();
                SearchDeviceProgram.Execute(null);
            }
            else
            {
                // 播放控制
                PlayControlService.Instance.SetDeviceModel(DeviceModel);
                PartialUpdateService.Instance.SetDeviceModel(DeviceModel);
                if (_playControlLoadDataCommand != null && _playControlLoadDataCommand.CanExecute(null))
                {
                    _playControlLoadDataCommand.Execute(null);
                }
            }
        }
        else
        {
            NLogHelper.LogDebug("选中分组不支持播放功能");
        }

        _isProgramTabTrackingReady = true;
    }

    /// <summary>
    /// Starts at 1 rather than 0 and is replaced by the first successful storage read. After
    /// conversion the unit is GiB.
    /// </summary>
    private double _totalDiskCapacity = 1; //总储存空间
    /// <summary>
    /// Holds only non-local storages, those whose Type is not LOCAL. Local disks are summed into
    /// the capacity totals instead.
    /// </summary>
    private List<StorageInfo> _storageInfos = new List<StorageInfo>();

    /// <summary>
    /// Public. Every fresh query, the debounced search and each type switch, resets it to 2.
    /// </summary>
    public int page = 2;

    /// <summary>
    /// Setting either capacity recomputes UsedDiskCapacity and the localized summary from both
    /// current values. Example: with total 64.00, setting available to 20.50 gives used 43.5 and a
    /// summary formatted with "20.50" and "64.00".
    /// </summary>
    public double AvailableDiskCapacity //可用储存空间
    {
        get
        {
            return _availableDiskCapacity;
        }
        set
        {
            _availableDiskCapacity = value;
            // Rounded to two decimals because the difference of two doubles can carry binary noise
            // even when both inputs are already rounded.
            UsedDiskCapacity = Math.Round(TotalDiskCapacity - AvailableDiskCapacity, 2); // 计算已用储存空间
            // The resource is used as a format string: available capacity fills {0} and total
            // fills {1}.
            string resourceDictionaryValue =
                ResourceDictionaryManager.GetResource("StringDiskCapacity");
            StringDiskCapacity = string.Format(resourceDictionaryValue,
                string.Format("{0:F2}", AvailableDiskCapacity),
                string.Format("{0:F2}", TotalDiskCapacity));
            RaisePropertyChanged("AvailableDiskCapacity");
        }
    }

    /// <summary>
    /// Mirrors AvailableDiskCapacity, so whichever is set second produces the final summary.
    /// GetStorageInfo sets total first, so the string built here briefly pairs the new total with
    /// the old available value until the next assignment.
    /// </summary>
    public double TotalDiskCapacity
    {
        get
        {
            return _totalDiskCapacity;
        }
        set
        {
            _totalDiskCapacity = value;
            UsedDiskCapacity = Math.Round(TotalDiskCapacity - AvailableDiskCapacity, 2); // 计算已用储存空间
            string resourceDictionaryValue =
                ResourceDictionaryManager.GetResource("StringDiskCapacity");
            StringDiskCapacity = string.Format(resourceDictionaryValue,
                string.Format("{0:F2}", AvailableDiskCapacity),
                string.Format("{0:F2}", TotalDiskCapacity));
            RaisePropertyChanged("TotalDiskCapacity");
        }
    }

    /// <summary>
    /// Derived only. The two capacity setters write it.
    /// </summary>
    public double UsedDiskCapacity
    {
        get { 
              return _usedDiskCapacity; 
        }
        set { 
              _usedDiskCapacity = value;
              RaisePropertyChanged("UsedDiskCapacity");
        }
    }

    /// <summary>
    /// Localized text built by the capacity setters. It stays null until one of them runs.
    /// </summary>
    public string StringDiskCapacity
    {
        get
        {
            return _stringDiskCapacity;
        }
        set
        {
            _stringDiskCapacity = value;
            RaisePropertyChanged("StringDiskCapacity");   
            
        }
    }

    /// <summary>
    /// The setter replaces the list and raises the change notification. Clear and Add on the
    /// existing List do not notify, so the view sees changes only after a reassignment.
    /// </summary>
    public List<StorageInfo> StorageInfos
    {
        get
        {
            return _storageInfos;
        }
        set
        {
            _storageInfos = value;
            RaisePropertyChanged("StorageInfos");
        }
    }

    private double _availableDiskCapacity; //可用储存空间
    private double _usedDiskCapacity; //已用储存空间
    private string _stringDiskCapacity;

    /// <summary>
    /// True when the last successful read reported at least one non-local storage. A failed read
    /// leaves it unchanged.
    /// </summary>
    private bool _hasUDisk;

    public bool HasUDisk
    {
        get { return _hasUDisk; }
        set
        {
            SetProperty(ref _hasUDisk, value);
        }
    }

    public ICommand GetStoreSpaceCommand
    {
        get { return new DelegateCommand<object>(OnGetStoreSpace, (arg) => { return true; }); }
    }

    /// <summary>
    /// Same aggregation as GetStorageInfo, but it returns at once. It leaves DiskLoadType and the
    /// program list alone and applies the result whenever the service callback runs. The argument
    /// is ignored, so callers pass null or a dummy object.
    /// </summary>
    public void OnGetStoreSpace(object obj)
    {
        PlayControlService.Instance.GetStorageInfo(result =>
        {
            if (result != null && result.IsSuccess && result.Data != null)
            {
                NLogHelper.LogDebug("获取存储信息成功");
                double totalSize = 0;
                double availableSize = 0;
                // The list is refilled in place. Unnamed non-local storages get the localized
                // prefix plus a running number, so two unnamed entries become prefix1 and prefix2.
                StorageInfos.Clear();
                var nameIndex = 0;
                foreach (var item in result.Data.StorageInfos)
                {
                    // Only LOCAL entries count toward the capacity figures. Every other type is
                    // listed separately.
                    if (item.Type == "LOCAL")
                    {
                        totalSize += item.DiskTotalSize;
                        availableSize += item.DiskAvailableSize;
                    }
                    else
                    {
                        if (string.IsNullOrEmpty(item.Name))
                        {
                            item.Name = ResourceDictionaryManager.GetResource("PlayList_OtherStore") + (++nameIndex);
                        }
                        StorageInfos.Add(item);
                    }
                }
                // Bytes to GiB: divide by 1024³ (1073741824), then round to two places. Example:
                // 68719476736 bytes gives 64.00.
                TotalDiskCapacity = Math.Round(totalSize / 1073741824.0, 2); 
                AvailableDiskCapacity = Math.Round(availableSize / 1073741824.0, 2);
                if (StorageInfos.Count > 0)
                {
                    HasUDisk = true;
                    // OrderByDescending is stable, so entries with equal IsExtend keep the
                    // device's order. Reassigning the list also raises the StorageInfos
                    // notification.
                    StorageInfos = StorageInfos.OrderByDescending(a => a.IsExtend).ToList(); 
                }
                else
                {
                    HasUDisk = false;
                }
            }
            else
            {
                NLogHelper.LogDebug("获取存储信息失败");
            }
        });
    }

    /// <summary>
    /// Wraps GetStorageInfo with the loading flags. DeviceProgram is cleared first, so a caller
    /// that needs the list back must search again, as OnUpdateDeviceModel and OnReadBack do.
    /// </summary>
    private async Task<bool> UpdateStorageInfo()
    {
        IsProgramListLoading = true;
        DeviceProgram?.Clear();
        DiskLoadType = LoadType.Loading;
        if (await GetStorageInfo())
        {
            DiskLoadType = LoadType.Completed;
            IsProgramListLoading = false;
            return true;
        }

        DiskLoadType = LoadType.Failed;
        IsProgramListLoading = false;
        return false;
    }



    /// <summary>
    /// Turns the callback-based service call into an awaitable bool through a TaskCompletionSource.
    /// The callback completes it with the result or with null, and the method resumes only when the
    /// service calls back. True means the capacities and StorageInfos were updated; false covers a
    /// failed response or any exception, which is logged.
    /// </summary>
    public async Task<bool> GetStorageInfo()
    {
        try
        {
            var tcs = new TaskCompletionSource<ResultData<StorageJson>?>();
            PlayControlService.Instance.GetStorageInfo(result =>
            {
                if (result != null && result.IsSuccess && result.Data != null)
                {
                    tcs.SetResult(result);
                }
                else
                {
                    tcs.SetResult(null);
                    NLogHelper.LogDebug("获取存储信息失败");
                }
            });
            // There is no ConfigureAwait(false), so the rest of the method resumes on the caller's
            // synchronization context when there is one, and the property sets below run there.
            var result = await tcs.Task;
            // The callback already checked result.Data for null before SetResult, so only the null
            // result needs testing here.
            if (result == null) return false;
            
            NLogHelper.LogDebug("获取存储信息成功");
            double totalSize = 0;
            double availableSize = 0;
            StorageInfos.Clear();
            var nameIndex = 0;
            foreach (var item in result.Data.StorageInfos)
            {
                if (item.Type == "LOCAL")
                {
                    totalSize += item.DiskTotalSize;
                    availableSize += item.DiskAvailableSize;
                }
                else
                {
                    if (string.IsNullOrEmpty(item.Name))
                    {
                        item.Name = ResourceDictionaryManager.GetResource("PlayList_OtherStore") + (++nameIndex);
                    }
                    StorageInfos.Add(item);
                }
            }
            // Same conversion as in OnGetStoreSpace: bytes divided by 1024³, rounded to two
            // decimals.
            TotalDiskCapacity = Math.Round(totalSize / 1073741824.0, 2); 
            AvailableDiskCapacity = Math.Round(availableSize / 1073741824.0, 2);
            if (StorageInfos.Count > 0)
            {
                HasUDisk = true;
                StorageInfos = StorageInfos.OrderByDescending(a => a.IsExtend).ToList(); 
            }
            else
            {
                HasUDisk = false;
            }
            return true;
        }
        catch (Exception e)
        {
            NLogHelper.LogError("获取存储信息失败: " + e.Message + e.StackTrace);
            return false;
        }
    }
    #endregion 存储空间

    #region  顶部标题区域设置
    /// <summary>
    /// 总数
    /// </summary>
    private int _totalCount;
    /// <summary>
    /// Each count setter rebuilds the title, so one GetProgramCounts reply rebuilds it four times.
    /// The title shows only the count of the checked filter.
    /// </summary>
    public int TotalCount
    {
        get { return _totalCount; }
        set
        {
            SetProperty(ref _totalCount, value);
            UpdateProgramListTitle();
        }
    }

    /// <summary>
    /// 节目数量
    /// </summary>
    private int _programCount;
    public int ProgramCount
    {
        get { return _programCount; }
        set
        {
            SetProperty(ref _programCount, value);
            UpdateProgramListTitle();
        }
    }

    /// <summary>
    /// 排期数
    /// </summary>
    private int _scheduleCount;
    public int ScheduleCount
    {
        get { return _scheduleCount; }
        set
        {
            SetProperty(ref _scheduleCount, value);
            UpdateProgramListTitle();
        }
    }
    /// <summary>
    /// 局部更新数
    /// </summary>
    private int _partialUpdateCount;
    public int PartialUpdateCount
    {
        get { return _partialUpdateCount; }
        set
        {
            SetProperty(ref _partialUpdateCount, value);
            UpdateProgramListTitle();
        }
    }

    /// <summary>
    /// 搜索输入框
    /// </summary>
    private string? _searchText;
    /// <summary>
    /// Type switches and single deletes use this as their keyword. The debounced search takes its
    /// keyword from the command parameter instead.
    /// </summary>
    public string? SearchText
    {
        get { return _searchText; }
        set
        {
            SetProperty(ref _searchText, value);
        }
    }

    #endregion  顶部标题区域设置

    #region 节目列表区域设置
    

    /// <summary>
    /// Rows shown in the grid. GetDeviceProgram changes it on the UI dispatcher, and several
    /// commands replace or remove rows in their service callbacks.
    /// </summary>
    private ObservableCollection<PlayListData?>? _deviceProgram;

    public ObservableCollection<PlayListData?>? DeviceProgram
    {
        get { return _deviceProgram; }
        set { SetProperty(ref _deviceProgram, value); }
    }

    private PlayListData? _selectDeviceProgram;

    public PlayListData? SelectDeviceProgram
    {
        get
        {
            return _selectDeviceProgram;
        }
        set
        {
            SetProperty(ref _selectDeviceProgram, value);
        }
    }

    /// <summary>
    /// No code here writes this. Header updates go to the view through
    /// DataGridHeaderAllCheckAction.
    /// </summary>
    private bool _areAllItemsSelected;

    /// <summary>
    /// 表头勾选状态
    /// </summary>
    public bool AreAllItemsSelected
    {
        get { return _areAllItemsSelected; }
        set
        {
            SetProperty(ref _areAllItemsSelected, value);
        }
    }

    private bool _scheduleTypeVisibility;

    public bool ScheduleTypeVisibility
    {
        get { return _scheduleTypeVisibility; }
        set
        {
            SetProperty(ref _scheduleTypeVisibility, value);
        }
    }

    private bool _programTypeVisibility;

    public bool ProgramTypeVisibility
    {
        get { return _programTypeVisibility; }
        set
        {
            SetProperty(ref _programTypeVisibility, value);
        }
    }

    private bool _allTypeVisibility;

    public bool AllTypeVisibility
    {
        get { return _allTypeVisibility; }
        set
        {
            SetProperty(ref _allTypeVisibility, value);
        }
    }

    /// <summary>
    /// Also decides whether ProgramListTitle includes the count in parentheses.
    /// </summary>
    private bool _allTypeCountVisibility;

    public bool AllTypeCountVisibility
    {
        get { return _allTypeCountVisibility; }
        set
        {
            SetProperty(ref _allTypeCountVisibility, value);
        }
    }
    /// <summary>
    /// 是否显示遮罩
    /// </summary>
    private bool _isShowOverlay;
    /// <summary>
    /// Set when a refresh or re-read starts and cleared in GetDeviceProgram's callback, on the
    /// empty-list path as well.
    /// </summary>
    public bool IsShowOverlay
    {
        get { return _isShowOverlay; }
        set
        {
            SetProperty(ref _isShowOverlay, value);
        }
    }

    private bool _programTypeIsChecked;
    /// <summary>
    /// 节目勾选状态
    /// </summary>
    public bool ProgramTypeIsChecked
    {
        get
        {
            return _programTypeIsChecked;
        }
        set
        {
            SetProperty(ref _programTypeIsChecked, value);
            // Checking one filter unchecks the other three through the chained assignment, which
            // runs right to left. The nested setters receive false and so do not cascade further.
            // Unchecking touches only this flag and leaves the title as it was.
            if (value)
            {
                ScheduleTypeIsChecked =
                AllTypeIsChecked =
                PartialUpdateTypeIsChecked = !value;
                UpdateProgramListTitle();
            }
        }

    }

    private bool _allTypeIsChecked;
    /// <summary>
    /// 全部勾选状态
    /// </summary>
    public bool AllTypeIsChecked
    {
        get
        {
            return _allTypeIsChecked;
        }
        set
        {
            SetProperty(ref _allTypeIsChecked, value);
            // Same exclusion rule: true clears Schedule, Program and partial-update, then rebuilds
            // the title.
            if (value)
            {
                ScheduleTypeIsChecked =
                ProgramTypeIsChecked =
                PartialUpdateTypeIsChecked = !value;
                UpdateProgramListTitle();
            }
        }

    }
    private bool _scheduleTypeIsChecked;

    /// <summary>
    /// 排期勾选状态
    /// </summary>
    public bool ScheduleTypeIsChecked
    {
        get
        {
            return _scheduleTypeIsChecked;
        }
        set
        {
            SetProperty(ref _scheduleTypeIsChecked, value);
            // Same exclusion rule: true clears Program, All and partial-update, then rebuilds the
            // title.
            if (value)
            {
                ProgramTypeIsChecked =
                AllTypeIsChecked =
                PartialUpdateTypeIsChecked = !value;
                UpdateProgramListTitle();
            }
        }
    }

    private bool _partialUpdateTypeVisibility;
    public bool PartialUpdateTypeVisibility
    {
        get { return _partialUpdateTypeVisibility; }
        set
        {
            SetProperty(ref _partialUpdateTypeVisibility, value);
        }
    }

    private bool _partialUpdateTypeIsChecked;

    /// <summary>
    /// 局部更新勾选状态
    /// </summary>
    public bool PartialUpdateTypeIsChecked
    {
        get
        {
            return _partialUpdateTypeIsChecked;
        }
        set
        {
            SetProperty(ref _partialUpdateTypeIsChecked, value);
            // Same exclusion rule: true clears Program, All and Schedule, then rebuilds the title.
            if (value)
            {
                ProgramTypeIsChecked =
                AllTypeIsChecked =
                ScheduleTypeIsChecked = !value;
                UpdateProgramListTitle();
            }
        }
    }


    /// <summary>
    /// Built by UpdateProgramListTitle from the checked filter and its count.
    /// </summary>
    private string? _programListTitle;

    public string? ProgramListTitle
    {
        get
        {
            return _programListTitle;
        }
        set
        {
            SetProperty(ref _programListTitle, value);
        }
    }

    /// <summary>
    /// Set by OnUpdateDeviceModel from GetIsSupportMonitoringControl. When true, list rows whose
    /// duration is the placeholder get an empty duration instead.
    /// </summary>
    private bool _isJtDevice;
    /// <summary>
    /// 交通设备判断
    /// </summary>
    public bool IsJtDevice
    {
        get
        {
            return _isJtDevice;
        }
        set
        {
            SetProperty(ref _isJtDevice, value);

        }
    }

    /// <summary>
    /// Updated after every successful list load: a batch of 20 or more rows sets it, and a shorter
    /// or empty batch clears it.
    /// </summary>
    public bool HasMoreData = false;
    public bool isScrollData = false;

    private bool _isProgramListBtnEnabled = true;

    public bool IsProgramListBtnEnabled
    {
        get { return _isProgramListBtnEnabled; }
        set
        {
            SetProperty(ref _isProgramListBtnEnabled, value);
        }
    }
    
    #endregion 节目列表区域设置

    #region 节目列表搜索模块

    /// <summary>
    /// 节目列表搜索加载动画
    /// </summary>
    private bool _isProgramListBtnRotating;

    public bool IsProgramListBtnRotating
    {
        get { return _isProgramListBtnRotating; }
        set
        {
            SetProperty(ref _isProgramListBtnRotating, value);
        }
    }

    /// <summary>
    /// 节目列表搜索加载动画
    /// </summary>
    private bool _isProgramListLoading;

    /// <summary>
    /// True while UpdateStorageInfo runs, and reset whether it succeeds or fails.
    /// </summary>
    public bool IsProgramListLoading
    {
        get { return _isProgramListLoading; }
        set
        {
            SetProperty(ref _isProgramListLoading, value);
        }
    }

    private bool _isProgramListError;

    public bool IsProgramListError
    {
        get { return _isProgramListError; }
        set
        {
            SetProperty(ref _isProgramListError, value);
        }
    }

    private string? _ProgramListErrorMsg;

    public string? ProgramListErrorMsg
    {
        get { return _ProgramListErrorMsg; }
        set
        {
            SetProperty(ref _ProgramListErrorMsg, value);
        }
    }

    /// <summary>
    /// Cached on first read, so the view, OnUpdateDeviceModel and OnReadBack all run the same
    /// command instance.
    /// </summary>
    private ICommand? _searchDeviceProgram;
    /// <summary>
    /// 搜索节目
    /// </summary>
    public ICommand SearchDeviceProgram
    {
        get
        {
            return _searchDeviceProgram ?? (_searchDeviceProgram = new DelegateCommand<object>(OnSearchDeviceProgram, (arg) => { return true; }));
        }
    }

    /// <summary>
    /// Holds the pending debounce. Each new search cancels the one before it.
    /// </summary>
    private CancellationTokenSource? _cancellationTokenSource;
    /// <summary>
    /// Debounced search. The parameter's ToString becomes the keyword, with null or empty giving an
    /// empty keyword, and the query starts 300 ms later only if no newer search came in. Example:
    /// calls with "a" at 0 ms and "ab" at 100 ms cancel the first delay, so only "ab" is queried,
    /// at about 400 ms. The query uses the checked type, zeroes the counts, clears the list, then
    /// requests the list and the counts.
    /// </summary>
    public void OnSearchDeviceProgram(object obj)
    {
        string keyword = "";
        if (obj != null && !string.IsNullOrEmpty(obj.ToString()))
        {
            keyword = obj.ToString()!;
        }

        NLogHelper.LogDebug("搜索设备程序关键字：" + keyword);

        _cancellationTokenSource?.Cancel(); // 取消上一个任务
        _cancellationTokenSource = new CancellationTokenSource();

        TimeSpan delayTime = TimeSpan.FromMilliseconds(300);

        CancellationToken token = _cancellationTokenSource.Token;
        
        // The token is passed to both Delay and ContinueWith, so a cancelled delay also cancels
        // the continuation. The continuation is scheduled through the task scheduler, not the
        // dispatcher, which is why UI work below goes through Dispatcher.Invoke.
        Task.Delay(delayTime, token).ContinueWith(t =>
        {
            if (!t.IsCanceled) // 确保任务未被取消
            {
                page = 2;
                var getDeviceProgramRequest = new GetDeviceProgramRequest
                {
                    ProgramType = GetCurrentType(),
                    CompleteKeyword = keyword,
                };
                
                // Counts are zeroed before the reply arrives, so the title briefly shows zero. The
                // chained assignment sets TotalCount first and PartialUpdateCount last.
                PartialUpdateCount = ProgramCount = ScheduleCount = TotalCount = 0;
                NLogHelper.LogDebug("滚轮查询不清除");
                // Invoke blocks this thread until the UI thread has cleared the list, so no old
                // rows remain when the new request goes out.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    DeviceProgram?.Clear();
                });

                this.GetDeviceProgram(GetDeviceProgramRequest.ToDictionary(getDeviceProgramRequest));
                GetProgramCounts(keyword);
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // Tells the view which type was queried and resets the header checkbox once
                    // the request has been sent.
                    RefreshDeviceProgramType(getDeviceProgramRequest.ProgramType);
                });
            }
           
        }, token).ConfigureAwait(false); // 延长0.3秒
    }

    /// <summary>
    /// Requests the four per-type counts for an optional keyword. A reply with Code 0 and data sets
    /// TotalCount, ProgramCount, ScheduleCount and PartialUpdateCount in that order; any other
    /// reply leaves them as they were. SourceList is the same fixed value on every request.
    /// </summary>
    public void GetProgramCounts(string? key = null)
    {
        var param = new DeviceProgramCountRequest();
        param.SourceList = "0,1,3,4,5,6,7";
        param.CompleteKeyword = key;
        
        NormalSingleton<DeviceProgramService>.Instance.GetDeviceProgramCounts(result =>
        {
            if (result != null && result.Code == 0 && result.Data != null)
            {
                TotalCount = result.Data.AllCount;
                ProgramCount = result.Data.ProgramCount;
                ScheduleCount = result.Data.ScheduleCount;
                PartialUpdateCount = result.Data.PartialUpdateCount;
            }
        }, param);
    }

    /// <summary>
    /// 获取设备节目列表
    /// </summary>
    /// <param name="paramInfo"></param>
    /// <param name="isDelete">是否清除当前列表</param>
    public void GetDeviceProgram(Dictionary<string, string> paramInfo, bool isDelete = true)
    {
        // Loads programs through the service and turns each entry into a PlayListData row, with
        // every row change going through TaskAsyncHelper.ToUiDispatcher. A Code other than 0 only
        // records a failed tracking event. Code 0 records success, optionally clears the list and
        // adds rows. The callback then hides the overlay, refreshes ClearButtonIsEnabled and
        // clears IsLoading.
        NLogHelper.LogDebug("开始获取节目列表");
        NormalSingleton<DeviceProgramService>.Instance.GetDeviceProgramList(result =>
        {
            NLogHelper.LogDebug("获取节目列表");
            // The tracking message uses OriginalMessage, then Message, then an empty string,
            // whichever is first non-null.
            if (result.Code != 0)
            {
                MonitorControlTrackingUtil.TrackDeviceAction(
                    TerminalControlOperationType.TerminalControlLoadSolutionList, DeviceModel, false, "", result.OriginalMessage ?? result.Message ?? string.Empty);
            }
            if (result.Code == 0)
            {
                MonitorControlTrackingUtil.TrackDeviceAction(
                    TerminalControlOperationType.TerminalControlLoadSolutionList, DeviceModel, true, "", "");

                // isDelete defaults to true, and no caller in this class overrides it, so each
                // load here replaces the list rather than appending to it.
                if (isDelete)
                {
                    TaskAsyncHelper.ToUiDispatcher(() =>
                    {
                        DeviceProgram?.Clear();
                    });
                }
                
                var list = result?.Data?.programInfos;
                // On an empty or missing list this branch sets HasMoreData and IsShowOverlay
                // itself, because returning from the callback skips the closing dispatcher block.
                if (list == null||  list.Count == 0)
                {
                    TaskAsyncHelper.ToUiDispatcher(() =>
                    {
                        HasMoreData = false;
                        IsShowOverlay = false;
                    });
                    return;
                }

                TaskAsyncHelper.ToUiDispatcher(() =>
                {
                    // 20 or more rows keep HasMoreData true. Example: a reply of 7 rows clears it.
                    HasMoreData = list.Count >= 20;
                });

                foreach (var item in list)
                {
                    // Three kinds of entry. Entries with programBaseInfo get full details. Entries
                    // without it but with an identifier get placeholders. Entries with neither are
                    // shown only when their type is PartialUpdate; any other entry is skipped.
                    if (item?.programBaseInfo != null)
                    {
                        var programBaseInfo = item?.programBaseInfo;
                        if (programBaseInfo != null)
                        {
                            var programDetaile = new PlayListData();
                            programDetaile.Width = programBaseInfo.width;
                            programDetaile.Height = programBaseInfo.height;
                            programDetaile.Uuid = programBaseInfo.uuid;
                            programDetaile.Identifier = item.identifier;
                            programDetaile.ProgramId = item.id ?? "";
                            programDetaile.Name = item.name ?? "";
                            programDetaile.DeviceProgramSource = item.source;
                            programDetaile.DeviceProgramType = item.programType;
                            // FormatBytes returning "0 B" counts as an unknown size and shows the
                            // placeholder.
                            if (programBaseInfo.size.FormatBytes() == "0 B")
                            {
                                NLogHelper.LogDebug("没有找到文件大小，默认--");
                                programDetaile.OwnFileSize = DefaultSymbol;
                            }
                            else
                            {
                                programDetaile.OwnFileSize = (programBaseInfo.size.FormatBytes());
                            }

                            // The duration is divided by 1000 before FormatSecondsConvert. If the
                            // result formats as 00:00, the placeholder is used.
                            if ((programBaseInfo.duration / 1000).FormatSecondsConvert() == "00:00")
                            {
                                programDetaile.Duration = DefaultSymbol;
                            }
                            else
                            {
                                programDetaile.Duration =
                                    ((programBaseInfo.duration / 1000).FormatSecondsConvert());
                            }

                            // A resolution counts as missing only when both sides are zero.
                            // Example: 1920 by 0 still shows 1920×0.
                            if (programBaseInfo.width == 0 && programBaseInfo.height == 0)
                            {
                                NLogHelper.LogDebug("没有找到分辨率，默认--");
                                programDetaile.Resolution = DefaultSymbol;
                            }
                            else
                            {
                                programDetaile.Resolution = $"{programBaseInfo.width}×{programBaseInfo.height}";
                            }

                            SetThumbnail(programDetaile, item);
                            programDetaile.StatusCode = item.statusCode;
                            programDetaile.IsSchedule = item.programBaseInfo.isSchedule;

                            // Rows are keyed by Identifier: a row with the same identifier is
                            // removed and the new one appended, so a repeated entry ends up last
                            // with fresh data. SelectedAction lets the row call back
                            // RefreshSelect.
                            TaskAsyncHelper.ToUiDispatcher(() =>
                            {
                                var existingItem = DeviceProgram.FirstOrDefault(a => a.Identifier == programDetaile.Identifier);
                                if (existingItem != null)
                                {
                                    NLogHelper.LogDebug("已存在相同的节目，不添加：" + programDetaile.Identifier);
                                    DeviceProgram.Remove(existingItem);
                                }
                                programDetaile.SelectedAction = RefreshSelect;
                                DeviceProgram?.Add(programDetaile);
                            }, false);
                            // This runs after the add was queued. The row is the same object, so
                            // the grid shows the empty duration when IsJtDevice is set.
                            if (IsJtDevice)
                            {
                                if (programDetaile.Duration == DefaultSymbol)
                                {
                                    programDetaile.Duration = string.Empty;
                                }
                            }
                        }
                    }
                    else
                    {
                        // Entries with an identifier but no programBaseInfo get placeholder size,
                        // duration and resolution and are never marked as schedules.
                        if (!string.IsNullOrEmpty(item.identifier)) // 老设备
                        {
                            NLogHelper.LogDebug("老设备节目：" + item.identifier);
                            var programDetaile = new PlayListData();
                            programDetaile.Identifier = item.identifier;
                            programDetaile.Name = item.name ?? "";
                            programDetaile.StatusCode = item.statusCode;
                            programDetaile.DeviceProgramSource = item.source;
                            programDetaile.DeviceProgramType = item.programType;
                            programDetaile.IsSchedule = false;
                            programDetaile.OwnFileSize = DefaultSymbol;
                            programDetaile.Duration = DefaultSymbol;
                            programDetaile.Resolution = DefaultSymbol;
                            // The default image is set first. SetThumbnail then replaces it with
                            // the escaped thumbnail URL, an empty path on monitoring-control
                            // devices, or the same default.
                            programDetaile.Thumbpath = "/UI.Resource;component/Image/Common/mediaLoad.png";
                            SetThumbnail(programDetaile, item);

                            TaskAsyncHelper.ToUiDispatcher(() =>
                            {
                                var existingItem = DeviceProgram.FirstOrDefault(a => a.Identifier == programDetaile.Identifier);
                                if (existingItem != null)
                                {
                                    NLogHelper.LogDebug("已存在相同的节目，不添加：" + programDetaile.Identifier);
                                    DeviceProgram.Remove(existingItem);
                                }
                                programDetaile.SelectedAction = RefreshSelect;
                                DeviceProgram?.Add(programDetaile);
                            }, false);
                            if (IsJtDevice)
                            {
                                if (programDetaile.Duration == DefaultSymbol)
                                {
                                    programDetaile.Duration = string.Empty;
                                }
                            }
                        }
                        else if (item.programType == DeviceProgramType.PartialUpdate)
                        {
                            // Partial-update entries have no identifier, so they skip the
                            // duplicate check. They always get StatusCode 1 and an empty duration.
                            var programDetaile = new PlayListData();
                            programDetaile.Name = item.name ?? "";
                            programDetaile.StatusCode = 1;
                            programDetaile.OwnFileSize = DefaultSymbol;
                            programDetaile.Duration = string.Empty;
                            programDetaile.DeviceProgramSource = item.source;
                            programDetaile.DeviceProgramType = item.programType;
                            SetThumbnail(programDetaile, item);

                            programDetaile.SelectedAction = RefreshSelect;

                            TaskAsyncHelper.ToUiDispatcher(() =>
                            {
                                DeviceProgram?.Add(programDetaile);
                            }, false);
                        }

                    }
                }

                TaskAsyncHelper.ToUiDispatcher(() =>
                {
                    IsShowOverlay = false; // 播放按钮超时临时解决方案
                });
            }

            TaskAsyncHelper.ToUiDispatcher(() =>
            {
                IsShowOverlay = false; // 播放按钮超时临时解决方案
                // The set of rows changed, so the clear button's enabled state is computed again.
                RaisePropertyChanged(nameof(ClearButtonIsEnabled));
                IsLoading = false;
            });
            NLogHelper.LogDebug("结束获取节目列表");
        }, paramInfo);
    }

    /// <summary>
    /// 设置缩略图方法
    /// </summary>
    /// <param name="programDetaile"></param>
    /// <param name="item"></param>
    private void SetThumbnail(PlayListData programDetaile, ProgramInfo item)
    {
        // Monitoring-control devices get an empty path, which takes priority over any thumbnail
        // URL. This reads CurrentDevice, the device last set while tab 0 was active.
        if (CurrentDevice.GetIsSupportMonitoringControl())
        {
            programDetaile.Thumbpath = string.Empty;
            return;
        }

        // The URL is escaped before binding. A null from the helper falls through to the default
        // image.
        if (!string.IsNullOrEmpty(item.thumbnailUrl))
        {
            //编码URL
            var urlData = URLEscapeDataStringHelper.GetEscapeDataString(item.thumbnailUrl);
            if (urlData != null)
            {
                programDetaile.Thumbpath = urlData;
                return;
            }
        }
        NLogHelper.LogDebug("没有找到缩略图,使用默认图片");
        programDetaile.Thumbpath = "/UI.Resource;component/Image/Common/mediaLoad.png";
    }

    /// <summary>
    /// 清除按钮状态
    /// </summary>
    public bool ClearButtonIsEnabled
    {
        get
        {
            // True when at least one row is selected. False when the list is null or empty.
            return DeviceProgram?.Any(x => x.IsSelected) ?? false;
        }
    }

    /// <summary>
    /// 节目锁选择状态
    /// </summary>
    public bool IsAllSelected
    {
        get
        {
            if (DeviceProgram == null || DeviceProgram.Count == 0)
            {
                return false;
            }
            // USB plug-play rows cannot be selected for deletion, so they are left out, and a list
            // holding only such rows reports false. Example: three normal rows, all selected, plus
            // one USB row gives true.
            var itemsToCheck = DeviceProgram.Where(x => !x.IsUsbPlugPlayProgram).ToList();
            if (itemsToCheck.Count > 0)
            {
                // 使用LINQ的All方法来检查是否所有元素都是选中的
                return itemsToCheck.All(x => x.IsSelected);
            }
            return false;
        }
    }

    /// <summary>
    /// 刷新按文件删除时选中状态
    /// </summary>
    public void RefreshSelect()
    {
        // Called by each row through SelectedAction and after deletions.
        // DataGridHeaderAllCheckAction is invoked without a null test here, so it must be assigned
        // before any row calls this.
        RaisePropertyChanged(nameof(ClearButtonIsEnabled));
        DataGridHeaderAllCheckAction.Invoke(IsAllSelected);
    }
    #endregion 节目列表搜索模块

    #region  节目列表方法
    private ICommand? _refreshDeviceProgram;
    /// <summary>
    /// 刷新设备节目
    /// </summary>
    public ICommand RefreshDeviceProgram
    {
        get
        {
            return _refreshDeviceProgram ?? (_refreshDeviceProgram = new DelegateCommand<object>(OnRefreshDeviceProgram, (arg) => { return true; }));
        }
    }
    /// <summary>
    /// Reloads with an empty request, so only the request's defaults apply, with no keyword or
    /// type. The overlay stays up until GetDeviceProgram's callback clears it.
    /// </summary>
    public void OnRefreshDeviceProgram(object obj)
    {
        IsShowOverlay = true;
        var getDeviceProgramRequest = new GetDeviceProgramRequest
        {
        };
        GetDeviceProgram(GetDeviceProgramRequest.ToDictionary(getDeviceProgramRequest));
    }

    private ICommand? _playCommand;
    /// <summary>
    /// 播放主动更新命令
    /// </summary>
    public ICommand PlayCommand
    {
        get
        {
            return _playCommand ?? (_playCommand = new DelegateCommand<object>(OnPlayCommand, (arg) => { return true; }));
        }
    }

    /// <summary>
    /// USB plug-play rows are refused with a warning whose text depends on whether the row is
    /// playing (StatusCode 1). Other rows are started by Identifier. The result is tracked either
    /// way, and on success the played row becomes 1 and every other row 0.
    /// </summary>
    public void OnPlayCommand(object obj)
    {
        if (obj is PlayListData playListData)
        {
            if (playListData.IsUsbPlugPlayProgram)
            {
                string tip = playListData.StatusCode == 1 ? ResourceDictionaryManager.GetResource("Program_usb_plugplay_no_manual_pause")
                    : ResourceDictionaryManager.GetResource("Program_usb_plugplay_no_manual_play");
                ResultBox.Instance.ShowResult(tip, ResultType.Warning);
                return;
            }
            PlayControlService.Instance.StartPlay(result =>
            {
                MonitorControlTrackingUtil.TrackDeviceAction(
                    TerminalControlOperationType.TerminalControlLoadSolutionStart, DeviceModel,
                    result.IsSuccess, playListData.Identifier, result.OriginalMessage ?? string.Empty);
                if (result.IsSuccess)
                {
                    NLogHelper.LogDebug("播放成功");
                    // Every row is rewritten, so only rows whose Identifier equals the played one
                    // keep StatusCode 1.
                    for (int i = DeviceProgram.Count - 1; i >= 0; i--)
                    {
                        var item = DeviceProgram[i];
                        if (playListData.Identifier == item.Identifier)
                        {
                            item.StatusCode = 1;
                        }
                        else
                        {
                            item.StatusCode = 0;
                        }
                    }
                }
                else
                {
                    NLogHelper.LogDebug("播放失败");
                }
            }, playListData.Identifier);
        }
    }


    private ICommand? _deleteCommand;
    /// <summary>
    /// 删除单文件
    /// </summary>
    public ICommand DeleteCommand
    {
        get
        {
            return _deleteCommand ?? (_deleteCommand = new DelegateCommand<object>(OnDeleteCommand, (arg) => { return true; }));
        }
    }
    /// <summary>
    /// Confirms, then deletes one row: partial-update rows by the number parsed from Name, others
    /// by name and identifier. After success it reloads the counts with SearchText, the list of the
    /// checked type, storage and selection state, then publishes DEVICE_PLAY_Count_CHANGED.
    /// </summary>
    public void OnDeleteCommand(object obj)
    {
        if (obj is PlayListData playListData)
        {
            if (playListData.IsUsbPlugPlayProgram)
            {
                return;
            }
            ShowDialogWindow(DialogType.YesNo, ResourceDictionaryManager.GetResource("Control_ProgramDeleteWarning"), ResourceDictionaryManager.GetResource("Control_ProgramDeleteTips"), confirmCallback: () =>
            {
                var solutionListData = new SolutionListData();
                if (playListData.DeviceProgramType == DeviceProgramType.PartialUpdate)
                {
                    try
                    {
                        // A name that is not a valid Int32 throws here. The catch logs it and the
                        // delete request is still sent without that entry.
                        solutionListData.PartialUpdates.Add(Convert.ToInt32(playListData.Name));
                    }
                    catch (Exception ex)
                    {
                        NLogHelper.LogError("PartialUpdates Add Exception" + ex.Message + ex.StackTrace);
                    }
                }
                else
                {
                    var solution = new SolutionData { name = playListData.Name, identifier = playListData.Identifier };
                    solutionListData.Solutions.Add(solution);
                }

                DeviceProgramService.Instance.Delete(solutionListData, result =>
                {
                    if (result.IsSuccess)
                    {
                        NLogHelper.LogDebug("删除成功");
                        GetProgramCounts(SearchText);
                        RefreshCuurentList();
                        OnGetStoreSpace(null);
                        RefreshSelect();
                        // The payload holds only Solutions, so a partial-update delete publishes
                        // an empty list.
                        MessageCenter.Instance.Publish("DEVICE_PLAY_Count_CHANGED", new MessageEventArgs("DEVICE_PLAY_Count_CHANGED", solutionListData.Solutions));
                        UpdateProgramListTitle();
                    }
                    else
                    {
                        NLogHelper.LogDebug("删除失败");
                    }
                });
            }, cancelCallback: () =>
            {
                NLogHelper.LogDebug("用户取消操作");
            });
        }
    }

    private ICommand? _AreAllItemsSelectedCommand;

    /// <summary>
    /// 多选删除
    /// </summary>
    public ICommand AreAllItemsSelectedCommand
    {
        get
        {
            return _AreAllItemsSelectedCommand ?? (_AreAllItemsSelectedCommand = new DelegateCommand<object>(OnAreAllItemsSelected, (arg) => { return true; }));
        }
    }

    /// <summary>
    /// Gathers every selected row that is not USB plug-play into one delete request and asks for
    /// confirmation only when at least one row was gathered.
    /// </summary>
    public void OnAreAllItemsSelected(object obj)
    {
        NLogHelper.LogDebug("进行多选删除");
        if (DeviceProgram == null || DeviceProgram.Count == 0)
        {
            NLogHelper.LogDebug("列表为空");
            return;
        }
        var solutionListData = new SolutionListData();
        foreach (var item in DeviceProgram)
        {
            if (!item.IsUsbPlugPlayProgram && item.IsSelected)
            {
                if (item.DeviceProgramType == DeviceProgramType.PartialUpdate)
                {
                    // Partial-update rows are identified by their Name read as an integer, as in
                    // the single delete.
                    solutionListData.PartialUpdates.Add(Convert.ToInt32(item.Name));
                }
                else
                {
                    var solution = new SolutionData { name = item.Name, identifier = item.Identifier };
                    solutionListData.Solutions.Add(solution);
                }
            }
        }

        if (solutionListData.Solutions.Count > 0 || solutionListData.PartialUpdates.Count > 0)
        {
            ShowDialogWindow(DialogType.YesNo, ResourceDictionaryManager.GetResource("Control_ProgramDeleteWarning"), ResourceDictionaryManager.GetResource("Control_ProgramDeleteTips"), confirmCallback: () =>
            {
                //直接使用反馈接口删除
                DeviceProgramService.Instance.Delete(solutionListData, result =>
                {
                    if (result.IsSuccess)
                    {
                        NLogHelper.LogDebug("删除成功");
                        // If the remaining rows were all selected, the list is cleared at once
                        // instead of waiting for the reload. Counts are then refreshed without a
                        // keyword.
                        if (IsAllSelected)
                        {
                            DeviceProgram?.Clear();
                        }
                        GetProgramCounts();
                        RefreshCuurentList();
                        OnGetStoreSpace(null);
                        RefreshSelect();
                        MessageCenter.Instance.Publish("DEVICE_PLAY_Count_CHANGED", new MessageEventArgs("DEVICE_PLAY_Count_CHANGED", solutionListData.Solutions));
                    }
                    else
                    {
                        NLogHelper.LogDebug("删除失败");
                    }
                });
            }, cancelCallback: () =>
            {
                NLogHelper.LogDebug("用户取消操作");
            });
        }
        else
        {
            NLogHelper.LogDebug("未选择节目进行删除");
        }
    }

    /// <summary>
    /// 清除非USB即插即用媒体后，按「全部」类型刷新列表，避免仅重置页签状态未真正拉取数据。
    /// </summary>
    private void RequestRereadDeviceProgramAfterClearIfNeeded(
        bool hadUsbPlugPlayProgram,
        GetDeviceProgramRequest getDeviceProgramRequest)
    {
        // Only a list that held USB plug-play rows is re-read; otherwise the caller's local edits
        // stand. The request from OnClear has PageSize int.MaxValue, so the whole list comes back
        // in one reply.
        if (!hadUsbPlugPlayProgram)
        {
            return;
        }

        IsShowOverlay = true;
        GetDeviceProgram(GetDeviceProgramRequest.ToDictionary(getDeviceProgramRequest));
    }

    private ICommand? _ClearCommand;
    /// <summary>
    /// 清除命令
    /// </summary>
    public ICommand ClearCommand
    {
        get
        {
            return _ClearCommand ?? (_ClearCommand = new DelegateCommand<object>(OnClear, (arg) => { return true; }));
        }
    }
    /// <summary>
    /// Offers two clear options in a selection dialog. Index 0 removes everything except what is
    /// playing, and rows with StatusCode 1 stay in the local list. Index 1 deletes all media. The
    /// texts differ for monitoring-control devices.
    /// </summary>
    public void OnClear(object obj)
    {
        var itemSources = new ObservableCollection<DialogSelectTypeViewModel.DialogSelectedItem>();
        if (DeviceModelExtension.GetIsSupportMonitoringControl(CurrentDevice))
        {
            itemSources.Add(new DialogSelectTypeViewModel.DialogSelectedItem { Index = 0, Content = ResourceDictionaryManager.GetResource("Control_ClearPartialUpdateTips") });
            itemSources.Add(new DialogSelectTypeViewModel.DialogSelectedItem { Index = 1, Content = ResourceDictionaryManager.GetResource("Control_ClearAllPartialUpdateTips") });
        }
        else
        {
            itemSources.Add(new DialogSelectTypeViewModel.DialogSelectedItem { Index = 0, Content = ResourceDictionaryManager.GetResource("Control_ClearProgramTips") });
            itemSources.Add(new DialogSelectTypeViewModel.DialogSelectedItem { Index = 1, Content = ResourceDictionaryManager.GetResource("Control_ClearAllProgramTips") });
        }


        ShowDialogSelectTypeWindow(DialogType.OkCancel, ResourceDictionaryManager.GetResource("Control_ClearTips"), itemSources, confirmCallback: (dialogSelectedItem) =>
        {
            MonitorControlTrackingUtil.TrackDeviceEntryClick(
                TerminalControlOperationType.TerminalControlClearSolutionList, DeviceModel);
            var getDeviceProgramRequest = new GetDeviceProgramRequest
            {
                PageSize = int.MaxValue
            };

            // Captured before the delete because the list changes in the callback. It decides both
            // the message payload and whether the list is re-read.
            var hadUsbPlugPlayProgram = DeviceProgram?.Any(x => x.IsUsbPlugPlayProgram) ?? false;
            if (dialogSelectedItem.Index == 0)
            {
                DeviceProgramService.Instance.DeleteDeviceAllMediaNotContainPlay(result =>
                {
                    if (result.IsSuccess)
                    {
                        List<SolutionData> SolutionList = new List<SolutionData>();

                        NLogHelper.LogDebug("删除成功");
                        ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Debug_SetSuccessTip"), ResultType.Success);
                        if (DeviceProgram != null)
                        {
                            // Drops the rows that are neither playing nor USB plug-play and turns
                            // them into the solution list for the message. ToList takes a
                            // snapshot, so removing from DeviceProgram does not disturb the
                            // enumeration.
                            var notPlayPrograms = DeviceProgram.Where(x => x.StatusCode != 1 && !x.IsUsbPlugPlayProgram).ToList();
                            notPlayPrograms.ForEach(x => DeviceProgram.Remove(x));
                            SolutionList = GetDeleteSolutionData(notPlayPrograms);
                        }

                        GetProgramCounts();
                        OnGetStoreSpace(null);
                        //refresh Monitor CountProgram.
                        if (hadUsbPlugPlayProgram && DeviceModel != null)
                            MessageCenter.Instance.Publish("DEVICE_PLAY_Count_CHANGED", new MessageEventArgs("DEVICE_PLAY_Count_CHANGED", DeviceModel));
                        else
                            MessageCenter.Instance.Publish("DEVICE_PLAY_Count_CHANGED", new MessageEventArgs("DEVICE_PLAY_Count_CHANGED", SolutionList));

                        // When USB rows existed, the message above carries the device instead of
                        // the solutions, and the list is then re-read in full.
                        UpdateProgramListTitle();
                        RequestRereadDeviceProgramAfterClearIfNeeded(hadUsbPlugPlayProgram, getDeviceProgramRequest);
                    }
                    else
                    {
                        NLogHelper.LogDebug("删除失败");
                        ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Debug_SetFailedTip"), ResultType.Error);
                    }
                });

            }
            else
            {
                // Deleting everything clears the list locally. The count message is published only
                // when a device is set.
                DeviceProgramService.Instance.DeleteAllMedia(result =>
                {
                    if (result.IsSuccess)
                    {
                        NLogHelper.LogDebug("删除成功");
                        ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Debug_SetSuccessTip"), ResultType.Success);
                        DeviceProgram?.Clear();
                        GetProgramCounts();
                        OnGetStoreSpace(null);
                        //refresh Monitor CountProgram.
                        if (DeviceModel != null)
                            MessageCenter.Instance.Publish("DEVICE_PLAY_Count_CHANGED", new MessageEventArgs("DEVICE_PLAY_Count_CHANGED", DeviceModel));
                        UpdateProgramListTitle();
                        RequestRereadDeviceProgramAfterClearIfNeeded(hadUsbPlugPlayProgram, getDeviceProgramRequest);
                    }
                    else
                    {
                        NLogHelper.LogDebug("删除失败");
                        ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Debug_SetFailedTip"), ResultType.Error);
                    }
                });
            }
            // Runs as soon as the request is sent, before its callback, so it reflects the list at
            // that moment; the callback's own updates come later.
            RaisePropertyChanged(nameof(ClearButtonIsEnabled));
        }, cancelCallback: () =>
        {
            NLogHelper.LogDebug("用户取消操作");
        });
    }

    private ICommand? _getAllTypeDataCommand;
    /// <summary>
    ///  查看全部
    /// </summary>
    public ICommand GetAllTypeDataCommand
    {
        get
        {
            return _getAllTypeDataCommand ?? (_getAllTypeDataCommand =
              new DelegateCommand<object>(OnGetAllTypeData, (arg) => { return true; }));
        }
    }
    /// <summary>
    /// Each type switch follows one pattern: build a request with SearchText as keyword when
    /// non-empty, refresh counts, load the list, reset page and notify the view. Here ProgramType
    /// is left at the request's default.
    /// </summary>
    private void OnGetAllTypeData(object obj)
    {
        NLogHelper.LogDebug("切换全部节目");
        var getDeviceProgramRequest = new GetDeviceProgramRequest();
        if (!string.IsNullOrEmpty(SearchText))
        {
            getDeviceProgramRequest.CompleteKeyword = SearchText;
        }
        GetProgramCounts(SearchText);
        this.GetDeviceProgram(GetDeviceProgramRequest.ToDictionary(getDeviceProgramRequest));
        page = 2;
        RefreshDeviceProgramType(DeviceProgramType.All);
    }

    private ICommand? _getProgramTypeDataCommand;
    /// <summary>
    ///  查看节目
    /// </summary>
    public ICommand GetProgramTypeDataCommand
    {
        get
        {
            return _getProgramTypeDataCommand ?? (_getProgramTypeDataCommand =
              new DelegateCommand<object>(OnGetProgramTypeData, (arg) => { return true; }));
        }
    }
    /// <summary>
    /// Same pattern, filtered to DeviceProgramType.Program.
    /// </summary>
    private void OnGetProgramTypeData(object obj)
    {
        NLogHelper.LogDebug("切换节目");
        var getDeviceProgramRequest = new GetDeviceProgramRequest();
        if (!string.IsNullOrEmpty(SearchText))
        {
            getDeviceProgramRequest.CompleteKeyword = SearchText;
        }
        GetProgramCounts(SearchText);
        getDeviceProgramRequest.ProgramType = DeviceProgramType.Program;
        this.GetDeviceProgram(GetDeviceProgramRequest.ToDictionary(getDeviceProgramRequest));
        page = 2;
        RefreshDeviceProgramType(DeviceProgramType.Program);
    }

    private ICommand? _getScheduleTypeDataCommand;
    /// <summary>
    ///  查看排期
    /// </summary>
    public ICommand GetScheduleTypeDataCommand
    {
        get
        {
            return _getScheduleTypeDataCommand ?? (_getScheduleTypeDataCommand =
              new DelegateCommand<object>(OnGetScheduleTypeData, (arg) => { return true; }));
        }
    }
    /// <summary>
    /// Same pattern, filtered to DeviceProgramType.Schedule.
    /// </summary>
    private void OnGetScheduleTypeData(object obj)
    {
        NLogHelper.LogDebug("切换排期节目");
        var getDeviceProgramRequest = new GetDeviceProgramRequest();
        if (!string.IsNullOrEmpty(SearchText))
        {
            getDeviceProgramRequest.CompleteKeyword = SearchText;
        }
        GetProgramCounts(SearchText);
        getDeviceProgramRequest.ProgramType = DeviceProgramType.Schedule;
        this.GetDeviceProgram(GetDeviceProgramRequest.ToDictionary(getDeviceProgramRequest));
        page = 2;
        RefreshDeviceProgramType(DeviceProgramType.Schedule);
    }

    private ICommand? _getPartialUpdateTypeDataCommand;
    /// <summary>
    ///  查看局部更新
    /// </summary>
    public ICommand GetPartialUpdateTypeDataCommand
    {
        get
        {
            return _getPartialUpdateTypeDataCommand ?? (_getPartialUpdateTypeDataCommand =
              new DelegateCommand<object>(OnGetPartialUpdateTypeData, (arg) => { return true; }));
        }
    }
    /// <summary>
    /// Same pattern, filtered to DeviceProgramType.PartialUpdate.
    /// </summary>
    private void OnGetPartialUpdateTypeData(object obj)
    {
        NLogHelper.LogDebug("切换局部更新");
        var getDeviceProgramRequest = new GetDeviceProgramRequest();
        if (!string.IsNullOrEmpty(SearchText))
        {
            getDeviceProgramRequest.CompleteKeyword = SearchText;
        }
        GetProgramCounts(SearchText);
        getDeviceProgramRequest.ProgramType = DeviceProgramType.PartialUpdate;
        this.GetDeviceProgram(GetDeviceProgramRequest.ToDictionary(getDeviceProgramRequest));
        page = 2;
        RefreshDeviceProgramType(DeviceProgramType.PartialUpdate);
    }

    /// <summary>
    /// The setters keep at most one flag true, so the order of checks matters only in wording. When
    /// none is set, which unchecking can cause, the result falls back to All.
    /// </summary>
    public DeviceProgramType GetCurrentType()
    {
        if (ProgramTypeIsChecked)
        {
            return DeviceProgramType.Program;
        }
        else if (AllTypeIsChecked)
        {
            return DeviceProgramType.All;
        }
        else if (ScheduleTypeIsChecked)
        {
            return DeviceProgramType.Schedule;
        }
        else if (PartialUpdateTypeIsChecked)
        {
            return DeviceProgramType.PartialUpdate;
        }

        return DeviceProgramType.All;
    }

    /// <summary>
    /// Receives the list type after every switch or search so the view can show the matching
    /// filter.
    /// </summary>
    public Action<DeviceProgramType>? SelectListTypeAction
    {
        get; set;
    }

    public Action<bool>? DataGridHeaderAllCheckAction
    {
        get; set;
    }
    /// <summary>
    /// Also resets the header checkbox to unchecked, since the list was just replaced.
    /// </summary>
    private void RefreshDeviceProgramType(DeviceProgramType deviceProgramType)
    {
        SelectListTypeAction?.Invoke(deviceProgramType);
        RaisePropertyChanged(nameof(ClearButtonIsEnabled));
        DataGridHeaderAllCheckAction?.Invoke(false);
    }

    /// <summary>
    /// 刷新当前类型的节目列表
    /// </summary>
    private void RefreshCuurentList()
    {
        // Reloads the checked type with the current SearchText after deletes. The switch covers
        // all four values GetCurrentType can return.
        switch (GetCurrentType())
        {
            case DeviceProgramType.All:
                OnGetAllTypeData(null);
                break;
            case DeviceProgramType.Program:
                OnGetProgramTypeData(null);
                break;
            case DeviceProgramType.Schedule:
                OnGetScheduleTypeData(null);
                break;
            case DeviceProgramType.PartialUpdate:
                OnGetPartialUpdateTypeData(null);
                break;
        }
    }

    #endregion 节目列表方法

    #region 通用方法

    /// <summary>
    /// 显示多选单选弹窗
    /// </summary>
    /// <param name="dialogType"></param>
    /// <param name="content"></param>
    private void ShowDialogSelectTypeWindow(DialogType dialogType, string content, ObservableCollection<DialogSelectTypeViewModel.DialogSelectedItem> observable, Action<DialogSelectTypeViewModel.DialogSelectedItem>? confirmCallback = null, Action? cancelCallback = null)
    {
        // ShowDialog is modal, so this returns only after the window closes, and the callbacks are
        // handed over before it opens. If the DataContext is not the expected view model, no
        // dialog appears and neither callback runs.
        var container = new DialogSelectTypeWindow();
        if (container.DataContext is DialogSelectTypeViewModel viewModel)
        {
            viewModel.SetSeeting(dialogType, content, observable!, confirmCallback, cancelCallback);
            container.ShowDialog();
        }
    }

    /// <summary>
    /// 显示弹窗
    /// </summary>
    /// <param name="content"></param>
    /// <param name="confirm"></param>
    private void ShowDialogWindow(DialogType dialogType, string content = "", string contentTip = "", Action? confirmCallback = null, Action? cancelCallback = null)
    {
        // Empty content or tip falls back to generic localized warning texts.
        var DialogWindow = new DialogWindow(true);
        if (DialogWindow.DataContext is DialogBoxViewModel viewModel)
        {
            viewModel.SetDialogType(dialogType);
            if (string.IsNullOrEmpty(content))
            {
                content = ResourceDictionaryManager.GetResource("ScreenCtl_CommonWarning");
            }
            if (string.IsNullOrEmpty(contentTip))
            {
                contentTip = ResourceDictionaryManager.GetResource("ScreenCtl_CommonWarningmsg");
            }
            viewModel.Content = content;
            viewModel.ContentTip = contentTip;
            viewModel.TipsVisibility = Visibility.Visible;
            viewModel.CancelCallback = cancelCallback;
            viewModel.ConfirmCallback = confirmCallback;
            DialogWindow.ShowDialog();
        }
    }

    #endregion 通用方法

    #region 重写函数
    public override string GetTitle()
    {
        return ResourceDictionaryManager.GetResource("Control_PlayManagement");
    }

    /// <summary>
    /// Tab 0 starts the debounced search and returns the storage result. The search fires about 300
    /// ms later, after UpdateStorageInfo has already cleared the list. Other tabs pass true to the
    /// injected load command and report false.
    /// </summary>
    public override async Task<bool> OnReadBack()
    {
        if (SelectedTabIndex == 0)
        {
            SearchDeviceProgram.Execute(null);
            return await UpdateStorageInfo();
        }
        else
        {
            if (_playControlLoadDataCommand != null && _playControlLoadDataCommand.CanExecute(true))
            {
                _playControlLoadDataCommand.Execute(true);
            }
        }

        return false;
    }

    /// <summary>
    /// Tab 0 has nothing to apply and reports true. Other tabs run the injected set command and
    /// report false whatever its outcome.
    /// </summary>
    public override Task<bool> OnApply()
    {
        if (SelectedTabIndex == 0)
        {
            return Task.FromResult(true);
        }
        else
        {
            if (_playControlSetDataCommand!= null && _playControlSetDataCommand.CanExecute( null))
            {
                _playControlSetDataCommand.Execute(null);
            }
        }

        return Task.FromResult(false);
    }

    /// <summary>
    /// Setting the same index is ignored. A real change is tracked once per new value while
    /// _isProgramTabTrackingReady is set. Then the host's apply button is hidden for tab 0 or shown
    /// for other tabs, and other tabs reload through the injected command.
    /// </summary>
    public int SelectedTabIndex
    {
        get { return _selectIndex; }
        set
        {
            if (_selectIndex == value) return;
            _selectIndex = value;
            RaisePropertyChanged(nameof(SelectedTabIndex));
            
            // 标签切换埋点 - 只在页面完全准备好后且标签真正发生变化时记录
            if (_isProgramTabTrackingReady && _lastTrackedTabIndex != value)
            {
                // Stored before tracking so that a nested set with the same value is not tracked
                // twice.
                _lastTrackedTabIndex = value; // 先更新状态
                MonitorControlTrackingUtil.TrackDeviceEntryClick(
                    value == 0 ? TerminalControlOperationType.TerminalControlProgramTabClick : TerminalControlOperationType.TerminalControlPlayControlTabClick, 
                    DeviceModel);
            }
            
            if (value == 0)
            {
                onUpdateParentHandle?.Invoke(new MonitorHomeSettingUpdateInfo { IsShowApplyBtn = false });
                //播放管理不需要刷新  OnUpdateCommand后初始化
            }
            else
            {
                onUpdateParentHandle?.Invoke(new MonitorHomeSettingUpdateInfo { IsShowApplyBtn = true });
                if (_playControlLoadDataCommand != null && _playControlLoadDataCommand.CanExecute(null))
                {
                    _playControlLoadDataCommand.Execute(null);
                }
            }
        }
    }

    private int _selectIndex;

    private ICommand? _playControlLoadDataCommand;

    private ICommand? _playControlSetDataCommand;

    /// <summary>
    /// Until this is called, tab switches and read-back on the play-control tab do nothing.
    /// </summary>
    public void SetPlayControlLoadDataCommand(ICommand command)
    {
        _playControlLoadDataCommand = command;
    }

    /// <summary>
    /// Until this is called, OnApply on the play-control tab does nothing and returns false.
    /// </summary>
    public void SetPlayControlSetDataCommand(ICommand command)
    {
        _playControlSetDataCommand = command;
    }
    
    // 标志位：表示页面是否已经完全加载并且可以进行标签埋点
    private bool _isProgramTabTrackingReady = false;
    
    // 记录上一次标签埋点的索引，避免切换过程中的重复埋点
    private int _lastTrackedTabIndex = -1;

    private ICommand _tabSelectionChangedCommand;
    public ICommand TabSelectionChangedCommand => _tabSelectionChangedCommand ??
        (_tabSelectionChangedCommand = new DelegateCommand<object>(OnTabSelectionChanged, _ => true));
    private void OnTabSelectionChanged(object parameter)
    {
    }
    #endregion 重写函数

    /// <summary>
    /// 刷新节目列表标题
    /// </summary>
    private void UpdateProgramListTitle()
    {
        // Example: with counts visible, All checked and TotalCount 12, the title is the localized
        // All label followed by (12); with counts hidden it is the label alone. If no filter is
        // checked, the title keeps its previous value.
        string format = string.Empty;
        if (AllTypeCountVisibility)
        {
            format = "{0}({1})";
        }
        else
        {
            format = "{0}";
        }

        if (AllTypeIsChecked)
        {
            ProgramListTitle = string.Format(format, ResourceDictionaryManager.GetResource("All"), TotalCount);
        }
        else if (ProgramTypeIsChecked)
        {
            ProgramListTitle = string.Format(format, ResourceDictionaryManager.GetResource("Text_Program"), ProgramCount);
        }
        else if (ScheduleTypeIsChecked)
        {
            ProgramListTitle = string.Format(format, ResourceDictionaryManager.GetResource("Text_Schedule"), ScheduleCount);
        }
        else if (PartialUpdateTypeIsChecked)
        {
            ProgramListTitle = string.Format(format, ResourceDictionaryManager.GetResource("Text_PartialUpdate"), PartialUpdateCount);
        }
    }

    /// <summary>
    /// Subscribes at DataBind dispatcher priority. OnUnLoad removes the same handler delegate.
    /// </summary>
    public override void OnLoaded()
    {
        base.OnLoaded();
        MessageCenter.Instance.Subscribe(
            "DEVICE_PLAY_STATUS_CHANGED",
            OnDevicePlayStatusChangedAction,
            subscriberRequiresSTA: false,
            dispatcherPriority: DispatcherPriority.DataBind);
    }

    public override void OnUnLoad()
    {
        MessageCenter.Instance.Unsubscribe("DEVICE_PLAY_STATUS_CHANGED", OnDevicePlayStatusChangedAction);
        base.OnUnLoad();
    }

    /// <summary>
    /// Returns an empty list for null or empty input; otherwise one SolutionData per row, with name
    /// and identifier copied over.
    /// </summary>
    private List<SolutionData> GetDeleteSolutionData(IEnumerable<PlayListData?>? playListDatas)
    {
        List<SolutionData> SolutionList = new List<SolutionData>();
        if (playListDatas is null) return SolutionList;
        if (playListDatas.ToArray().Length == 0) return SolutionList;
        if (playListDatas is not null)
        {
            foreach (var item in playListDatas)
            {
                SolutionList.Add(new SolutionData() { name = item.Name, identifier = item.Identifier });
            }
        }
        return SolutionList;
    }

    /// <summary>
    /// Applies a pushed play event to the list; events for another Sn or an unknown ProgramId are
    /// ignored. PlayType 0, 1 or 3 maps to 1, 4 maps to 2, anything else to 0. Every row at 1 is
    /// reset to 0 before the matched row gets its new code. Example: PlayType 4 for row B while row
    /// A plays leaves A at 0 and B at 2.
    /// </summary>
    private void OnDevicePlayStatusChangedAction(object sender, MessageEventArgs e)
    {
        var newData = e.Data;
        if (newData is WSPlayEvent wsPlayEvent)
        {
            if (wsPlayEvent.Sn == DeviceModel?.Sn)
            {
                // 获取整数值
                var playListData =
                    DeviceProgram?.FirstOrDefault(x => x.ProgramId == wsPlayEvent.Id);
                if (playListData != null)
                {
                    var statusCode = 0;
                    switch (wsPlayEvent.PlayType)
                    {
                        case 0: // 普通
                        case 1: // 定时
                        case 3: // 插播
                            statusCode = 1; // 1：播放中，2：暂停中，0：未播放
                            break;
                        case 4: // 暂停
                            statusCode = 2; // 1：播放中，2：暂停中，0：未播放
                            break;
                        default:
                            statusCode = 0; // 0：未播放
                            break;
                    }
                    foreach (var a in DeviceProgram?.Where(x => x.StatusCode == 1) ?? Enumerable.Empty<PlayListData>())
                    {
                        a.StatusCode = 0;
                    }

                    playListData.StatusCode = statusCode;
                }
            }
        }
    }
}
