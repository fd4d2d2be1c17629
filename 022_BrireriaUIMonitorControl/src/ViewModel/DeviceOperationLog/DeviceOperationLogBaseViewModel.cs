/*
 * Backs a device log screen with two tabs, alarm records and run records, paging each list from
 * the selected device's log repository and exporting every matching record to an .xlsx file.
 * Selecting a device, switching tab, paging, sorting and changing a filter all pass through
 * CanLoadSelectedDeviceLogs, which also sets the empty-list hint. They then call LoadAlarmLogList
 * or LoadOperationLogList, whose callbacks refill the bound collections on the UI thread only if
 * the same device is still selected. ResetAllFilters and RefreshLocalizedState set many properties
 * in a row and raise suppression flags so those setters do not each send a request. The view must
 * call OnLoaded and OnUnLoad to attach and detach the language handler, and export runs on a
 * BackgroundWorker that fetches all pages in 30-row batches and writes the sheet with NPOI.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Practices.Composite.Presentation.Commands;
using Microsoft.Win32;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Brireria.Base.Log;
using Brireria.Base.Uitls.Models;
using Brireria.Base.Utils.Helper;
using Brireria.Base.Utils.Models;
using Brireria.Core.Device;
using Brireria.Core.Device.Log;
using Brireria.Core.Device.Log.Model;
using brireria.Core.Device;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;
using Brireria.Bll.Model.Device;
using Brireria.UI.Common.Component;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.View;
using Brireria.UI.Common.ViewModel;
using Brireria.UI.Device.ViewModel;
using Brireria.UI.MonitorControl.Helper;
using Brireria.UI.MonitorControl.Models;
using Config;
using Config.Models;

namespace Brireria.UI.MonitorControl.ViewModel.DeviceOperationLog
{
    public class DeviceOperationLogBaseViewModel : ViewModelBase
    {
        /// <summary>
        /// Outcome of checking whether logs may be fetched for a device: CanLoad gates every
        /// request, and TipResourceKey names the hint that replaces both empty-list messages, or is
        /// null when the default messages should show.
        /// </summary>
        private readonly record struct DeviceLogAccessResult(bool CanLoad, string TipResourceKey);

        // 存储操作源列表
        private List<int> _operationLogSources;
        /// <summary>
        /// True while LangChanged is attached to CommonAppConfig.AppLanguageChanged; OnLoaded and
        /// OnUnLoad use it so the handler is attached at most once and detached only when it is
        /// attached.
        /// </summary>
        private bool _languageSubscribed;
        /// <summary>
        /// While true, the SelectedRecordTypes and SelectedResult setters only store the new item
        /// and skip reloading run records; ResetAllFilters and RefreshLocalizedState raise it while
        /// they reassign both selections.
        /// </summary>
        private bool _suppressOperationLogReload;
        /// <summary>
        /// While true, the source-filter callback, both date-range callbacks and the alarm type and
        /// result check setters skip their reloads; only ResetAllFilters raises it.
        /// </summary>
        private bool _suppressFilterReload;
        /// <summary>
        /// Resource key of the access hint from the last access check, or null when logs may load;
        /// RefreshEmptyMessages resolves it each time, so a language change retranslates the same
        /// hint.
        /// </summary>
        private string _deviceAccessTipResourceKey;
        #region 告警记录数据属性
        /// <summary>
        /// Total alarm records reported by the server for the current query; zeroed by ClearLogData
        /// and ResetAllFilters.
        /// </summary>
        private int _alarmLogTotalCount =0;

        public int AlarmLogTotalCount
        {
            get => _alarmLogTotalCount;
            set => SetProperty(ref _alarmLogTotalCount, value);
        }

        /// <summary>
        /// 1-based alarm page sent in each request; each successful response overwrites it with the
        /// server's CurrentPage.
        /// </summary>
        private int _alarmLogCurrentPage = 1;

        public int AlarmLogCurrentPage
        {
            get => _alarmLogCurrentPage;
            set => SetProperty(ref _alarmLogCurrentPage, value);
        }

        /// <summary>
        /// 告警记录页码改变
        /// </summary>
        public ICommand AlarmLogPageChangedCommand => new DelegateCommand<object>(OnAlarmLogPageChanged, arg => true);

        /// <summary>
        /// The pager argument must be a boxed int or the cast throws InvalidCastException. The page
        /// is stored even when the device cannot load, so the next allowed load uses it.
        /// LoadAlarmLogList is called with its default argument, so sorting returns to alarm time.
        /// </summary>
        private void OnAlarmLogPageChanged(object obj)
        {
            AlarmLogCurrentPage = (int)obj;
            if (CanLoadSelectedDeviceLogs())
            {
                LoadAlarmLogList();
            }
        }

        /// <summary>
        /// 告警记录页容量改变
        /// </summary>
        public ICommand AlarmLogPageSizeChangedCommand => new DelegateCommand<object>(OnAlarmLogPageSizeChanged, arg => true);

        /// <summary>
        /// The new size passes through AlarmPageSize, which caps it at 30; the page number is kept
        /// as it was.
        /// </summary>
        private void OnAlarmLogPageSizeChanged(object obj)
        {
            AlarmPageSize = (int)obj;
            if (CanLoadSelectedDeviceLogs())
            {
                LoadAlarmLogList();
            }
        }
        #endregion
        #region 操作日志数据属性
        /// <summary>
        /// Total run records reported by the server for the current query; zeroed together with the
        /// alarm total.
        /// </summary>
        private int _operationLogTotalCount =0;

        public int OperationLogTotalCount
        {
            get => _operationLogTotalCount;
            set => SetProperty(ref _operationLogTotalCount, value);
        }

        /// <summary>
        /// 1-based run-record page; set back to 1 by a source-filter change and by ResetAllFilters,
        /// and replaced by the server's CurrentPage on each response.
        /// </summary>
        private int _operationLogCurrentPage = 1;

        public int OperationLogCurrentPage
        {
            get => _operationLogCurrentPage;
            set => SetProperty(ref _operationLogCurrentPage, value);
        }

        /// <summary>
        /// Localized format strings for the pager's total and page-size labels, read again after a
        /// language change.
        /// </summary>
        private string _totalCountFormat;

        public string TotalCountFormat
        {
            get => _totalCountFormat;
            set => SetProperty(ref _totalCountFormat, value);
        }

        private string _pageSizeFormat;

        public string PageSizeFormat
        {
            get => _pageSizeFormat;
            set => SetProperty(ref _pageSizeFormat, value);
        }

        /// <summary>
        /// 操作日志页码改变
        /// </summary>
        public ICommand OperationLogPageChangedCommand => new DelegateCommand<object>(OnOperationLogPageChanged, arg => true);

        /// <summary>
        /// Same flow as the alarm pager: the argument must be a boxed int, and the run-record list
        /// reloads only when the device passes the access check.
        /// </summary>
        private void OnOperationLogPageChanged(object obj)
        {
            OperationLogCurrentPage = (int)obj;
            if (CanLoadSelectedDeviceLogs())
            {
                LoadOperationLogList();
            }
        }

        /// <summary>
        /// 操作日志页容量改变
        /// </summary>
        public ICommand OperationLogPageSizeChangedCommand => new DelegateCommand<object>(OnOperationLogPageSizeChanged, arg => true);

        /// <summary>
        /// The size goes through OperationPageSize, which stores anything above 30 as 30.
        /// </summary>
        private void OnOperationLogPageSizeChanged(object obj)
        {
            OperationPageSize = (int)obj;
            if (CanLoadSelectedDeviceLogs())
            {
                LoadOperationLogList();
            }
        }
        #endregion
        #region Property / Command

        /// <summary>
        /// Date range for the alarm tab; its start and end days bound every alarm request and the
        /// alarm export, and its CallbackAction reloads the alarm list.
        /// </summary>
        private RepeatMode _alarmRepeatModeInfo = new RepeatMode();

        public RepeatMode AlarmRepeatModeInfo 
        { 
            get => _alarmRepeatModeInfo; 
            set => SetProperty(ref _alarmRepeatModeInfo, value);
        }

        /// <summary>
        /// Date range for the run-record tab, used the same way by run-record requests and export.
        /// </summary>
        private RepeatMode _operationLogRepeatModeInfo = new RepeatMode();

        public RepeatMode OperationLogRepeatModeInfo 
        { 
            get => _operationLogRepeatModeInfo; 
            set => SetProperty(ref _operationLogRepeatModeInfo, value);
        }

        // 静态只读集合：只初始化一次，语言切换时可安全复用
        private static readonly ReadOnlyCollection<int> _recordTypeValues =
            new(new List<int>
            {
                0, 100, 101, 102, 103, 104, 105, 106, 107,
                108, 109, 110, 111, 112, 113, 114
            });

        // 静态只读集合
        private static readonly ReadOnlyCollection<int> _resultValues =
            new(new List<int>
            {
                2, // 全部
                0, // 完成
                1  // 失败
            });

        /// <summary>
        /// Options of the run-record type filter, one per code in _recordTypeValues and in that
        /// order, with 0 as the all-types entry. The same item instances are kept while the view
        /// model lives; a language change only renames them.
        /// </summary>
        private ObservableCollection<CustomKeyValueItem<int>> _recordTypes = new ObservableCollection<CustomKeyValueItem<int>>();

        /// <summary>
        /// 筛选列表 - 类型
        /// </summary>
        public ObservableCollection<CustomKeyValueItem<int>> RecordTypes
        {
            get { return _recordTypes; }
            set { SetProperty(ref _recordTypes, value); }
        }

        private CustomKeyValueItem<int> _selectedRecordTypes;

        /// <summary>
        /// 筛选列表 - 选中的类型
        /// </summary>
        public CustomKeyValueItem<int> SelectedRecordTypes
        {
            get => _selectedRecordTypes;
            set
            {
                // Any assignment that is not suppressed reloads run records, including null, which
                // LoadOperationLogList treats as no type filter. The load runs only if the device
                // passes the access check, which also refreshes the empty-list hint.
                SetProperty(ref _selectedRecordTypes, value);
                if (!_suppressOperationLogReload && CanLoadSelectedDeviceLogs())
                {
                    LoadOperationLogList();
                }
            }
        }

        /// <summary>
        /// Options of the run-record result filter, in the order all, completed, failed.
        /// </summary>
        private ObservableCollection<CustomKeyValueItem<int>> _results = new ObservableCollection<CustomKeyValueItem<int>>();

        /// <summary>
        /// 筛选列表 - 结果
        /// </summary>
        public ObservableCollection<CustomKeyValueItem<int>> Results
        {
            get { return _results; }
            set { SetProperty(ref _results, value); }
        }

        private CustomKeyValueItem<int> _selectedResult;

        /// <summary>
        /// 筛选列表 - 选中的结果
        /// </summary>
        public CustomKeyValueItem<int> SelectedResult
        {
            get => _selectedResult;
            set
            {
                // The value 2 means no result filter; other values are sent as OperateResult on
                // the next load.
                SetProperty(ref _selectedResult, value);
                if (!_suppressOperationLogReload && CanLoadSelectedDeviceLogs())
                {
                    LoadOperationLogList();
                }
            }
        }

        /// <summary>
        /// Source filter for run records; its constructor receives OnOperatorSourceChange, which
        /// stores the checked source list sent as OperatePlatform.
        /// </summary>
        private OperatorSources _errorLogSources;
        /// <summary>
        /// 操作来源
        /// </summary>
        public OperatorSources ErrorLogSources
        {
            get => _errorLogSources;
            set => SetProperty(ref _errorLogSources, value);
        }

        /// <summary>
        /// Device items offered for selection; nothing in this class fills or filters the list.
        /// </summary>
        private ObservableCollection<TreeDeviceItemModel> _deviceList = new ObservableCollection<TreeDeviceItemModel>();

        /// <summary>
        /// 设备列表
        /// </summary>
        public ObservableCollection<TreeDeviceItemModel> DeviceList
        {
            get { return _deviceList; }
            set { SetProperty(ref _deviceList, value); }
        }

        private TreeDeviceItemModel _selectDeviceModel;

        public TreeDeviceItemModel SelectDeviceModel
        {
            get { return _selectDeviceModel; }
            set
            {
                // The body runs only when SetProperty reports a real change of selection.
                if (SetProperty(ref _selectDeviceModel, value))
                {
                    var sn = value?.DeviceModel?.Sn ?? "Unknown";
                    NLogHelper.LogDebug(LogModuleType.UI, $"设备选择变化 - 设备SN: {sn}, 设备名称: {value?.Name ?? "Unknown"}");

                    // The access check runs at once so the hint and the cleared lists appear
                    // immediately, even though loading itself is deferred.
                    DeviceLogAccessResult accessResult = GetDeviceAccessResult(value);
                    ApplyDeviceAccessTip(accessResult);

                    // 只有设备在线时才加载数据，避免显示离线设备的旧数据
                    if (!accessResult.CanLoad)
                    {
                        // A device that cannot load shows no stale rows: lists and totals are
                        // cleared and the busy state ends before returning.
                        IsLoading = false;
                        ClearLogData();
                        return;
                    }

                    string targetSn = sn; // 捕获当前设备SN，用于后续检查「是否还是同一个设备」

                    // Loading is queued at ApplicationIdle priority so the selection change
                    // renders first. If another device is picked before the queued work runs, the
                    // serial-number check drops this request, and the later selection queues its
                    // own.
                    Application.Current.Dispatcher.BeginInvoke(() =>
                    {
                        // 校验：如果在 BeginInvoke 执行前设备已经切换了，直接放弃本次请求
                        if (SelectDeviceModel?.DeviceModel?.Sn != targetSn)
                        {
                            return;
                        }
                        // Filters, sort order, pages and date ranges return to their defaults
                        // before loading, so each newly selected device starts from the default
                        // query.
                        IsLoading = true;
                        ResetAllFilters();
                        RefreshData();
                    }, DispatcherPriority.ApplicationIdle);
                }
            }
        }

        private int _selectedTabIndex = 0;

        public int SelectedTabIndex
        {
            get { return _selectedTabIndex; }
            set
            {
                // Tab 0 is alarms and tab 1 run records; a tab change reloads only the newly shown
                // tab, keeping that tab's filters and page.
                if (SetProperty(ref _selectedTabIndex, value))
                {
                    if (CanLoadSelectedDeviceLogs())
                    {
                        RefreshData();
                    }
                }
            }
        }

        /// <summary>
        /// Read by OnBack to choose the navigation target: true leads to the group view, false to
        /// the monitor router's previous page.
        /// </summary>
        private bool _isGroup;

        /// <summary>
        /// 是否为组
        /// </summary>
        public bool IsGroup
        {
            get
            {
                return _isGroup;
            }
            set
            {
                SetProperty(ref _isGroup, value);
            }
        }

        /// <summary>
        /// Text shown when the alarm list is empty; RefreshEmptyMessages replaces it with the
        /// access hint whenever one is set.
        /// </summary>
        private string _alarmEmptyMessage = string.Empty;

        public string AlarmEmptyMessage
        {
            get => _alarmEmptyMessage;
            set => SetProperty(ref _alarmEmptyMessage, value);
        }

        private string _operationLogEmptyMessage = string.Empty;

        public string OperationLogEmptyMessage
        {
            get => _operationLogEmptyMessage;
            set => SetProperty(ref _operationLogEmptyMessage, value);
        }

        /// <summary>
        /// Checks run in this order and the first match wins. No device model gives no hint.
        /// Not-activated and both upgrade states give the not-online hint, and any other state that
        /// is not Online gives the offline hint. An online device whose configuration lacks
        /// HistoryRecord, a missing configuration counting as false, gets the not-supported hint
        /// when IsJtDevice is true and the version-update hint otherwise. Only an online device
        /// with HistoryRecord set may load.
        /// </summary>
        private DeviceLogAccessResult GetDeviceAccessResult(TreeDeviceItemModel deviceItemModel)
        {
            DeviceModel deviceModel = deviceItemModel?.DeviceModel;
            if (deviceModel == null)
            {
                return new DeviceLogAccessResult(false, null);
            }

            if (deviceModel.Status == DeviceStatus.NotActivated
                || deviceModel.Status == DeviceStatus.BeingUpgraded
                || deviceModel.Status == DeviceStatus.UpgradeFailed)
            {
                return new DeviceLogAccessResult(false, nameof(ResourceKey.Device_NotOnline));
            }

            if (deviceModel.Status != DeviceStatus.Online)
            {
                return new DeviceLogAccessResult(false, nameof(ResourceKey.Screen_Offline2));
            }

            if (!(deviceModel.SFConfig?.ConfigInfo?.Monitoring.HistoryRecord ?? false))
            {
                string tipResourceKey = deviceModel.IsJtDevice()
                    ? nameof(ResourceKey.DeviceOperationLog_NotSupport)
                    : nameof(ResourceKey.DeviceOperationLog_VersionNeedUpdate);
                return new DeviceLogAccessResult(false, tipResourceKey);
            }

            return new DeviceLogAccessResult(true, null);
        }

        /// <summary>
        /// Every load path calls this; besides returning the gate, it stores the matching hint and
        /// rewrites both empty messages, so callers never refresh the hint themselves.
        /// </summary>
        private bool CanLoadSelectedDeviceLogs()
        {
            DeviceLogAccessResult accessResult = GetDeviceAccessResult(SelectDeviceModel);
            ApplyDeviceAccessTip(accessResult);
            return accessResult.CanLoad;
        }

        private void ApplyDeviceAccessTip(DeviceLogAccessResult accessResult)
        {
            _deviceAccessTipResourceKey = accessResult.TipResourceKey;
            RefreshEmptyMessages();
        }

        /// <summary>
        /// A non-empty hint key overrides both tabs' empty messages; otherwise each tab gets its
        /// own default text. Keys are resolved here rather than stored as text, so a language
        /// change retranslates the hint.
        /// </summary>
        private void RefreshEmptyMessages()
        {
            string accessTip = string.IsNullOrEmpty(_deviceAccessTipResourceKey) ? null : ResourceDictionaryManager.GetResource(_deviceAccessTipResourceKey);
            AlarmEmptyMessage = accessTip ?? ResourceDictionaryManager.GetResource(ResourceKey.DeviceErrorLog_EmptyMessage);
            OperationLogEmptyMessage = accessTip ?? ResourceDictionaryManager.GetResource(ResourceKey.DeviceOperationLog_EmptyMessage);
        }

        /// <summary>
        /// Clears bound rows and totals but leaves page numbers, filters and sort state as they
        /// are.
        /// </summary>
        private void ClearLogData()
        {
            AlarmLogList.Clear();
            OperationLogList.Clear();
            AlarmLogTotalCount = 0;
            OperationLogTotalCount = 0;
        }

        /// <summary>
        /// Reloads the current device without changing the selection. Unlike the SelectDeviceModel
        /// setter it loads at once, and when the device cannot load it clears nothing, though the
        /// check still updates the hint.
        /// </summary>
        public void RefreshSelectedDeviceIfCanLoad()
        {
            if (CanLoadSelectedDeviceLogs())
            {
                IsLoading = true;
                ResetAllFilters();
                RefreshData();
            }
        }
        #endregion
        #region 构造函数
        /// <summary>
        /// Option lists are filled before their first items are selected. No device is selected
        /// yet, so the selection setters' access check fails and construction sends no request.
        /// </summary>
        public DeviceOperationLogBaseViewModel()
        {
            RecordTypes = new ObservableCollection<CustomKeyValueItem<int>>(BuildRecordTypes());
            Results = new ObservableCollection<CustomKeyValueItem<int>>(BuildResults());
            SelectedRecordTypes = RecordTypes.FirstOrDefault();
            SelectedResult = Results.FirstOrDefault();

            // The default range is seven calendar days, today included: the start is six days back
            // and the end is now, and requests widen both to whole days.
            AlarmRepeatModeInfo.SetStartDate(DateTime.Now.AddDays(-6));
            AlarmRepeatModeInfo.SetEndDate(DateTime.Now);
            AlarmRepeatModeInfo.SetRepeatTypeIndex(RepeatMode.RepeatType.DAY);
            AlarmRepeatModeInfo.CallbackAction += AlarmRepeatModeInfo_CallbackAction;

            OperationLogRepeatModeInfo.SetStartDate(DateTime.Now.AddDays(-6));
            OperationLogRepeatModeInfo.SetEndDate(DateTime.Now);
            OperationLogRepeatModeInfo.SetRepeatTypeIndex(RepeatMode.RepeatType.DAY);
            OperationLogRepeatModeInfo.CallbackAction += OperationLogRepeatModeInfo_CallbackAction;

            // The collections are replaced here, so any reference taken from the field
            // initializers is no longer the bound one.
            AlarmLogList = new ObservableCollection<AlertRecordItem>();
            OperationLogList = new ObservableCollection<RunRecordDisplayItem>();

            // The source component calls OnOperatorSourceChange whenever its checked sources
            // change.
            ErrorLogSources = new OperatorSources(OnOperatorSourceChange);
            PageSizeFormat = ResourceDictionaryManager.GetResource(ResourceKey.OperationLog_PageSizeFormat);
            TotalCountFormat = ResourceDictionaryManager.GetResource(ResourceKey.OperationLog_TotalCountFormat);
            AlarmEmptyMessage = ResourceDictionaryManager.GetResource(ResourceKey.DeviceErrorLog_EmptyMessage);
            OperationLogEmptyMessage = ResourceDictionaryManager.GetResource(ResourceKey.DeviceOperationLog_EmptyMessage);
        }

        public void OnLoaded()
        {
            // Detaching first keeps repeated Loaded events from stacking duplicate LangChanged
            // handlers.
            if (_languageSubscribed)
            {
                CommonAppConfig.AppLanguageChanged -= LangChanged;
            }

            CommonAppConfig.AppLanguageChanged += LangChanged;
            _languageSubscribed = true;
            // Relabels filters and messages in the current language without reloading, since the
            // language may have changed while the view was unloaded.
            RefreshLocalizedState(false);
        }

        /// <summary>
        /// Detaches the language handler, and returns early if it was never attached.
        /// </summary>
        public void OnUnLoad()
        {
            if (!_languageSubscribed)
            {
                return;
            }

            CommonAppConfig.AppLanguageChanged -= LangChanged;
            _languageSubscribed = false;
        }

        /// <summary>
        /// The stored list is sent as OperatePlatform by every later run-record request and export.
        /// The page returns to 1 even while reloads are suppressed, so a new source set starts from
        /// the first page.
        /// </summary>
        private void OnOperatorSourceChange(List<int> list)
        {
            _operationLogSources = list;
            OperationLogCurrentPage = 1; // 重置页码
            if (!_suppressFilterReload && CanLoadSelectedDeviceLogs())
            {
                LoadOperationLogList(); // 重新加载数据
            }
        }

        /// <summary>
        /// A change of the run-record date range reloads unless ResetAllFilters is running or the
        /// device cannot load; the page number is not reset here.
        /// </summary>
        private void OperationLogRepeatModeInfo_CallbackAction(RepeatMode mode)
        {
            if (!_suppressFilterReload && CanLoadSelectedDeviceLogs())
            {
                LoadOperationLogList();
            }
        }

        /// <summary>
        /// The alarm range reload uses LoadAlarmLogList's default argument, so sorting returns to
        /// alarm time.
        /// </summary>
        private void AlarmRepeatModeInfo_CallbackAction(RepeatMode mode)
        {
            if (!_suppressFilterReload && CanLoadSelectedDeviceLogs())
            {
                LoadAlarmLogList();
            }
        }

        /// <summary>
        /// A language switch relabels everything and then reloads both lists.
        /// </summary>
        private void LangChanged(object sender, LanguageType e)
        {
            RefreshLocalizedState(true);
        }

        /// <summary>
        /// Option items are renamed in place so their values and identities survive, and the raised
        /// flag keeps the selection reassignments below from each sending a request. The flag is
        /// cleared before the optional reload at the end.
        /// </summary>
        private void RefreshLocalizedState(bool reloadData)
        {
            _suppressOperationLogReload = true;

            foreach (CustomKeyValueItem<int> recordTypeItem in RecordTypes)
            {
                recordTypeItem.Name = GetRecordTypeStr(recordTypeItem.Value);
            }

            foreach (CustomKeyValueItem<int> resultItem in Results)
            {
                resultItem.Name = GetResultsStr(resultItem.Value);
            }

            PageSizeFormat = ResourceDictionaryManager.GetResource(ResourceKey.OperationLog_PageSizeFormat);
            TotalCountFormat = ResourceDictionaryManager.GetResource(ResourceKey.OperationLog_TotalCountFormat);
            RefreshEmptyMessages();

            // Assigning null first makes the reassignment a real property change, so controls
            // bound to the selection read the renamed item again. The old value is looked up
            // again, falling back to the first item.
            int? selectedRecordTypeValue = SelectedRecordTypes?.Value;
            SelectedRecordTypes = null;
            SelectedRecordTypes = selectedRecordTypeValue.HasValue
                ? RecordTypes.FirstOrDefault(x => x.Value == selectedRecordTypeValue.Value) ?? RecordTypes.FirstOrDefault()
                : RecordTypes.FirstOrDefault();

            int? selectedResultValue = SelectedResult?.Value;
            SelectedResult = null;
            SelectedResult = selectedResultValue.HasValue
                ? Results.FirstOrDefault(x => x.Value == selectedResultValue.Value) ?? Results.FirstOrDefault()
                : Results.FirstOrDefault();

            // Rows already shown hold localized text; invalidating it lets them display in the new
            // language without fetching again.
            foreach (RunRecordDisplayItem runRecord in OperationLogList)
            {
                runRecord.InvalidateLocalizedDisplay();
            }

            foreach (AlertRecordItem alarmRecord in AlarmLogList)
            {
                alarmRecord.InvalidateLocalizedDisplay();
            }

            _suppressOperationLogReload = false;

            // Both tabs reload, not only the visible one, and the alarm reload passes
            // isAlterTimeSort so it keeps the last sort column.
            if (reloadData && CanLoadSelectedDeviceLogs())
            {
                LoadOperationLogList();
                LoadAlarmLogList(isAlterTimeSort);
            }
        }

        /// <summary>
        /// 重新定位当前时间
        /// </summary>
        public ICommand GoToTodayCommand => _goToTodayCommand ?? (_goToTodayCommand = new DelegateCommand<object>(GoToToday, arg => true));
        /// <summary>
        /// Created on first access and reused, so bindings always get the same command instance.
        /// </summary>
        private ICommand? _goToTodayCommand;

        public ICommand EndTimeGoToTodayCommand => _endTimeGoToTodayCommand ?? (_endTimeGoToTodayCommand = new DelegateCommand<object>(EndGoToToday, arg => true));
        private ICommand? _endTimeGoToTodayCommand;

        /// <summary>
        /// Moves only the alarm range's start to the current time; the run-record range is left
        /// unchanged.
        /// </summary>
        private void GoToToday(object? obj)
        {
            if (AlarmRepeatModeInfo != null)
            {
                AlarmRepeatModeInfo.StartDate = DateTime.Now;
            }
        }

        /// <summary>
        /// Moves only the alarm range's end to the current time.
        /// </summary>
        private void EndGoToToday(object? obj)
        {
            if (AlarmRepeatModeInfo != null)
            {
                AlarmRepeatModeInfo.EndDate = DateTime.Now;
            }
        }

        /// <summary>
        /// 翻译
        /// </summary>
        private static string GetResultsStr(int result)
        {
            // Maps the result codes 2, 0 and 1 to labels; any other code gets an empty label.
            switch (result)
            {
                case 2:
                    return ResourceDictionaryManager.GetResource(ResourceKey.Result_All);
                case 0:
                    return ResourceDictionaryManager.GetResource(ResourceKey.TaskCenter_Completed);
                case 1:
                    return ResourceDictionaryManager.GetResource(ResourceKey.TaskCenter_Failed);
            }
            return string.Empty;
        }

        /// <summary>
        /// 0 is the all-types entry and each listed code maps to its own label resource; an
        /// unlisted code falls back to its number as text, so an option never has a blank name.
        /// </summary>
        private static string GetRecordTypeStr(int type)
        {
            switch (type)
            {
                case 0:
                    return ResourceDictionaryManager.GetResource(ResourceKey.RecordTypes_All);
                case 100:
                    return ResourceDictionaryManager.GetResource(ResourceKey.RunRecord_Type_100);
                case 101:
                    return ResourceDictionaryManager.GetResource(ResourceKey.RunRecord_Type_101);
                case 102:
                    return ResourceDictionaryManager.GetResource(ResourceKey.RunRecord_Type_102);
                case 103:
                    return ResourceDictionaryManager.GetResource(ResourceKey.RunRecord_Type_103);
                case 104:
                    return ResourceDictionaryManager.GetResource(ResourceKey.RunRecord_Type_104);
                case 105:
                    return ResourceDictionaryManager.GetResource(ResourceKey.RunRecord_Type_105);
                case 106:
                    return ResourceDictionaryManager.GetResource(ResourceKey.RunRecord_Type_106);
                case 107:
                    return ResourceDictionaryManager.GetResource(ResourceKey.RunRecord_Type_107);
                case 108:
                    return ResourceDictionaryManager.GetResource(ResourceKey.RunRecord_Type_108);
                case 109:
                    return ResourceDictionaryManager.GetResource(ResourceKey.RunRecord_Type_109);
                case 110:
                    return ResourceDictionaryManager.GetResource(ResourceKey.RunRecord_Type_110);
                case 111:
                    return ResourceDictionaryManager.GetResource(ResourceKey.RunRecord_Type_111);
                case 112:
                    return ResourceDictionaryManager.GetResource(ResourceKey.RunRecord_Type_Brightness);
                case 113:
                    return ResourceDictionaryManager.GetResource(ResourceKey.RunRecord_Type_ColorTemp);
                case 114:
                    return ResourceDictionaryManager.GetResource(ResourceKey.RunRecord_Type_Volume);
            }
            return type.ToString();
        }
        #endregion

        #region 数据列表属性
        /// <summary>
        /// Rows bound to the alarm grid; changed only by the UI-thread load callback, ClearLogData
        /// and ResetAllFilters.
        /// </summary>
        private ObservableCollection<AlertRecordItem> _alarmLogList = new ObservableCollection<AlertRecordItem>();
        
        public ObservableCollection<AlertRecordItem> AlarmLogList
        {
            get => _alarmLogList;
            set => SetProperty(ref _alarmLogList, value);
        }

        private ObservableCollection<RunRecordDisplayItem> _operationLogList = new ObservableCollection<RunRecordDisplayItem>();
        
        public ObservableCollection<RunRecordDisplayItem> OperationLogList
        {
            get => _operationLogList;
            set => SetProperty(ref _operationLogList, value);
        }

        /// <summary>
        /// Run-record page size: values above 30 are stored as 30, there is no lower bound, and the
        /// setter itself sends no request.
        /// </summary>
        private int _operationPageSize =10;
        /// <summary>
        /// 操作日志每页容量
        /// </summary>
        public int OperationPageSize
        {
            get => _operationPageSize;
            set
            {
                if (value > 30)
                {
                    value = 30;
                }
                SetProperty(ref _operationPageSize, value);
            }
        }

        private int _alarmPageSize = 10;
        /// <summary>
        /// 告警记录每页容量
        /// </summary>
        public int AlarmPageSize
        {
            get => _alarmPageSize;
            set
            {
                if (value > 30)
                {
                    value = 30;
                }
                SetProperty(ref _alarmPageSize, value);
            }
        }

        /// <summary>
        /// Drives the busy indicator; set when a request starts and cleared when its callback
        /// arrives or the access check stops a load.
        /// </summary>
        private bool _isLoading;
        public bool IsLoading
        {
            get => _isLoading;
            set => SetProperty(ref _isLoading, value);
        }
        /// <summary>
        /// Alarm sort column of the last alarm load: true for alarm time, false for recovery time.
        /// LoadAlarmLogList overwrites it on every call, the language reload and the export reuse
        /// it, and ResetAllFilters sets it back to true.
        /// </summary>
        private bool isAlterTimeSort = true;

        #endregion

        /// <summary>
        /// 告警记录列表
        /// </summary>
        public void LoadAlarmLogList(bool isAlterTimeSort = true)
        {
            // The argument is stored before the gate, so even a refused load records the sort
            // column. Because the default is true, paging, filter and date reloads switch sorting
            // back to alarm time.
            this.isAlterTimeSort = isAlterTimeSort;
            if (!CanLoadSelectedDeviceLogs())
            {
                ClearLogData();
                IsLoading = false;
                return;
            }
            // 检查设备模型是否存在
            if (SelectDeviceModel?.DeviceModel == null)
            {
                NLogHelper.LogWarn($"LoadAlarmLogList: 设备模型为空", nameof(LoadAlarmLogList));
                return;
            }
            
            // The request covers whole days: from midnight of the start day to 23:59:59 of the end
            // day, both local time and sent as Unix milliseconds. A range from six days ago to
            // today thus spans seven full days. EndDate is read through Value, so it must be set.
            IsLoading = true;
            var request = new AlertRecordQueryRequest
            {
                Page = AlarmLogCurrentPage,
                PageSize = AlarmPageSize,
                StartTime = new DateTimeOffset(AlarmRepeatModeInfo.StartDate.Date).ToUnixTimeMilliseconds(),
                EndTime = new DateTimeOffset(AlarmRepeatModeInfo.EndDate.Value.Date.AddDays(1).AddSeconds(-1)).ToUnixTimeMilliseconds(),
            };

            // Only one alarm sort field is sent; the other is nulled so the server sorts by a
            // single column.
            if (isAlterTimeSort)
            {
                request.AlterTimeSort = AlarmSortOrderDescending ? "DESC" : "ASC";
                request.AlterRecoverTimeSort = null;
            }
            else
            {
                request.AlterRecoverTimeSort = AlarmRecoveryTimeSortOrderDescending ? "DESC" : "ASC";
                request.AlterTimeSort = null;
            }

            // 设置类型过滤
            if (_alarmType.HasValue)
            {
                // _alarmType is null for all types, 1 for device faults and 2 for program faults;
                // null leaves OperateCategory unset.
                request.OperateCategory = _alarmType.Value;
            }

            // 设置结果状态过滤
            if (_alarmResultType.HasValue)
            {
                // _alarmResultType is null for all results, 2 for recovered and 1 for unrecovered,
                // and is sent as OperateAction.
                request.OperateAction = _alarmResultType.Value;
            }

            // A repository wrapper is built for each request from the device model selected now.
            var logRepository = new DeviceControlRepositories(SelectDeviceModel.DeviceModel).LogRepository;

            if (logRepository == null)
            {
                NLogHelper.LogError($"LoadAlarmLogList: LogRepository为空", null, nameof(LoadAlarmLogList));
                IsLoading = false;
                return;
            }

            // The serial number captured here tells the callback which device its response belongs
            // to.
            var deviceSn = SelectDeviceModel.DeviceModel?.Sn ?? "Unknown";
            NLogHelper.LogDebug(LogModuleType.UI, $"告警记录接口请求 - 设备SN: {deviceSn}, 请求参数: Page={request.Page}, PageSize={request.PageSize}, OperateCategory={request.OperateCategory}, OperateAction={request.OperateAction}");

            // The callback clears the busy state first; the list update is then marshalled to the
            // UI thread with Invoke. A failed or empty response is only logged and leaves the
            // previous rows in place.
            logRepository.GetAlertRecordList(request, (result) =>
            {
                IsLoading = false;
                if (result.IsSuccess && result.Data != null)
                {
                    NLogHelper.LogDebug(LogModuleType.UI, $"告警记录接口返回成功 - 设备SN: {deviceSn}, 总记录数: {result.Data.TotalCount}, 当前页: {result.Data.CurrentPage}, 总页数: {result.Data.TotalPages}, 返回记录数: {result.Data.Records?.Count ?? 0}");

                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        // 接口请求返回的时候判断当前选择的设备是否已经发生变化 防止请求返回的时候已经切换了设备
                        if (deviceSn != SelectDeviceModel?.DeviceModel?.Sn)
                        {
                            NLogHelper.LogDebug(LogModuleType.UI, $"运行记录接口返回成功 返回的数据和当前选中的设备不一致不更新UI - 设备SN: {deviceSn}, 选中的设备SN: {SelectDeviceModel?.DeviceModel?.Sn}");
                            return;
                        }

                        // Rows are replaced, not merged, since each response is one full page, and
                        // a missing Records list empties the grid. Convert.ToInt32 throws
                        // OverflowException if the server total exceeds the int range.
                        AlarmLogList.Clear();
                        var records = result.Data.Records ?? new List<AlertRecordItem>();
                        foreach (var item in records)
                        {
                            AlarmLogList.Add(item);
                        }
                        AlarmLogTotalCount = Convert.ToInt32(result.Data.TotalCount);
                        AlarmLogCurrentPage = Convert.ToInt32(result.Data.CurrentPage);
                    });
                }
                else
                {
                    NLogHelper.LogError(LogModuleType.UI, $"告警记录接口返回失败 - 设备SN: {deviceSn}, 错误信息: {result.Message}", null);
                }
            });
        }

        /// <summary>
        /// 操作列表
        /// </summary>
        public void LoadOperationLogList()
        {
            // Same gate, device check and busy handling as the alarm load.
            if (!CanLoadSelectedDeviceLogs())
            {
                ClearLogData();
                IsLoading = false;
                return;
            }
            // 检查设备模型是否存在
            if (SelectDeviceModel?.DeviceModel == null)
            {
                NLogHelper.LogWarn($"LoadOperationLogList: 设备模型为空", nameof(LoadOperationLogList));
                return;
            }
            
            IsLoading = true;
            // The window is built the same whole-day way as for alarms; the time sort is DESC or
            // ASC from OperationLogSortOrderDescending.
            var request = new RunRecordQueryRequest
            {
                Page = OperationLogCurrentPage,
                PageSize = OperationPageSize,
                StartTime = new DateTimeOffset(OperationLogRepeatModeInfo.StartDate.Date).ToUnixTimeMilliseconds(),
                EndTime = new DateTimeOffset(OperationLogRepeatModeInfo.EndDate.Value.Date.AddDays(1).AddSeconds(-1)).ToUnixTimeMilliseconds(),
                TimeSortOrder = OperationLogSortOrderDescending ? "DESC" : "ASC"
            };

            // 设置类型过滤
            if (SelectedRecordTypes != null && SelectedRecordTypes?.Value != 0)
            {
                // Type 0 is the all entry and sends no category; a null selection sends none
                // either.
                request.OperateCategory = SelectedRecordTypes.Value;
            }

            // 设置结果状态过滤
            if (SelectedResult != null && SelectedResult?.Value != 2)
            {
                request.OperateResult = SelectedResult.Value;
            }

            // 设置操作源过滤
            if (_operationLogSources != null)
            {
                // Null until the source component first calls back, and then no platform filter is
                // sent.
                request.OperatePlatform = _operationLogSources;
            }

            var logRepository = new DeviceControlRepositories(SelectDeviceModel.DeviceModel).LogRepository;

            if (logRepository == null)
            {
                NLogHelper.LogError($"LoadOperationLogList: LogRepository为空", null, nameof(LoadOperationLogList));
                IsLoading = false;
                return;
            }

            var deviceSn = SelectDeviceModel.DeviceModel?.Sn ?? "Unknown";
            NLogHelper.LogDebug(LogModuleType.UI, $"运行记录接口请求 - 设备SN: {deviceSn}, 请求参数: Page={request.Page}, PageSize={request.PageSize}, OperateCategory={request.OperateCategory}, OperateResult={request.OperateResult}, TimeSortOrder={request.TimeSortOrder}");

            // Same callback flow as the alarm load; response values are copied into locals first
            // so the log line and the UI update use the same numbers.
            logRepository.GetRunRecordList(request, (result) =>
            {
                IsLoading = false;
                if (result.IsSuccess && result.Data != null)
                {
                    long totalCount = result.Data.TotalCount;
                    int currentPage = result.Data.CurrentPage;
                    int totalPages = result.Data.TotalPages;
                    var recordsCount = result.Data.Records?.Count ?? 0;

                    NLogHelper.LogDebug(LogModuleType.UI, $"运行记录接口返回成功 - 设备SN: {deviceSn}, 总记录数: {totalCount}, 当前页: {currentPage}, 总页数: {totalPages}, 返回记录数: {recordsCount}");

                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        // 接口请求返回的时候判断当前选择的设备是否已经发生变化 防止请求返回的时候已经切换了设备
                        if (deviceSn != SelectDeviceModel?.DeviceModel?.Sn)
                        {
                            NLogHelper.LogDebug(LogModuleType.UI, $"运行记录接口返回成功 返回的数据和当前选中的设备不一致不更新UI - 设备SN: {deviceSn}, 选中的设备SN: {SelectDeviceModel?.DeviceModel?.Sn}");
                            return;
                        }

                        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
                        NLogHelper.LogDebug(LogModuleType.UI, $"运行记录UI更新开始 - 设备SN: {deviceSn}, 准备渲染记录数: {recordsCount}");

                        OperationLogList.Clear();
                        var records = result.Data.Records ?? new List<RunRecordItem>();
                        foreach (var item in records)
                        {
                            // Each raw item is wrapped in RunRecordDisplayItem, the type whose
                            // localized display the language handler invalidates.
                            OperationLogList.Add(new RunRecordDisplayItem(item));
                        }
                        OperationLogTotalCount = Convert.ToInt32(totalCount);
                        OperationLogCurrentPage = Convert.ToInt32(currentPage);

                        stopwatch.Stop();
                        NLogHelper.LogDebug(LogModuleType.UI, $"运行记录UI更新完成 - 设备SN: {deviceSn}, 实际渲染记录数: {OperationLogList.Count}, 耗时: {stopwatch.ElapsedMilliseconds}ms");
                    });
                }
                else
                {
                    NLogHelper.LogError(LogModuleType.UI, $"运行记录接口返回失败 - 设备SN: {deviceSn}, 错误信息: {result.Message}", null);
                }
            });
        }

        /// <summary>
        /// 刷新数据
        /// </summary>
        public void RefreshData()
        {
            // Loads only the visible tab: 0 for alarms, 1 for run records; any other index logs
            // and loads nothing. A refused device clears both lists.
            if (!CanLoadSelectedDeviceLogs())
            {
                ClearLogData();
                IsLoading = false;
                return;
            }
            var sn = SelectDeviceModel?.DeviceModel?.Sn ?? "Unknown";
            var tab = SelectedTabIndex == 0 ? "告警记录" : "运行记录";
            NLogHelper.LogDebug(LogModuleType.UI, $"刷新数据 - 设备SN: {sn}, Tab: {tab}");

            if (SelectedTabIndex == 0)
            {
                LoadAlarmLogList();
            }
            else if (SelectedTabIndex == 1)
            {
                LoadOperationLogList();
            }
        }

        /// <summary>
        /// 加载所有告警记录
        /// </summary>
        private async Task<(List<AlertRecordItem> allRecords, int totalCount)> GetAllAlarmLogsAsync(BackgroundWorker worker)
        {
            // Runs the fetch on the thread pool and returns every matching alarm row plus the
            // server total. The query uses the current alarm filters, sort column and date range,
            // but a fixed page size of 30 instead of AlarmPageSize.
            return await Task.Run(async () =>
            {
                var allRecords = new List<AlertRecordItem>();
                int totalCount = 0;
                int currentPage = 1;
                int pageSize = 30;

                var request = new AlertRecordQueryRequest
                {
                    Page = currentPage,
                    PageSize = pageSize,
                    StartTime = new DateTimeOffset(AlarmRepeatModeInfo.StartDate.Date).ToUnixTimeMilliseconds(),
                    EndTime = new DateTimeOffset(AlarmRepeatModeInfo.EndDate.Value.Date.AddDays(1).AddSeconds(-1)).ToUnixTimeMilliseconds(),
                };

                if (isAlterTimeSort)
                {
                    request.AlterTimeSort = AlarmSortOrderDescending ? "DESC" : "ASC";
                    request.AlterRecoverTimeSort = null;
                }
                else
                {
                    request.AlterRecoverTimeSort = AlarmRecoveryTimeSortOrderDescending ? "DESC" : "ASC";
                    request.AlterTimeSort = null;
                }

                // Set filters
                if (_alarmType.HasValue)
                {
                    request.OperateCategory = _alarmType.Value;
                }

                if (_alarmResultType.HasValue)
                {
                    request.OperateAction = _alarmResultType.Value;
                }

                var logRepository = new DeviceControlRepositories(SelectDeviceModel.DeviceModel).LogRepository;

                if (logRepository == null)
                {
                    NLogHelper.LogError($"GetAllAlarmLogsAsync: LogRepository为空", null, nameof(GetAllAlarmLogsAsync));
                    return (allRecords, 0);
                }

                // First, get the first page to determine total count
                var firstResult = new System.Threading.Tasks.TaskCompletionSource<bool>();
                // The repository reports through a callback, so a TaskCompletionSource turns the
                // first response into something awaitable. Rows are added through
                // Dispatcher.Invoke, which blocks until the UI thread has added them, so the
                // shared list is changed only on the UI thread and page 1 is in it before the task
                // completes.
                logRepository.GetAlertRecordList(request, (result) =>
                {
                    if (result.IsSuccess && result.Data != null)
                    {
                        totalCount = Convert.ToInt32(result.Data.TotalCount);

                        // Update UI on main thread
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            foreach (var item in result.Data.Records)
                            {
                                allRecords.Add(item);
                            }
                        });
                    }
                    // A failed first page completes with false instead of faulting, so the method
                    // returns an empty list and the export ends in the no-data path, not the error
                    // path.
                    firstResult.SetResult(result.IsSuccess);
                });

                await firstResult.Task;

                // No further pages are needed when page 1 came back empty or the total fits in one
                // page: a total of 30 stops here, while 31 continues.
                if (allRecords.Count == 0 || totalCount <= pageSize)
                {
                    return (allRecords, totalCount);
                }

                // Calculate total pages and prepare async tasks for remaining pages
                int totalPages = (totalCount + pageSize - 1) / pageSize;
                // The page count is a ceiling division: a total of 95 gives (95 + 29) / 30 = 4, so
                // pages 2 to 4 are requested. Each page gets its own TaskCompletionSource so they
                // can be awaited together.
                var pageTasks = new List<Task>();

                for (int page = 2; page <= totalPages; page++)
                {
                    int currentPageNum = page;
                    var taskCompletion = new System.Threading.Tasks.TaskCompletionSource<bool>();
                    pageTasks.Add(taskCompletion.Task);

                    // Each page repeats the first request's filters and sort, reading the date
                    // range again for every page.
                    var pageRequest = new AlertRecordQueryRequest
                    {
                        Page = currentPageNum,
                        PageSize = pageSize,
                        StartTime = new DateTimeOffset(AlarmRepeatModeInfo.StartDate.Date).ToUnixTimeMilliseconds(),
                        EndTime = new DateTimeOffset(AlarmRepeatModeInfo.EndDate.Value.Date.AddDays(1).AddSeconds(-1)).ToUnixTimeMilliseconds(),
                    };

                    if (isAlterTimeSort)
                    {
                        pageRequest.AlterTimeSort = AlarmSortOrderDescending ? "DESC" : "ASC";
                        pageRequest.AlterRecoverTimeSort = null;
                    }
                    else
                    {
                        pageRequest.AlterRecoverTimeSort = AlarmRecoveryTimeSortOrderDescending ? "DESC" : "ASC";
                        pageRequest.AlterTimeSort = null;
                    }

                    if (_alarmType.HasValue)
                    {
                        pageRequest.OperateCategory = _alarmType.Value;
                    }

                    if (_alarmResultType.HasValue)
                    {
                        pageRequest.OperateAction = _alarmResultType.Value;
                    }

                    // Update progress
                    int progressPercent = ((page - 1) * 80) / (totalPages - 1);
                    // Progress runs from 10 to 90 across the extra pages: with 4 pages, page 2
                    // reports 10 + 80 / 3 = 36, page 3 reports 10 + 160 / 3 = 63 and page 4
                    // reports 90. There are at least 2 pages here, so the divisor is never zero.
                    worker.ReportProgress(10 + progressPercent, $"正在获取告警记录... ({page - 1}/{totalPages - 1})");

                    // Requests are started one after another, 50 ms apart, without waiting for the
                    // previous response.
                    logRepository.GetAlertRecordList(pageRequest, (result) =>
                    {
                        if (result.IsSuccess && result.Data != null)
                        {
                            // Update UI on main thread
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                foreach (var item in result.Data.Records)
                                {
                                    allRecords.Add(item);
                                }
                            });
                        }
                        // A failed page faults its task and adds no rows. WhenAll below then
                        // throws, so the export is reported as failed.
                        if (result.IsSuccess)
                        {
                            taskCompletion.SetResult(true);
                        }
                        else
                        {
                            taskCompletion.SetException(new InvalidOperationException(result.Message));
                        }
                    });

                    // Add delay to avoid overwhelming the API
                    await Task.Delay(50);
                }

                // Wait for all pages to complete
                await Task.WhenAll(pageTasks);

                // Reached only when every page succeeded; the returned total is the server's
                // count, not the number of rows collected.
                return (allRecords, totalCount);
            });
        }

        /// <summary>
        /// 加载所有操作记录
        /// </summary>
        private async Task<(List<RunRecordDisplayItem> allRecords, int totalCount)> GetAllOperationLogsAsync(BackgroundWorker worker)
        {
            // Mirrors the alarm fetch for run records: 30-row batches, the current type, result
            // and source filters and time sort, and each row wrapped in RunRecordDisplayItem on
            // the UI thread.
            return await Task.Run(async () =>
            {
                var allRecords = new List<RunRecordDisplayItem>();
                int totalCount = 0;
                int currentPage = 1;
                int pageSize = 30;

                var request = new RunRecordQueryRequest
                {
                    Page = currentPage,
                    PageSize = pageSize,
                    StartTime = new DateTimeOffset(OperationLogRepeatModeInfo.StartDate.Date).ToUnixTimeMilliseconds(),
                    EndTime = new DateTimeOffset(OperationLogRepeatModeInfo.EndDate.Value.Date.AddDays(1).AddSeconds(-1)).ToUnixTimeMilliseconds(),
                    TimeSortOrder = OperationLogSortOrderDescending ? "DESC" : "ASC"
                };

                // Set filters
                if (SelectedRecordTypes != null && SelectedRecordTypes?.Value != 0)
                {
                    request.OperateCategory = SelectedRecordTypes.Value;
                }

                if (SelectedResult != null && SelectedResult?.Value != 2)
                {
                    request.OperateResult = SelectedResult.Value;
                }

                if (_operationLogSources != null)
                {
                    request.OperatePlatform = _operationLogSources;
                }

                var logRepository = new DeviceControlRepositories(SelectDeviceModel.DeviceModel).LogRepository;

                if (logRepository == null)
                {
                    NLogHelper.LogError($"GetAllOperationLogsAsync: LogRepository为空", null, nameof(GetAllOperationLogsAsync));
                    return (allRecords, 0);
                }

                // First, get the first page to determine total count
                var firstResult = new System.Threading.Tasks.TaskCompletionSource<bool>();
                logRepository.GetRunRecordList(request, (result) =>
                {
                    if (result.IsSuccess && result.Data != null)
                    {
                        totalCount = Convert.ToInt32(result.Data.TotalCount);

                        // Update UI on main thread
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            foreach (var item in result.Data.Records)
                            {
                                allRecords.Add(new RunRecordDisplayItem(item));
                            }
                        });
                    }
                    // As with alarms, a failed first page gives an empty list, not an exception.
                    firstResult.SetResult(result.IsSuccess);
                });

                await firstResult.Task;

                if (allRecords.Count == 0 || totalCount <= pageSize)
                {
                    return (allRecords, totalCount);
                }

                // Calculate total pages and prepare async tasks for remaining pages
                int totalPages = (totalCount + pageSize - 1) / pageSize;
                // Page count and progress use the same arithmetic as the alarm fetch, and a failed
                // later page faults its task so WhenAll throws.
                var pageTasks = new List<Task>();

                for (int page = 2; page <= totalPages; page++)
                {
                    int currentPageNum = page;
                    var taskCompletion = new System.Threading.Tasks.TaskCompletionSource<bool>();
                    pageTasks.Add(taskCompletion.Task);

                    var pageRequest = new RunRecordQueryRequest
                    {
                        Page = currentPageNum,
                        PageSize = pageSize,
                        StartTime = new DateTimeOffset(OperationLogRepeatModeInfo.StartDate.Date).ToUnixTimeMilliseconds(),
                        EndTime = new DateTimeOffset(OperationLogRepeatModeInfo.EndDate.Value.Date.AddDays(1).AddSeconds(-1)).ToUnixTimeMilliseconds(),
                        TimeSortOrder = OperationLogSortOrderDescending ? "DESC" : "ASC"
                    };

                    if (SelectedRecordTypes != null && SelectedRecordTypes?.Value != 0)
                    {
                        pageRequest.OperateCategory = SelectedRecordTypes.Value;
                    }

                    if (SelectedResult != null && SelectedResult?.Value != 2)
                    {
                        pageRequest.OperateResult = SelectedResult.Value;
                    }

                    if (_operationLogSources != null)
                    {
                        pageRequest.OperatePlatform = _operationLogSources;
                    }

                    // Update progress
                    int progressPercent = ((page - 1) * 80) / (totalPages - 1);
                    worker.ReportProgress(10 + progressPercent, $"正在获取运行记录... ({page - 1}/{totalPages - 1})");

                    logRepository.GetRunRecordList(pageRequest, (result) =>
                    {
                        if (result.IsSuccess && result.Data != null)
                        {
                            // Update UI on main thread
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                foreach (var item in result.Data.Records)
                                {
                                    allRecords.Add(new RunRecordDisplayItem(item));
                                }
                            });
                        }
                        if (result.IsSuccess)
                        {
                            taskCompletion.SetResult(true);
                        }
                        else
                        {
                            taskCompletion.SetException(new InvalidOperationException(result.Message));
                        }
                    });

                    // Add delay to avoid overwhelming the API
                    await Task.Delay(50);
                }

                // Wait for all pages to complete
                await Task.WhenAll(pageTasks);

                return (allRecords, totalCount);
            });
        }

        /// <summary>
        /// 导出告警记录 Excel
        /// </summary>
        private void ExportAlarmLogsToExcel(List<object> data, string filePath)
        {
            // 确保正确类型
            var records = data.Cast<AlertRecordItem>().ToList();

            // The data must hold only AlertRecordItem or the Cast throws InvalidCastException.
            // Headers are localized text and cells are filled by column name, so every header
            // resource must resolve to a distinct string, as DataTable rejects a duplicate column
            // name. The table name becomes the sheet name.
            DataTable dt = new DataTable(ResourceDictionaryManager.GetResource(ResourceKey.DeviceLog_Export_AlarmLog));

            // 添加列
            dt.Columns.Add(ResourceDictionaryManager.GetResource(ResourceKey.DeviceLog_Export_Column_Index), typeof(int));
            dt.Columns.Add(ResourceDictionaryManager.GetResource(ResourceKey.DeviceErrorLog_AlarmTime), typeof(string));
            dt.Columns.Add(ResourceDictionaryManager.GetResource(ResourceKey.Filter_Type), typeof(string));
            dt.Columns.Add(ResourceDictionaryManager.GetResource(ResourceKey.TaskCenter_Grid_Column_Content), typeof(string));
            dt.Columns.Add(ResourceDictionaryManager.GetResource(ResourceKey.TaskCenter_Grid_Column_Status), typeof(string));
            dt.Columns.Add(ResourceDictionaryManager.GetResource(ResourceKey.DeviceErrorLog_RecoveryTime), typeof(string));

            // 添加数据行
            int index = 1;
            // The index column is a 1-based running number in output order.
            foreach (var item in records)
            {
                var row = dt.NewRow();
                row[ResourceDictionaryManager.GetResource(ResourceKey.DeviceLog_Export_Column_Index)] = index++;
                row[ResourceDictionaryManager.GetResource(ResourceKey.DeviceErrorLog_AlarmTime)] = item.CurrentTime ?? string.Empty;

                // 告警类型翻译
                string type = item.Type switch
                {
                    1 => ResourceDictionaryManager.GetResource(ResourceKey.Device_DeviceError),
                    2 => ResourceDictionaryManager.GetResource(ResourceKey.Device_ProgramError),
                    _ => string.Empty
                };
                // Types other than 1 and 2 leave the type cell empty.
                row[ResourceDictionaryManager.GetResource(ResourceKey.Filter_Type)] = type;

                row[ResourceDictionaryManager.GetResource(ResourceKey.TaskCenter_Grid_Column_Content)] = item.ContentDisplayText ?? string.Empty;
                // 状态取决于是否有恢复时间
                string status = item.AlarmRecoverTime > 0 ? ResourceDictionaryManager.GetResource(ResourceKey.AlertRecord_Status_Recovered) : ResourceDictionaryManager.GetResource(ResourceKey.AlertRecord_Status_Unrecovered);
                // Any positive recovery time counts as recovered; zero or a negative value counts
                // as unrecovered.
                row[ResourceDictionaryManager.GetResource(ResourceKey.TaskCenter_Grid_Column_Status)] = status;
                // The display placeholder -- is written as an empty cell.
                string recoveredTime = item.AlarmRecoverTimeDisplayText == "--" ? string.Empty : item.AlarmRecoverTimeDisplayText;
                row[ResourceDictionaryManager.GetResource(ResourceKey.DeviceErrorLog_RecoveryTime)] = recoveredTime;

                dt.Rows.Add(row);
            }

            ExportDataTableToExcel(dt, filePath);
        }

        /// <summary>
        /// 导出操作日志 Excel
        /// </summary>
        private void ExportOperationLogsToExcel(List<object> data, string filePath)
        {
            // 确保正确类型
            var records = data.Cast<RunRecordDisplayItem>().ToList();

            // Same rules as the alarm export: the data must hold only RunRecordDisplayItem,
            // headers must be distinct, and each text column takes the item's display text, with
            // null written as empty.
            DataTable dt = new DataTable(ResourceDictionaryManager.GetResource(ResourceKey.DeviceLog_Export_OperationLog));

            // 添加列
            dt.Columns.Add(ResourceDictionaryManager.GetResource(ResourceKey.DeviceLog_Export_Column_Index), typeof(int));
            dt.Columns.Add(ResourceDictionaryManager.GetResource(ResourceKey.TaskCenter_Grid_Column_Time), typeof(string));
            dt.Columns.Add(ResourceDictionaryManager.GetResource(ResourceKey.DeviceErrorLog_Source), typeof(string));
            dt.Columns.Add(ResourceDictionaryManager.GetResource(ResourceKey.RunRecord_Column_ExecutionType), typeof(string));
            dt.Columns.Add(ResourceDictionaryManager.GetResource(ResourceKey.RunRecord_Column_ExecutionContent), typeof(string));
            dt.Columns.Add(ResourceDictionaryManager.GetResource(ResourceKey.RunRecord_Column_Result), typeof(string));

            // 添加数据行
            int index = 1;
            foreach (var item in records)
            {
                var row = dt.NewRow();
                row[ResourceDictionaryManager.GetResource(ResourceKey.DeviceLog_Export_Column_Index)] = index++;
                row[ResourceDictionaryManager.GetResource(ResourceKey.TaskCenter_Grid_Column_Time)] = item.CurrentTime ?? string.Empty;
                row[ResourceDictionaryManager.GetResource(ResourceKey.DeviceErrorLog_Source)] = item.OperatorSource ?? string.Empty;
                row[ResourceDictionaryManager.GetResource(ResourceKey.RunRecord_Column_ExecutionType)] = item.Type ?? string.Empty;
                row[ResourceDictionaryManager.GetResource(ResourceKey.RunRecord_Column_ExecutionContent)] = item.Value ?? string.Empty;
                row[ResourceDictionaryManager.GetResource(ResourceKey.RunRecord_Column_Result)] = item.Result ?? string.Empty;

                dt.Rows.Add(row);
            }

            ExportDataTableToExcel(dt, filePath);
        }

        /// <summary>
        /// 导出数据到Excel文件
        /// </summary>
        private void ExportDataTableToExcel(DataTable dt, string filePath)
        {
            // Writes one sheet: row 0 holds the column names, then one row per table row. The
            // workbook is disposed once written.
            using (var workbook = new XSSFWorkbook())
            {
                ISheet sheet = workbook.CreateSheet(dt.TableName);
                ICellStyle dateStyle = workbook.CreateCellStyle();
                IDataFormat dataFormat = workbook.CreateDataFormat();
                // The date style applies only to DateTime values; the tables built here hold ints
                // and strings, so every cell, the index included, is written as text through
                // ToString.
                dateStyle.DataFormat = dataFormat.GetFormat("yyyy-mm-dd hh:mm:ss");
                
                // 创建表头
                IRow headerRow = sheet.CreateRow(0);
                for (int i = 0; i < dt.Columns.Count; i++)
                {
                    headerRow.CreateCell(i).SetCellValue(dt.Columns[i].ColumnName);
                }

                // 填充数据
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    IRow excelRow = sheet.CreateRow(i + 1);
                    for (int j = 0; j < dt.Columns.Count; j++)
                    {
                        var cell = excelRow.CreateCell(j);
                        var value = dt.Rows[i][j];

                        if (value is DateTime dateTimeValue)
                        {
                            cell.SetCellValue(dateTimeValue);
                            cell.CellStyle = dateStyle;
                        }
                        else
                        {
                            cell.SetCellValue(value?.ToString() ?? string.Empty);
                        }
                    }
                }

                // 自动调整列宽
                for (int i = 0; i < dt.Columns.Count; i++)
                {
                    // Widths are sized after all rows are filled so they fit the longest cell.
                    sheet.AutoSizeColumn(i);
                }

                // FileMode.Create overwrites a file that already exists at the chosen path.
                using (FileStream fs = new FileStream(filePath, FileMode.Create, FileAccess.Write))
                {
                    workbook.Write(fs);
                }
            }
        }

        /// <summary>
        /// 翻译记录类型
        /// </summary>
        private static ReadOnlyCollection<CustomKeyValueItem<int>> BuildRecordTypes()
        {
            // Builds one option per code in _recordTypeValues, in list order, labelled in the
            // current language. New items are created on each call, which is why
            // RefreshLocalizedState renames the existing ones instead of rebuilding.
            return new ReadOnlyCollection<CustomKeyValueItem<int>>(
                _recordTypeValues.Select(type => new CustomKeyValueItem<int>(GetRecordTypeStr(type), type)).ToList());
        }
        #region 操作记录筛选条件
        /// <summary>
        /// Builds the result options the same way from the codes 2, 0 and 1.
        /// </summary>
        private static ReadOnlyCollection<CustomKeyValueItem<int>> BuildResults()
        {
            return new ReadOnlyCollection<CustomKeyValueItem<int>>(
                _resultValues.Select(type => new CustomKeyValueItem<int>(GetResultsStr(type), type)).ToList());
        }
        #endregion

        /// <summary>
        /// 排序功能
        /// </summary>
        private bool _alarmSortOrderDescending = true;
        /// <summary>
        /// Sort directions, all descending by default; true sends DESC and false ASC. The toggle
        /// commands below do not flip these flags, they only reload using the current value.
        /// </summary>
        public bool AlarmSortOrderDescending
        {
            get => _alarmSortOrderDescending;
            set => SetProperty(ref _alarmSortOrderDescending, value);
        }

        private bool _operationLogSortOrderDescending = true;
        public bool OperationLogSortOrderDescending
        {
            get => _operationLogSortOrderDescending;
            set => SetProperty(ref _operationLogSortOrderDescending, value);
        }

        private bool _alarmRecoveryTimeSortOrderDescending = true;
        public bool AlarmRecoveryTimeSortOrderDescending
        {
            get => _alarmRecoveryTimeSortOrderDescending;
            set => SetProperty(ref _alarmRecoveryTimeSortOrderDescending, value);
        }

        /// <summary>
        /// 切换告警记录排序方式命令
        /// </summary>
        public ICommand ToggleAlarmSortOrderCommand => new DelegateCommand<object>(OnToggleAlarmSortOrder, arg => true);

        /// <summary>
        /// Reloads the alarm list with AlarmSortOrderDescending as it stands, sorting by alarm
        /// time.
        /// </summary>
        private void OnToggleAlarmSortOrder(object obj)
        {
            if (CanLoadSelectedDeviceLogs())
            {
                LoadAlarmLogList();
            }
        }

        /// <summary>
        /// 切换操作日志排序方式命令
        /// </summary>
        public ICommand ToggleOperationLogSortOrderCommand => new DelegateCommand<object>(OnToggleOperationLogSortOrder, arg => true);

        /// <summary>
        /// Reloads run records with OperationLogSortOrderDescending as it stands.
        /// </summary>
        private void OnToggleOperationLogSortOrder(object obj)
        {
            if (CanLoadSelectedDeviceLogs())
            {
                LoadOperationLogList();
            }
        }

        /// <summary>
        /// 切换告警日志恢复时间排序方式命令
        /// </summary>
        public ICommand ToggleOperationLogRecoveryTimeSortOrderCommand => new DelegateCommand<object>(OnOperationLogRecoveryTimeSortOrder, arg => true);

        /// <summary>
        /// Reloads the alarm list sorted by recovery time using
        /// AlarmRecoveryTimeSortOrderDescending; the false argument stays recorded in
        /// isAlterTimeSort until a load with the default argument.
        /// </summary>
        private void OnOperationLogRecoveryTimeSortOrder(object obj)
        {
            if (CanLoadSelectedDeviceLogs())
            {
                LoadAlarmLogList(false);
            }
        }


        /// <summary>
        /// The three type checks act like radio buttons: setting one true replaces _alarmType and
        /// reloads, while setting one false changes nothing else. All sets the filter to null,
        /// Device to 1 and Program to 2.
        /// </summary>
        private bool _alarmTypeAllChecked = true;
        public bool AlarmTypeAllChecked
        {
            get => _alarmTypeAllChecked;
            set
            {
                SetProperty(ref _alarmTypeAllChecked, value);
                if (_alarmTypeAllChecked)
                {
                    _alarmType = null;
                    if (!_suppressFilterReload && CanLoadSelectedDeviceLogs())
                    {
                        LoadAlarmLogList();
                    }
                }
            }
        }

        private bool _alarmTypeDeviceChecked = false;
        public bool AlarmTypeDeviceChecked
        {
            get => _alarmTypeDeviceChecked;
            set
            {
                SetProperty(ref _alarmTypeDeviceChecked, value);
                if (_alarmTypeDeviceChecked)
                {
                    _alarmType = 1; // 设备故障
                    if (!_suppressFilterReload && CanLoadSelectedDeviceLogs())
                    {
                        LoadAlarmLogList();
                    }
                }
            }
        }

        private bool _alarmTypeProgramChecked = false;
        public bool AlarmTypeProgramChecked
        {
            get => _alarmTypeProgramChecked;
            set
            {
                SetProperty(ref _alarmTypeProgramChecked, value);
                if (_alarmTypeProgramChecked)
                {
                    _alarmType = 2; // 节目故障
                    if (!_suppressFilterReload && CanLoadSelectedDeviceLogs())
                    {
                        LoadAlarmLogList();
                    }
                }
            }
        }

        /// <summary>
        /// The result checks work the same way on _alarmResultType: All gives null, Recover 2 and
        /// UnRecover 1.
        /// </summary>
        private bool _alarmResultAllChecked = true;

        public bool AlarmResultAllChecked
        {
            get => _alarmResultAllChecked;
            set
            {
                SetProperty(ref _alarmResultAllChecked, value);
                if (_alarmResultAllChecked)
                {
                    _alarmResultType = null;
                    if (!_suppressFilterReload && CanLoadSelectedDeviceLogs())
                    {
                        LoadAlarmLogList();
                    }
                }
            }
        }

        private bool _alarmResultRecoverChecked = false;

        public bool AlarmResultRecoverChecked
        {
            get => _alarmResultRecoverChecked;
            set
            {
                SetProperty(ref _alarmResultRecoverChecked, value);
                if (_alarmResultRecoverChecked)
                {
                    _alarmResultType = 2; // 已恢复
                    if (!_suppressFilterReload && CanLoadSelectedDeviceLogs())
                    {
                        LoadAlarmLogList();
                    }
                }
            }
        }

        private bool _alarmResultUnRecoverChecked = false;

        public bool AlarmResultUnRecoverChecked
        {
            get => _alarmResultUnRecoverChecked;
            set
            {
                SetProperty(ref _alarmResultUnRecoverChecked, value);
                if (_alarmResultUnRecoverChecked)
                {
                    _alarmResultType = 1; // 未恢复
                    if (!_suppressFilterReload && CanLoadSelectedDeviceLogs())
                    {
                        LoadAlarmLogList();
                    }
                }
            }
        }

        /// <summary>
        /// Returns every filter, sort, page and date range to its default without sending a
        /// request: the two flags block the setters' reloads, and finally clears them even if a
        /// step throws. Callers load afterwards.
        /// </summary>
        public void ResetAllFilters()
        {
            _suppressFilterReload = true;
            _suppressOperationLogReload = true;

            try
            {
                // 清空日志列表
                AlarmLogList?.Clear();
                OperationLogList?.Clear();

                // 重置总数和页码
            AlarmLogTotalCount = 0;
            OperationLogTotalCount = 0;

                // 重置排序方式
                isAlterTimeSort = true;
            // All three directions return to descending, and alarm sorting returns to alarm time.
            AlarmSortOrderDescending = true;
            OperationLogSortOrderDescending = true;
            AlarmRecoveryTimeSortOrderDescending = true;

            AlarmLogCurrentPage = 1;
            OperationLogCurrentPage = 1;

                // 重置告警类型
                AlarmTypeAllChecked = true;
                // The All checks are set first, so clearing the others afterwards leaves the null
                // filters in place.
                AlarmTypeDeviceChecked = false;
                AlarmTypeProgramChecked = false;

                // 重置告警结果
                AlarmResultAllChecked = true;
                AlarmResultRecoverChecked = false;
                AlarmResultUnRecoverChecked = false;

                // 重置记录类型
                SelectedRecordTypes = RecordTypes.FirstOrDefault();
                // With _suppressOperationLogReload raised, these selections do not reload.
                SelectedResult = Results.FirstOrDefault();

                // 重置操作来源
                if (ErrorLogSources?.Items?.Count > 0)
                {
                    // Checks the first source entry; any callback this raises only stores the list
                    // and resets the page, because _suppressFilterReload is raised.
                    ErrorLogSources.Items[0].IsChecked = true;
                }

                // 重置时间范围为默认值（当前日期 - 6天，星期）
                var now = DateTime.Now;
                // Both ranges take the same now value and so end at the same instant.
                var weekAgo = now.AddDays(-6);
                AlarmRepeatModeInfo.StartDate = weekAgo;
                AlarmRepeatModeInfo.EndDate = now;
                AlarmRepeatModeInfo.SetRepeatTypeIndex(RepeatMode.RepeatType.DAY);

                OperationLogRepeatModeInfo.StartDate = weekAgo;
                OperationLogRepeatModeInfo.EndDate = now;
                OperationLogRepeatModeInfo.SetRepeatTypeIndex(RepeatMode.RepeatType.DAY);
            }
            finally
            {
                _suppressOperationLogReload = false;
                _suppressFilterReload = false;
            }
        }
        public ICommand RefreshCommand => new DelegateCommand<object>(OnRefresh, arg => true);
        /// <summary>
        /// Reloads the visible tab with its current filters and page.
        /// </summary>
        private void OnRefresh(object obj)
        {
            RefreshData();
        }

        /// <summary>
        /// 返回
        /// </summary>
        public ICommand BackCommand => new DelegateCommand<object>(OnBack, arg => true);

        private void OnBack(object obj)
        {
            // 单台设备的日志页开在监控路由上，分组的开在分组路由上
            if (!IsGroup)
            {
                RouterManager.Instance.MonitorRouter?.GoBack();
                return;
            }

            RouterManager.Instance.ScreenSelectedGroupRouter?.NavigateTo(ScreenSelectedGroupRouterName.DeviceTypeView);
        }

        /// <summary>
        /// 导出文件
        /// </summary>
        public ICommand ExportFileCommand => new DelegateCommand<object>(OnExportFile, arg => true);

        /// <summary>
        /// Chooses a file, shows a progress window, then on a BackgroundWorker fetches every
        /// matching page, writes the workbook and lets the window open the file.
        /// </summary>
        private void OnExportFile(object obj)
        {
            if (SelectDeviceModel?.DeviceModel == null)
            {
                NLogHelper.LogWarn($"OnExportFile: 设备模型为空", nameof(OnExportFile));
                return;
            }
            // An int parameter picks the tab, otherwise the current tab is used. The index is
            // captured now, so switching tabs during the export changes neither what is written
            // nor what is tracked.
            int tabIndexAtExport = obj is int i ? i : SelectedTabIndex;
            bool isAlarmLog = tabIndexAtExport == 0;
            string logTypeName = isAlarmLog ? ResourceDictionaryManager.GetResource(ResourceKey.DeviceLog_Export_AlarmLog) : ResourceDictionaryManager.GetResource(ResourceKey.DeviceLog_Export_OperationLog);
            // The file name joins the device name or a fallback, the localized log type and a
            // 14-digit timestamp.
            string fileName = $"{SelectDeviceModel?.Name ?? "屏幕"}{logTypeName}{DateTime.Now:yyyyMMddHHmmss}";

            // 文件保存对话框
            var filePathSelector = new SaveFileDialog
            {
                Title = ResourceDictionaryManager.GetResource(ResourceKey.DeviceLog_Export_SelectSavePath),
                Filter = "Excel Files|*.xlsx",
                FileName = fileName,
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                AddExtension = true,
                DefaultExt = ".xlsx"
            };

            // Cancelling or closing the dialog ends the export before anything starts.
            var result = filePathSelector.ShowDialog();
            if (result != true) return;

            string selectedPath = filePathSelector.FileName;
            NLogHelper.LogInfo(LogModuleType.UI, $"用户选择导出路径 - 设备SN: {SelectDeviceModel.DeviceModel?.Sn}, 路径: {selectedPath}");

            // 创建进度窗口
            var progressWindow = new ProgressWindow
            {
                WindowTitle = ResourceDictionaryManager.GetResource(ResourceKey.DeviceLog_Export_Title),
                StaticText = string.Format(ResourceDictionaryManager.GetResource(ResourceKey.DeviceLog_Export_Exporting), logTypeName),
                ProgressValue = 0,
                IsCancelButtonVisible = true,
                IsViewButtonVisible = false
            };
            progressWindow.SetOwner(Application.Current.MainWindow);

            string exportFilePath = selectedPath;

            var worker = new BackgroundWorker
            {
                WorkerReportsProgress = true,
                WorkerSupportsCancellation = true
            };

            // 取消按钮
            progressWindow.CancelCommand = new DelegateCommand<object>((param) =>
            {
                // CancelAsync only sets CancellationPending; DoWork checks it before fetching and
                // after all pages return, so a fetch already running goes on to its end.
                worker.CancelAsync();
                progressWindow.Close();
            }, arg => true);

            // 查看按钮
            progressWindow.ViewCommand = new DelegateCommand<object>((param) =>
            {
                progressWindow.Close();
                try
                {
                    // UseShellExecute opens the file with its associated application; any failure
                    // is logged and shown in a dialog.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exportFilePath) { UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    NLogHelper.LogError(LogModuleType.UI, "打开导出文件失败", ex);
                    ShowOpenFileFailedDialog();
                }
            }, arg => true);

            // Runs on a thread-pool thread, so waiting on Result does not block the UI thread,
            // which stays free to run the Dispatcher.Invoke calls the fetch methods make.
            worker.DoWork += (sender, e) =>
            {
                var bgWorker = sender as BackgroundWorker;
                try
                {
                    if (bgWorker?.CancellationPending == true)
                    {
                        e.Cancel = true;
                        return;
                    }

                    // 统一使用 List<object> 返回
                    List<object> records;

                    // Both branches flatten to List of object so the no-data check below is
                    // shared; the export methods cast back to the concrete type.
                    if (isAlarmLog)
                    {
                        var (allRecords, _) = GetAllAlarmLogsAsync(bgWorker).Result;
                        records = allRecords.Cast<object>().ToList();
                    }
                    else
                    {
                        var (allRecords, _) = GetAllOperationLogsAsync(bgWorker).Result;
                        records = allRecords.Cast<object>().ToList();
                    }

                    if (bgWorker?.CancellationPending == true)
                    {
                        e.Cancel = true;
                        return;
                    }

                    // 检查是否有数据可导出
                    if (records.Count == 0)
                    {
                        // With no rows, this thread closes the window and shows the message on the
                        // UI thread, then sets a null result, which RunWorkerCompleted treats as
                        // no data.
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            progressWindow.Close();
                            System.Windows.MessageBox.Show(ResourceDictionaryManager.GetResource(ResourceKey.DeviceLog_Export_NoData),
                                ResourceDictionaryManager.GetResource(ResourceKey.DeviceLog_Export_Title),
                                MessageBoxButton.OK, MessageBoxImage.Information);
                        });
                        e.Result = null; // 标记为无数据，但不是错误
                        return;
                    }

                    // Fetching ends at 90 percent; writing the file takes the rest.
                    bgWorker.ReportProgress(90, ResourceDictionaryManager.GetResource(ResourceKey.DeviceLog_Export_WritingToFile));

                    // 导出
                    if (isAlarmLog)
                    {
                        ExportAlarmLogsToExcel(records, selectedPath);
                    }
                    else
                    {
                        ExportOperationLogsToExcel(records, selectedPath);
                    }

                    bgWorker.ReportProgress(100);
                    e.Result = selectedPath;
                }
                catch (Exception ex)
                {
                    NLogHelper.LogError(LogModuleType.UI, $"导出{logTypeName}失败", ex);
                    // Exceptions, including the AggregateException that Result throws when a page
                    // fails, become the result so RunWorkerCompleted can report them.
                    e.Result = ex;
                }
            };

            // Progress events are raised on the thread that started the worker, here the UI
            // thread, so the window is updated directly; only string states replace the status
            // text.
            worker.ProgressChanged += (sender, e) =>
            {
                progressWindow.ProgressValue = e.ProgressPercentage;
                if (e.UserState is string message)
                {
                    progressWindow.StaticText = message;
                }
            };

            // The device model is read from the current selection when the export completes and is
            // passed to tracking.
            worker.RunWorkerCompleted += (sender, e) =>
            {
                // 读取捕获到的设备模型
                var deviceModel = SelectDeviceModel?.DeviceModel;

                // Cancelled runs are not tracked.
                if (e.Cancelled)
                {
                    progressWindow.Close();
                    return;
                }

                // A failure closes the window, tracks the exception message and shows it in a
                // dialog.
                if (e.Result is Exception)
                {
                    progressWindow.Close();
                    var ex = (Exception)e.Result;
                    MonitorControlTrackingUtil.TrackExportDeviceLogResult(
                        tabIndexAtExport, deviceModel, success: false, errorMessage: ex.Message);
                    ShowExportErrorDialog(ex);
                }
                else if (e.Result is string)
                {
                    // 正常导出完成
                    MonitorControlTrackingUtil.TrackExportDeviceLogResult(
                        tabIndexAtExport, deviceModel, success: true,
                        fileName: System.IO.Path.GetFileName((string)e.Result));
                    // On success the window stays open and swaps Cancel for View so the written
                    // file can be opened.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        progressWindow.IsCancelButtonVisible = false;
                        progressWindow.IsViewButtonVisible = true;
                        progressWindow.StaticText = ResourceDictionaryManager.GetResource(ResourceKey.DeviceLog_Export_Completed_View);
                        progressWindow.ProgressValue = 100;
                    });
                }
                else if (e.Result == null)
                {
                    // 无数据情况
                    MonitorControlTrackingUtil.TrackExportDeviceLogResult(
                        tabIndexAtExport, deviceModel, success: false,
                        errorMessage: ResourceDictionaryManager.GetResource(ResourceKey.DeviceLog_Export_NoData));
                    // A null result is tracked as a failed export carrying the no-data message.
                    progressWindow.Close();
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        System.Windows.MessageBox.Show(ResourceDictionaryManager.GetResource(ResourceKey.DeviceLog_Export_NoData),
                            ResourceDictionaryManager.GetResource(ResourceKey.DeviceLog_Export_Title),
                            MessageBoxButton.OK, MessageBoxImage.Information);
                    });
                }
            };

            // The window is shown before the worker starts, so the first progress reports have
            // somewhere to go.
            progressWindow.Show();
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// 告警记录类型筛选
        /// </summary>
        private int? _alarmType;

        /// <summary>
        /// 告警记录结果状态筛选
        /// </summary>
        private int? _alarmResultType;

        /// <summary>
        /// The dialog shows only if its DataContext is a DialogBoxViewModel; it has just the
        /// confirm button, and its content is the failure text followed by the exception message.
        /// </summary>
        private void ShowExportErrorDialog(Exception ex)
        {
            var dialog = new DialogWindow(isDataContext: true);
            if (dialog.DataContext is DialogBoxViewModel ExportDialogViewModel)
            {
                ExportDialogViewModel.SetDialogType(DialogType.Standard, "");
                ExportDialogViewModel.Content = ResourceDictionaryManager.GetResource(ResourceKey.DeviceLog_Export_Failed) + ex.Message;
                ExportDialogViewModel.LeftButtonIsVisible = System.Windows.Visibility.Collapsed;
                ExportDialogViewModel.RightButtomText = ResourceDictionaryManager.GetResource(ResourceKey.DialogTitle_Confirm);
                dialog.ShowDialog();
            }
        }

        /// <summary>
        /// Same single-button dialog, showing the open-failed text.
        /// </summary>
        private void ShowOpenFileFailedDialog()
        {
            var dialog = new DialogWindow(isDataContext: true);
            if (dialog.DataContext is DialogBoxViewModel ExportDialogViewModel)
            {
                ExportDialogViewModel.SetDialogType(DialogType.Standard, "");
                ExportDialogViewModel.Content = ResourceDictionaryManager.GetResource(ResourceKey.DeviceLog_Export_OpenFailed);
                ExportDialogViewModel.LeftButtonIsVisible = System.Windows.Visibility.Collapsed;
                ExportDialogViewModel.RightButtomText = ResourceDictionaryManager.GetResource(ResourceKey.DialogTitle_Confirm);
                dialog.ShowDialog();
            }
        }
    }
}
