/*
 * Backs the left-hand list of locally stored schedules for the device chosen in a device tree. It
 * loads schedule records from ScheduleListService and wraps each one as a ScheduleModel row. A row
 * is flagged IsOther when its width or height differs from the device's. The All, Current and
 * Other toggles pick which of three lists fills ScheduleLists, and search text hides rows through
 * their Visibility rather than removing them. The selected schedule is remembered per device
 * serial, restored when a device is selected again, and its data is pushed to the edit page
 * through LoadEditPageAction. Right-click codes route to copy, delete, rename, export and
 * USB-drive play, while import and export run as background jobs behind a modal progress window
 * that has a confirmed cancel.
 */
using System;
using System.Collections.Generic;
using System.Linq; 
using System.Threading.Tasks;
using Microsoft.Practices.Composite.Presentation.Commands;
using System.Windows.Input;
using Microsoft.WindowsAPICodePack.Dialogs;
using Brireria.Base.Utils.Helper;
using Brireria.Base.Utils.Models;
using Brireria.UI.Common.Component.Controls;
using Brireria.UI.Common.ViewModel;
using System.Collections.ObjectModel;
using Brireria.Core.Program.Model.Data;
using BLL.Program;
using System.Windows;
using System.IO;
using System.Threading;
using System.Windows.Threading;
using Brireria.UI.Schedule.Helper;
using Brireria.UI.Common.View;
using Brireria.UI.Common.Helper;
using Brireria.Bll.ProgramScheduleCommon;
using Brireria.Base.Threading;
using Brireria.Bll.Schedule;
using Brireria.UI.Device.ViewModel;
using Brireria.UI.Common.Enum;
using System.Resources;
using Brireria.Bll.Model.Device;
using brireria.Core.Device.Model.Device;
using Brireria.Base.Log;
using Brireria.UI.Program.ViewModel;
using Brireria.UI.Program.View.LeftProgramList;
using Brireria.UI.Schedule.Models;
using Brireria.Base.TrackingPoint;
using Brireria.Base.TrackingPoint.Helper;
using Brireria.Base.TrackingPoint.Models.Enums;

namespace Brireria.UI.Schedule.ViewModel.LeftProgramList
{
    /// <summary>
    /// 离线排期列表
    /// </summary>
    public class LocalScheduleListUCViewModel : UiDeviceSelectedViewModel
    {
        /// <summary>
        /// 记录上一次导出操作的路径的配置键。
        /// </summary>
        public const string ConfigKey_LastProgramExportPath = "LastProgramExportPath";

        /// <summary>
        /// Set to true around selections made by code, such as restoring, auto-selecting the first
        /// row or selecting a fresh copy. While it is set, SelectionChanged skips the OpenSchedule
        /// tracking event and PersistSelectionForCurrentDevice does not overwrite the remembered
        /// selection. Every place that sets it resets it in a finally block.
        /// </summary>
        private bool _suppressScheduleEditTracking;
        /// <summary>
        /// Master list of rows for every loaded schedule. _currentScheduleModel and
        /// _otherScheduleModel are subsets rebuilt from it by FilterSchedules, so any insert into
        /// or removal from this list must be followed by FilterSchedules, or the filtered views
        /// keep stale rows.
        /// </summary>
        protected List<ScheduleModel> _allScheduleModel = new List<ScheduleModel>();
        protected List<ScheduleModel> _currentScheduleModel = new List<ScheduleModel>();
        protected List<ScheduleModel> _otherScheduleModel = new List<ScheduleModel>();
        /// <summary>
        /// The three resolution filter toggles. Setting one to true clears the other two, but
        /// setting IsAll to false clears nothing, so all three can be false at once. In that state
        /// GetFilterSchedules and SelectionChangedT fall back to the full list.
        /// </summary>
        private bool _isAll = true;
        private bool _isCurrent;
        private bool _isOther;
        /// <summary>
        /// Created once in the constructor so the same delegate instance can be compared by
        /// reference when unhooking from the static ScheduleConst.ScheduleDataChanged slot.
        /// </summary>
        private readonly Action<ScheduleData> _scheduleDataChangedHandler;
        private bool _scheduleDataChangedHooked;
        /// <summary>
        /// Serial of the device the list was last built or re-flagged for.
        /// ShouldSkipScheduleListReloadForCurrentDevice compares against it to avoid a database
        /// reload when the same device is selected again.
        /// </summary>
        private string _lastLoadedScheduleListSn;
        private DeviceModel _device;
        /// <summary>
        /// Defaults to LoadScheduleListFromDB. It is protected so a derived class can replace the
        /// reload that OnTreeItemSelectChanged runs when neither of its shortcuts applies.
        /// </summary>
        protected Action _onTreeItemSelectChangedAction;

        /// <summary>
        /// Splits the master list by the IsOther flag. Each call creates new list instances, so any
        /// reference held to an earlier subset is not updated.
        /// </summary>
        private void FilterSchedules()
        {
            _currentScheduleModel = _allScheduleModel.Where(x => !x.IsOther).ToList();
            _otherScheduleModel = _allScheduleModel.Where(x => x.IsOther).ToList();
        }

        /// <summary>
        /// Priority is IsCurrent, then IsOther, and otherwise the full list. The full list is also
        /// used when all three toggles are false.
        /// </summary>
        private List<ScheduleModel> GetFilterSchedules()
        {
            if (IsCurrent) return _currentScheduleModel;
            if (IsOther) return _otherScheduleModel;
            return _allScheduleModel;
        }
        /// <summary>
        /// 所有分辨率的排期
        /// </summary>
        public bool IsAll
        {
            get => _isAll;
            set
            {
                // The changed flag is captured before the siblings are cleared, because those
                // writes go straight to the backing fields. The visible list is rebuilt only if
                // IsAll itself changed value.
                var isChanged = SetProperty(ref _isAll, value);
                if (value)
                {
                    // Siblings are written to their fields with manual notifications instead of
                    // through their setters, so clearing them does not trigger extra rebuilds of
                    // ScheduleLists.
                    if (_isCurrent)
                    {
                        _isCurrent = false;
                        RaisePropertyChanged(nameof(IsCurrent));
                    }

                    if (_isOther)
                    {
                        _isOther = false;
                        RaisePropertyChanged(nameof(IsOther));
                    }
                }

                // Setting IsAll to false leaves the other toggles as they are. The list is then
                // rebuilt with the full set until another toggle is turned on.
                if (isChanged) SelectionChangedT();
            }
        }

        /// <summary>
        /// 当前分辨率排期
        /// </summary>
        public bool IsCurrent
        {
            get => _isCurrent;
            set
            {
                if (SetProperty(ref _isCurrent, value))
                {
                    if (value)
                    {
                        // SetProperty reports whether the sibling field really changed, and only
                        // then is that sibling's name raised, so the IsAll and IsOther bindings
                        // refresh without re-entering their setters or rebuilding the list twice.
                        if (SetProperty(ref _isAll, false)) RaisePropertyChanged(nameof(IsAll));
                        if (SetProperty(ref _isOther, false)) RaisePropertyChanged(nameof(IsOther));
                    }

                    SelectionChangedT();
                }
            }
        }

        /// <summary>
        /// 其他分辨率排期
        /// </summary>
        public bool IsOther
        {
            get => _isOther;
            set
            {
                if (SetProperty(ref _isOther, value))
                {
                    if (value)
                    {
                        // Mirrors IsCurrent: turning IsOther on clears IsAll and IsCurrent through
                        // their fields, and the single rebuild happens once below.
                        if (SetProperty(ref _isAll, false)) RaisePropertyChanged(nameof(IsAll));
                        if (SetProperty(ref _isCurrent, false)) RaisePropertyChanged(nameof(IsCurrent));
                    }

                    SelectionChangedT();
                }
            }
        }

        /// <summary>
        /// Copies the active subset into a new ObservableCollection and replaces ScheduleLists with
        /// it. The rows themselves are shared with _allScheduleModel, so IsSelected, Visibility and
        /// Size carry over. The current search text is then applied again, which recomputes
        /// visibility and may reassign the selection.
        /// </summary>
        private void SelectionChangedT()
        {

            if (IsCurrent)
            {
                var temps = new ObservableCollection<ScheduleModel>();
                foreach (var item in _currentScheduleModel) temps.Add(item);
                ScheduleLists = temps;
            }
            else if (IsOther)
            {
                var temps = new ObservableCollection<ScheduleModel>();
                foreach (var item in _otherScheduleModel) temps.Add(item);
                ScheduleLists = temps;
            }
            else
            {
                var temps = new ObservableCollection<ScheduleModel>();
                foreach (var item in _allScheduleModel) temps.Add(item); 
                ScheduleLists = temps;
            }
            // SearchTextChanged also reselects the first IsSelected row of the full list and
            // refreshes the empty-state flags, so switching a toggle can change SelectedSchedule.
            SearchTextChanged(SearchText);
        }

        private bool _isMultiSelect;
        /// <summary>
        /// 是否多选
        /// </summary>
        public bool IsMultiSelect
        {
           
            get { return _isMultiSelect; }
            set
            {
                _isMultiSelect = value;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// 检查是否多选
        /// </summary>
        public void CheckIsMultiSelect()
        {
            // Two or more selected rows in the visible collection count as multi-select. A null
            // ScheduleLists counts as zero selected rows.
            IsMultiSelect = (ScheduleLists?.Count(r => r.IsSelected) ?? 0) >= 2;
        }

        private bool _isEnable = true;

        /// <summary>
        /// Uuid of the last selected schedule for each device serial. Ordinal comparison makes
        /// serials match exactly, with case counted. Entries are overwritten on each save and
        /// cleared only by ReleaseResources.
        /// </summary>
        private readonly Dictionary<string, string> _selectedScheduleUuidByDeviceSn =
            new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// 构造函数
        /// </summary>
        public LocalScheduleListUCViewModel() : base(false)
        {
            // With no override, selecting a device that cannot use a shortcut performs a full
            // database reload.
            _onTreeItemSelectChangedAction = LoadScheduleListFromDB;
            _scheduleDataChangedHandler = OnScheduleDataChanged;
            // On a theme change the same collection is assigned as null and then back again. This
            // raises two property changes so the bound list re-creates its item visuals, which
            // assigning the same instance once would not do, because SetProperty ignores an
            // unchanged value.
            RegisterThemeChangedHandler(delegate
            {
                var list = ScheduleLists;
                ScheduleLists = null;
                ScheduleLists = list; 

            });
         
        }

        /// <summary>
        /// 页面加载执行
        /// </summary>
        public override void OnLoaded()
        {
            base.OnLoaded();
            // The _scheduleDataChangedHooked flag makes repeated loads install the handler once.
            // Size updates reach this instance only while its view is loaded.
            EnsureScheduleDataChangedHook();
        }

        /// <summary>
        /// 页面离开执行
        /// </summary>
        public override void OnUnLoad()
        {
            // Unhooks before the base unload runs, so no size update arrives for a view that is
            // being torn down.
            RemoveScheduleDataChangedHook();
            base.OnUnLoad();
        }

        /// <summary>
        /// Returns the view model to an empty state: unhooks, drops all lists, the selection, the
        /// device and every remembered per-device selection. Because _lastLoadedScheduleListSn
        /// becomes null, the next device selection cannot take the skip-reload shortcut.
        /// SelectedSchedule is cleared before _device, and the null selection is neither persisted
        /// nor pushed to the edit page.
        /// </summary>
        public void ReleaseResources()
        {
            RemoveScheduleDataChangedHook();
            ScheduleLists = null;
            _allScheduleModel = new List<ScheduleModel>();
            _currentScheduleModel = new List<ScheduleModel>();
            _otherScheduleModel = new List<ScheduleModel>();
            SelectedSchedule = null;
            _device = null;
            _lastLoadedScheduleListSn = null;
            _selectedScheduleUuidByDeviceSn.Clear();
        }

        /// <summary>
        /// Stores the selected row's uuid under the current device's serial and replaces any
        /// earlier entry. It does nothing without a serial or a selection, so clearing the
        /// selection never erases a remembered entry.
        /// </summary>
        public void SaveSelectionForCurrentDevice()
        {
            var sn = _device?.Sn;
            if (string.IsNullOrEmpty(sn) || SelectedSchedule == null)
            {
                return;
            }

            _selectedScheduleUuidByDeviceSn[sn] = SelectedSchedule.Uuid;
        }

        /// <summary>
        /// Runs from the SelectedSchedule setter and is skipped for selections made by code, so
        /// automatic picks such as the first row do not replace what the user last chose on this
        /// device.
        /// </summary>
        private void PersistSelectionForCurrentDevice()
        {
            if (_suppressScheduleEditTracking)
            {
                return;
            }

            SaveSelectionForCurrentDevice();
        }

        /// <summary>
        /// Returns null both for a missing serial and for a device with no remembered entry.
        /// Callers treat either case as "nothing to restore".
        /// </summary>
        private string GetRememberedSelectionUuid(string sn)
        {
            if (string.IsNullOrEmpty(sn))
            {
                return null;
            }

            return _selectedScheduleUuidByDeviceSn.TryGetValue(sn, out var uuid) ? uuid : null;
        }

        /// <summary>
        /// Looks the remembered uuid up in the full list, not only in the visible rows, and selects
        /// that row with tracking suppressed. It returns early when nothing is remembered, the list
        /// is empty, the schedule no longer exists (for example after deletion), or the row is
        /// already selected.
        /// </summary>
        private void TryRestoreSelectionForCurrentDevice()
        {
            var uuid = GetRememberedSelectionUuid(_device?.Sn);
            if (string.IsNullOrEmpty(uuid) || _allScheduleModel.Count == 0)
            {
                return;
            }

            var target = _allScheduleModel.FirstOrDefault(x => x.Uuid == uuid);
            if (target == null)
            {
                return;
            }

            if (SelectedSchedule?.Uuid == uuid)
            {
                return;
            }

            _suppressScheduleEditTracking = true;
            try
            {
                // Assigning still runs SelectionChanged, which marks IsSelected on the rows and
                // pushes the schedule's data to the edit page. Only the tracking event and the
                // persisting of the selection are suppressed.
                SelectedSchedule = target;
            }
            finally
            {
                _suppressScheduleEditTracking = false;
            }
        }

        /// <summary>
        /// Fetches the selected schedule's data again by uuid and hands it to the edit page. This
        /// matters on device-switch paths where the selection is unchanged: the SelectedSchedule
        /// setter then sees no change and would not push anything.
        /// </summary>
        public void EnsureEditPageForCurrentSelection()
        {
            if (SelectedSchedule == null) return;
            LoadEditPageAction?.Invoke(NormalSingleton<ScheduleListService>.Instance.GetScheduleDataByUuid(SelectedSchedule.Uuid));
        }

        /// <summary>
        /// A reload is skipped only when the current device's serial equals the serial the list was
        /// built for and the visible collection has at least one row. An empty list is always
        /// reloaded. Each skip is logged with the device serial.
        /// </summary>
        private bool ShouldSkipScheduleListReloadForCurrentDevice()
        {
            var sn = _device?.Sn;
            if (string.IsNullOrEmpty(sn) || !string.Equals(sn, _lastLoadedScheduleListSn, StringComparison.Ordinal))
            {
                return false;
            }

            if (ScheduleLists == null || ScheduleLists.Count == 0)
            {
                return false;
            }

            NLogHelper.LogInfo(LogModuleType.Schedule,
                "[PerfTiming] LocalScheduleList skip LoadScheduleListFromDB sn=" + sn + " reason=alreadyLoadedForDevice");
            return true;
        }

        /// <summary>
        /// Re-flags the already loaded rows for the new device's size instead of querying the
        /// database again. For example, a 1280 by 720 schedule on a 1920 by 1080 device becomes
        /// IsOther. The method then refilters, rebuilds the visible list, records the device serial
        /// and restores that device's remembered selection. It does nothing without a device or
        /// without rows.
        /// </summary>
        public void RefreshResolutionForCurrentDevice()
        {
            if (_device == null || _allScheduleModel.Count == 0)
            {
                return;
            }

            foreach (var schedule in _allScheduleModel)
            {
                // Widths and heights are cast to int before comparing, so a schedule whose sizes
                // are whole numbers equal to the device's counts as current.
                schedule.IsOther = (int)schedule.Width != _device.Width || (int)schedule.Height != _device.Height;
            }

            FilterSchedules();
            // The visible list is rebuilt and the search reapplied before the selection is
            // restored, so the restored row's visibility already reflects the new filter.
            SelectionChangedT();
            _lastLoadedScheduleListSn = _device.Sn;

            TryRestoreSelectionForCurrentDevice();

            NLogHelper.LogInfo(LogModuleType.Schedule,
                "[PerfTiming] LocalScheduleList RefreshResolutionForCurrentDevice sn=" + _device.Sn);
        }

        /// <summary>
        /// ScheduleConst.ScheduleDataChanged holds a single delegate, so installing this handler
        /// replaces whatever handler was there before.
        /// </summary>
        private void EnsureScheduleDataChangedHook()
        {
            if (_scheduleDataChangedHooked)
            {
                return;
            }

            ScheduleConst.ScheduleDataChanged = _scheduleDataChangedHandler;
            _scheduleDataChangedHooked = true;
        }

        /// <summary>
        /// The static slot is cleared only if it still holds this instance's handler. Unloading one
        /// instance therefore does not detach a handler that another instance installed afterwards.
        /// </summary>
        private void RemoveScheduleDataChangedHook()
        {
            if (!_scheduleDataChangedHooked)
            {
                return;
            }

            if (ReferenceEquals(ScheduleConst.ScheduleDataChanged, _scheduleDataChangedHandler))
            {
                ScheduleConst.ScheduleDataChanged = null;
            }

            _scheduleDataChangedHooked = false;
        }

        /// <summary>
        /// 排期数据变化时同步列表中的大小
        /// </summary>
        private void OnScheduleDataChanged(ScheduleData scheduleData)
        {
            // Only rows in the current ScheduleLists view are searched. A row outside the active
            // resolution filter keeps its old Size until the list is rebuilt from the database.
            var schedule = ScheduleLists?.FirstOrDefault(r => r.Uuid == scheduleData.Uuid);
            if (schedule == null)
            {
                return;
            }

            schedule.Size = scheduleData.FileSize;
        }
        #region 变量、属性

        /// <summary>
        /// Read-only access to the selected device for derived classes. It is null until a device
        /// tree item has been selected.
        /// </summary>
        protected DeviceModel DeviceModel => _device;

        private ObservableCollection<ScheduleModel> _scheduleLists;
        /// <summary>
        /// 排期列表
        /// </summary>
        public ObservableCollection<ScheduleModel> ScheduleLists
        {
            get => _scheduleLists;
            set => SetProperty(ref _scheduleLists, value);
        }

        private ScheduleModel _selectedSchedule;
        /// <summary>
        /// 选择的排期
        /// </summary>
        public ScheduleModel SelectedSchedule
        {
            get => _selectedSchedule;
            set
            {
                // SetProperty returns false when the same row is assigned again. In that case
                // nothing is persisted, the edit page is not reloaded and nothing is tracked.
                // Assigning null passes this check, but both steps below do nothing for null.
                if (!SetProperty(ref _selectedSchedule, value))
                {
                    return;
                }

                // The selection is persisted before SelectionChanged runs, while it is known to
                // have been made by the user and not suppressed.
                PersistSelectionForCurrentDevice();
                SelectionChanged();
            }
        }

        /// <summary>
        /// 选择的节目改变事件
        /// </summary>
        public void SelectionChanged()
        {
            // Marks only the chosen uuid as IsSelected in both the visible and the full lists,
            // which ends any multi-selection. It then fetches fresh ScheduleData by uuid for the
            // edit page and records OpenSchedule only for selections the user made.
            if (SelectedSchedule == null) return;
            SelectedScheduleModel(SelectedSchedule);
            LoadEditPageAction?.Invoke(NormalSingleton<ScheduleListService>.Instance.GetScheduleDataByUuid(SelectedSchedule.Uuid));
            if (!_suppressScheduleEditTracking)
            {
                TrackScheduleOperation(SuperProgramOperationType.OpenSchedule, SelectedSchedule.Name, true);
            }
        }

        private bool _isShowSearchNoneText = false;
        /// <summary>
        /// 是否查询无内容
        /// </summary>
        public bool IsShowSearchNoneText
        {
            get => _isShowSearchNoneText;
            set => SetProperty(ref _isShowSearchNoneText, value);
        }

        private bool _isShowScheduleNone = false;
        /// <summary>
        /// 是否显示无排期
        /// </summary>
        public bool IsShowScheduleNone
        {
            get => _isShowScheduleNone;
            set => SetProperty(ref _isShowScheduleNone, value);
        }

        private bool _isShowOtherSchedule = false;
        public bool IsShowOtherSchedule
        {
            get => _isShowOtherSchedule;
            set => SetProperty(ref _isShowOtherSchedule, value);
        }

        private bool _isShowCurrentSchedule = false;
        public bool IsShowCurrentSchedule
        {
            get => _isShowCurrentSchedule;
            set => SetProperty(ref _isShowCurrentSchedule, value);
        }

        private string _searchText;
        /// <summary>
        /// Backed by _isEnable. AddScheduleData turns it off for about one second after each click.
        /// </summary>
        public bool AddButtonIsEnable
        {
            get => _isEnable;
            set => SetProperty(ref _isEnable, value);
        }
        /// <summary>
        /// 搜索关键词
        /// </summary>
        public string SearchText
        {
            get => _searchText;
            set
            {
                // SearchTextChanged runs even when the value is unchanged, so assigning the same
                // text still recomputes visibility and selection.
                SetProperty(ref _searchText, value);
                SearchTextChanged(value);
            }
        }

        /// <summary>
        /// 搜索关键词变化事件
        /// </summary>
        /// <param name="searchText"> </param>
        public void SearchTextChanged(string searchText)
        {
            // Visibility is applied only to the active subset. A row is shown when the text is
            // empty, when its name contains the text ignoring case in the current culture, or when
            // its "width*height" string contains the text ordinally. For example, searching "1080"
            // shows a 1920 by 1080 row whatever its name is.
            foreach (var schedule in GetFilterSchedules())
            {
                if (string.IsNullOrEmpty(searchText) || schedule.Name.Contains(searchText,
                        StringComparison.CurrentCultureIgnoreCase) ||
                    $"{schedule.Width}*{schedule.Height}".Contains(searchText))
                {
                    schedule.Visibility = Visibility.Visible;
                }
                else
                {
                    schedule.Visibility = Visibility.Collapsed;
                }
            }

            // The first row in the full list that is still marked IsSelected becomes
            // SelectedSchedule, even if that row is now hidden. If it differs from the current
            // selection, SelectionChanged clears IsSelected on every other row, so a
            // multi-selection collapses to this one row.
            var temp = _allScheduleModel.FirstOrDefault(x => x.IsSelected);
            if (temp != null)
            {
                SelectedSchedule = temp;
            }
            // Called with true only when nothing is selected. It then selects ScheduleLists[0] or
            // switches to an empty state.
            RefreshInterfaceDisplay(SelectedSchedule == null);
            // The "no results" text shows only for a non-empty search that hides every row in
            // ScheduleLists. A null list compares as null and leaves the flag false.
            IsShowSearchNoneText = ScheduleLists?.Any(x => (x.Visibility == Visibility.Visible)) == false &&
                                   !string.IsNullOrEmpty(searchText);
        }

        private Visibility _deviceImportBtnVisibility;
        public  Visibility DeviceImportBtnVisibility
        {
            get => _deviceImportBtnVisibility;
            set => SetProperty(ref _deviceImportBtnVisibility, value);
        }

        #endregion


        #region 导入

        private ICommand _importLocalScheduleCommand;
        /// <summary>
        /// 导入本地排期命令 
        /// </summary>
        public ICommand ImportLocalScheduleCommand
        {
            get
            {
                // Created on first use and cached, and it can always execute.
                return _importLocalScheduleCommand ?? (_importLocalScheduleCommand =
                    new DelegateCommand<object>(OnImportLocalSchedule, (arg) => true));
            }
        }

        /// <summary>
        /// 导入本地节目到In表
        /// </summary>
        public void OnImportLocalSchedule(object obj)
        {
            var dialog = new CommonOpenFileDialog()
            {
                AllowNonFileSystemItems = true,
                IsFolderPicker = true,
                Multiselect = false,
                Title = ResourceDictionaryManager.GetResource("Program_EditImport")
            };
            var initialDirectory = GetLastExportPath();
            dialog.InitialDirectory = initialDirectory;
            // A cancelled picker returns without any message.
            if (dialog.ShowDialog() != CommonFileDialogResult.Ok) return;

            var selectedPath = dialog.FileName;
            // The picked folder must still exist. An invalid pick is logged and the import stops.
            if (string.IsNullOrEmpty(selectedPath) || !Directory.Exists(selectedPath))
            {
                NLogHelper.LogError("selectedPath unvalid");
                return;
            }

            // 保存为最近使用的导出路径
            SaveLastExportPath(selectedPath); 

            // The folder is saved as the last path first, so the next import or export dialog
            // opens there even if this import fails.
            ExcuteImportScheduleData(selectedPath);
        }
        /// <summary>
        /// Cancels the token so the background job sees the request, disposes the progress updater,
        /// and closes the window if it is still showing. Closing the window ends the caller's
        /// progressWindow.ShowDialog.
        /// </summary>
        private static void ConfirmCancelImportExport(CancellationTokenSource cts,
            ImportExportProgressUiUpdater progressUpdater, ProgressWindow progressWindow)
        {
            cts.Cancel();
            progressUpdater.Dispose();
            if (progressWindow.IsVisible) progressWindow.Close();
        }

        /// <summary>
        /// Completion-path counterpart of the method above: it closes the window without cancelling
        /// anything.
        /// </summary>
        private static void CloseImportExportProgressWindow(ImportExportProgressUiUpdater progressUpdater,
            ProgressWindow progressWindow)
        {
            progressUpdater.Dispose();
            if (progressWindow.IsVisible) progressWindow.Close();
        }

        /// <summary>
        /// Carries the background import's outcome to the completion callback. IsEmpty is set when
        /// nothing was found to import, IsBatch together with BatchResult when there was more than
        /// one item, and SingleSuccess for a single item.
        /// </summary>
        private sealed class ScheduleImportJobResult
        {
            public bool IsEmpty { get; init; }
            public bool IsBatch { get; init; }
            public BatchImportExportResult BatchResult { get; init; }
            public bool SingleSuccess { get; init; }
        }

        /// <summary>
        /// Collects existing schedule and playlist names on the UI thread and prepares a
        /// cancellable progress window. The import runs on a background job via TaskAsyncHelper,
        /// and the completion callback closes the window and reports the result.
        /// progressWindow.ShowDialog at the end blocks the caller until that window closes.
        /// </summary>
        private void ExcuteImportScheduleData(string selectedPath)
        {
            // Names come from ScheduleLists, which holds only the rows of the active resolution
            // filter.
            GetScheduleNameList(ScheduleLists, out var scheduleNames);
            GetProgramNameLists(out var programNames);
            var progressWindow = new ProgressWindow
            {
                WindowTitle = ResourceDictionaryManager.GetResource("Program_EditImport"),
                StaticText = ResourceDictionaryManager.GetResource("Program_Import_Running"),
                IsCancelButtonVisible = true,
            };
            var cts = new CancellationTokenSource();
            // The updater and the batch flag are set inside the background job, after the items
            // are counted. The cancel dialog and the completion callback must therefore cope with
            // progressUpdater still being null.
            ImportExportProgressUiUpdater progressUpdater = null;
            var isBatchImport = false;
            // The cancel button only opens a confirmation. The import is cancelled only when the
            // user confirms. The text shown depends on isBatchImport, which stays false until the
            // job has counted more than one item.
            progressWindow.CancelCommand = new RelayCommand(cancelRes =>
            {
                var dialog = new DialogWindow(true);
                if (dialog.DataContext is DialogBoxViewModel d)
                {
                    d.SetDialogType(DialogType.SaveDialog, "");
                    d.Content = isBatchImport
                        ? ResourceDictionaryManager.GetResource("Schedule_BatchImport_CancelConfirmTip")
                        : ResourceDictionaryManager.GetResource("Schedule_Import_CancelConfirmTip");
                    d.ConfirmCallback = () =>
                    {
                        // Once the updater exists it is disposed together with the cancel. Before
                        // that, only the token is cancelled and the window closed.
                        if (progressUpdater != null)
                        {
                            ConfirmCancelImportExport(cts, progressUpdater, progressWindow);
                            return;
                        }

                        cts.Cancel();
                        if (progressWindow.IsVisible) progressWindow.Close();
                    };
                    dialog.ShowDialog();
                }
            });
            TaskAsyncHelper.RunWithParam(job =>
            {
                // The count is taken from the ProgramInfos in the import folder's command.json. A
                // missing or unreadable file yields 0 and is reported as an empty import.
                var importCount = GetScheduleImportItemCount(selectedPath);
                if (importCount == 0)
                {
                    return new ScheduleImportJobResult { IsEmpty = true };
                }
                // Cancellation is checked before any UI work. It is reported as canceled with zero
                // of importCount items completed.
                if (cts.IsCancellationRequested)
                {
                    return new ScheduleImportJobResult
                        { IsBatch = importCount > 1, BatchResult = BatchImportExportResult.CanceledResult(0, importCount) };
                }

                isBatchImport = importCount > 1;

                // Invoke runs synchronously on the UI thread, so progressUpdater exists before the
                // job continues. For a batch, the starting text is formatted as 0 of importCount.
                UiDispatcherProvider.Invoke(() => { 
                    progressUpdater = new ImportExportProgressUiUpdater(progressWindow, isBatchImport);
                    UpdateImportExportProgressText(progressWindow, isBatchImport, false, 0, importCount);
                });
                // Checked again because the user may have confirmed cancel during the round-trip
                // to the UI thread.
                if (cts.IsCancellationRequested)
                {
                    return new ScheduleImportJobResult
                        { IsBatch = isBatchImport, BatchResult = BatchImportExportResult.CanceledResult(0, importCount) };
                }

                if (isBatchImport)
                {
                    // The updater is copied into a local so the progress lambda captures the
                    // instance created just above.
                    var updater = progressUpdater;
                    return new ScheduleImportJobResult
                    {
                        IsBatch = true,
                        BatchResult = BatchScheduleImportBLL.Import(selectedPath, scheduleNames, programNames,
                            (completed, total, pct) => { updater.ReportBatch(completed, total, pct); }, cts.Token)
                    };
                }

                var updater2 = progressUpdater;
                // Progress for a single import passes through ReportSingle. On Fail, the error
                // message (or the generic retry text) is shown unless the user has cancelled.
                // Every other status is turned into an overall percentage on the window.
                var success = ScheduleImportBLL.ImportSchedule(selectedPath, scheduleNames, programNames,
                    (taskStatus, progress, errorMsg) =>
                    {
                        updater2.ReportSingle(taskStatus, progress, (status, prog) =>
                        {
                            if (status == ProgressStatus.Fail)
                            {
                                if (!cts.IsCancellationRequested)
                                {
                                    if (!string.IsNullOrEmpty(errorMsg))
                                    {
                                        ResultBox.Instance.ShowResult(errorMsg, ResultType.Fail);
                                    }
                                    else
                                    {
                                        ResultBox.Instance.ShowResult(
                                            ResourceDictionaryManager.GetResource("Program_Import_Failed_Retry"),
                                            ResultType.Fail);
                                    }
                                }
                            }
                            else
                            {
                                var overallProgress =
                                    ImportExportShared.CalculateOverallProgress(status, prog);
                                progressWindow.ProgressValue = (int)overallProgress;
                            }
                        });
                    }, cts.Token);
                return new ScheduleImportJobResult { IsBatch = false, SingleSuccess = success };
            }, null, job =>
            {
                // The window is closed by whichever route it was set up with: through the updater
                // if it exists, otherwise directly.
                if (progressUpdater != null)
                {
                    CloseImportExportProgressWindow(progressUpdater, progressWindow);
                }
                else if (progressWindow.IsVisible)
                {
                    progressWindow.Close();
                }

                // A null result is reported the same way as an empty import, with the no-schedule
                // message.
                if (job == null || job.IsEmpty)
                {
                    ResultBox.Instance.ShowResult(
                        ResourceDictionaryManager.GetResource("Program_BatchImport_NoSchedule"), ResultType.Fail);
                    return;
                }

                // Batch outcomes, including cancel and failure, are handled separately.
                if (job.IsBatch)
                {
                    HandleBatchScheduleImportResult(job.BatchResult, cts);
                    return;
                }

                var terminalType = OperationTypeConverter.ToTerminalTypeString(TerminalType.Windows);
                // For a cancelled single import, the list is still reloaded if the import had
                // already succeeded before the cancel was seen.
                if (cts.IsCancellationRequested)
                {
                    ResultBox.Instance.ShowResult(
                        ResourceDictionaryManager.GetResource("Program_Import_Canceled"),
                        ResultType.Canceled);
                    if (job.SingleSuccess)
                    {
                        Loaded(null);
                    }

                    return;
                }

                // Success and failure are both tracked under ImportSuccess, with a success flag
                // and a reason. A failed single import shows no result box here, because its
                // message was already shown by the progress callback.
                TrackingPointManager.Instance.TryTrackSuperProgram(SuperProgramOperationType.ImportSuccess,
                    () => TrackingPointBuilder.BuildImportSuperProgramProperties(
                        terminalType: terminalType,
                        sn: DeviceModel?.Sn ?? "",
                        programName: "",
                        success: job.SingleSuccess,
                        reason: job.SingleSuccess
                            ? ""
                            : ResourceDictionaryManager.GetResource("Program_Import_Failed_Retry"),
                        source: "本地导入",
                        deviceId: DeviceModel?.ModelId.ToString() ?? ""));
                if (job.SingleSuccess)
                {
                    Loaded(null);
                    ResultBox.Instance.ShowResult(
                        ResourceDictionaryManager.GetResource("Program_Import_SuccessTip"),
                        ResultType.Success);
                }
            }, shouldProcessTaskIfCanceled: false);

            // The background job has already started. This modal call returns once the completion
            // callback or a confirmed cancel closes the window.
            progressWindow.ShowDialog();
        }

        /// <summary>
        /// Handles three batch outcomes. A cancel shows the canceled message. A failure names the
        /// failed item and tracks it. Anything else tracks success, reloads and shows the success
        /// tip. Cancel and failure reload the list only if some items were imported: 5 items with 3
        /// done before the cancel gives CompletedCount 3, and the reload makes those 3 appear.
        /// </summary>
        private void HandleBatchScheduleImportResult(BatchImportExportResult result, CancellationTokenSource cts)
        {
            if (result == null)
            {
                return;
            }

            var terminalType = OperationTypeConverter.ToTerminalTypeString(TerminalType.Windows);
            // A cancel is recognised either from the outcome or from the token, so a cancel
            // confirmed after the BLL returned is still reported as a cancel.
            if (result.Outcome == BatchImportExportOutcome.Canceled || cts.IsCancellationRequested)
            {
                ResultBox.Instance.ShowResult(
                    ResourceDictionaryManager.GetResource("Program_Import_Canceled"),
                    ResultType.Canceled);
                if (result.CompletedCount > 0)
                {
                    Loaded(null);
                }

                return;
            }

            if (result.Outcome == BatchImportExportOutcome.Failure)
            {
                var failedItem = result.FailedItem;
                // The failure text is formatted with the failed item's name and its error message,
                // falling back to an empty name and the generic retry text.
                ResultBox.Instance.ShowResult(
                    string.Format(ResourceDictionaryManager.GetResource("Program_BatchImport_FailedItem"),
                        failedItem?.Name ?? string.Empty,
                        failedItem?.ErrorMessage ??
                        ResourceDictionaryManager.GetResource("Program_Import_Failed_Retry")),
                    ResultType.Fail);
                TrackingPointManager.Instance.TryTrackSuperProgram(SuperProgramOperationType.ImportSuccess,
                    () => TrackingPointBuilder.BuildImportSuperProgramProperties(
                        terminalType: terminalType,
                        sn: DeviceModel?.Sn ?? "",
                        programName: failedItem?.Name ?? "",
                        success: false,
                        reason: failedItem?.ErrorMessage ?? ResourceDictionaryManager.GetResource("Program_Import_Failed_Retry"),
                        source: "本地导入",
                        deviceId: DeviceModel?.ModelId.ToString() ?? ""));
                if (result.CompletedCount > 0)
                {
                    Loaded(null);
                }

                return;
            }

            TrackingPointManager.Instance.TryTrackSuperProgram(SuperProgramOperationType.ImportSuccess,
                () => TrackingPointBuilder.BuildImportSuperProgramProperties(
                    terminalType: terminalType,
                    sn: DeviceModel?.Sn ?? "",
                    programName: "",
                    success: true,
                    reason: "",
                    source: "本地导入",
                    deviceId: DeviceModel?.ModelId.ToString() ?? ""));
            Loaded(null);
            ResultBox.Instance.ShowResult(
                ResourceDictionaryManager.GetResource("Program_Import_SuccessTip"),
                ResultType.Success);
        }

        /// <summary>
        /// 获取要导入的排期数量（用于批量判断）
        /// </summary>
        private static int GetScheduleImportItemCount(string selectedPath)
        {
            // Looks for command.json in the folder that ImportExportShared.GetImportPath derives
            // from the picked path. The count is the number of ProgramInfos it lists, or 0 when
            // the file data is null.
            var importPath = Path.Combine(ImportExportShared.GetImportPath(selectedPath), "command.json");
            var jsonFileData = ScheduleImportBLL.GetJsonFileData(importPath);
            return jsonFileData?.ProgramInfos.Count ?? 0;
        }

        /// <summary>
        /// 导入/导出进度文字
        /// </summary>
        private static void UpdateImportExportProgressText(ProgressWindow window, bool isBatch, bool isExport,
            int completed, int total)
        {
            // The resource key comes from the two flags. Only the batch variants are formatted,
            // for example with completed 0 and total 4 for a four-item import that has just
            // started.
            var resourceKey = isBatch
                ? (isExport ? "Program_Export_Running_Batch" : "Program_Import_Running_Batch")
                : (isExport ? "Program_Export_Running" : "Program_Import_Running");
            window.StaticText = isBatch
                ? string.Format(ResourceDictionaryManager.GetResource(resourceKey), completed, total)
                : ResourceDictionaryManager.GetResource(resourceKey);
        }

        //获取节目名
        private void GetScheduleNameList(ObservableCollection<ScheduleModel> scheduleLists,
            out List<string> scheduleNames)
        {
            // A null list yields an empty name list instead of null.
            scheduleNames = scheduleLists?.Select(schedule => schedule.Name).ToList() ?? new List<string>();
        }

        //获取播放列表
        private void GetProgramNameLists(out List<string> programNames)
        {
            // Playlist names come from PlayListService. A null result is logged and yields an
            // empty list, so the import still runs.
            var playListDataLists = NormalSingleton<PlayListService>.Instance
                .GetPlayListDatas();
            if (playListDataLists == null)
            {
                NLogHelper.LogError($"playListDataLists empty");
                programNames = [];
                return;
            }

            programNames = playListDataLists
                .Select(program => program.Name)
                .ToList();
        }
        #endregion
        /// <summary>
        /// 打开设备节目窗口命令
        /// </summary>
        public ICommand OpenDeviceProgramWindowCommand
        {
            get
            {
                // Created on first use with ??= and cached.
                return _OpenDeviceProgramWindowCommand ??= new DelegateCommand<object>(OnOpenDeviceProgramWindow,
                    (arg) => true);
            }
        }

        /// <summary>
        /// 打开设备节目窗口
        /// </summary>
        public void OnOpenDeviceProgramWindow(object obj)
        {
            // 交给节目列表的播放盒节目窗口：选中设备上的节目导入为本地节目
            if (DeviceModel != null)
            {
                // The window works on the currently selected device. Nothing opens when no device
                // is selected, and ShowDialog below blocks until the window closes.
                var window = new DeviceProgramWindow(DeviceModel);
                if (window.DataContext is Brireria.UI.Program.ViewModel.LeftProgramList.DeviceProgramWindowViewModel viewModel)
                {
                    // 导入的节目记下与设备的关联（同节目列表），随即列入排期编辑器可选的节目
                    viewModel.CreateNewProgramAction = (_, _, _, programId) =>
                    {
                        // The last callback argument is the new program's id. The schedule
                        // editor's playlist is reloaded only if the editor's DataContext is a
                        // ScheduleEditViewModel.
                        NormalSingleton<PlayListService>.Instance.UpdateDeviceRelatedProgram(DeviceModel.Sn, programId, 0);
                        (Brireria.UI.Schedule.View.ScheduleEdit.Instance.DataContext as ScheduleEditViewModel)?.LoadPlaylist(DeviceModel);
                    };
                }
                window.ShowDialog();
            }
        }

        private ICommand _OpenDeviceProgramWindowCommand;

        /// <summary>
        /// Receives every right-click code that RightButton does not handle itself, so a derived
        /// class or owner can add actions.
        /// </summary>
        protected Action<string, int, string> RightButtonAction;
        private string _renamePlayListName;
        /// <summary>
        /// Dispatches the row's right-click code: 0 copies, 1 deletes, 2 renames, 4 exports and 5
        /// opens USB-drive play. Code 3 and any other value go to RightButtonAction. Rows receive
        /// this method as their RightButtonAction.
        /// </summary>
        private void RightButton(string uuid, int type, string name)
        {
            switch (type)
            {
                case 0:
                    CopyScheduleData(uuid, name);
                    break;
                case 1:
                    // If the clicked row is part of a multi-selection, all selected rows are
                    // deleted together. Otherwise only the clicked row is deleted, even if other
                    // rows are selected.
                    if (IsMultiSelect && CheckIsMultiSelected(uuid))
                    {
                        DeleteSchedules();
                    }
                    else
                    {
                        DeleteScheduleData(uuid, name);
                    }

                    break;
                case 2:
                    RenameScheduleData(uuid, name);
                    break;
                case 4:
                    ExportScheduleData(uuid, name);
                    break;
                case 5:
                    UDiskPlay(uuid, name);
                    break;
                default:
                    RightButtonAction?.Invoke(uuid, type, name);
                    break;
            }
        }

        /// <summary>
        /// The row currently being renamed inline, with _renamePlayListName holding its name from
        /// before the edit. ResetPlayListName uses both to put the old name back after a rejected
        /// rename.
        /// </summary>
        private ScheduleModel _renameProgramModel;
        private void ResetPlayListName()
        {
            // The old name is restored only when a row is recorded and its saved name is not
            // blank.
            if (_renameProgramModel != null && !string.IsNullOrWhiteSpace(_renamePlayListName))
            {
                _renameProgramModel.Name = _renamePlayListName;
            }
        }

        /// <summary>
        /// 重命名节目
        /// </summary>
        public void RenameScheduleData(string uuid, string name)
        {
            // Only switches the row into inline edit mode and records its original name. The save
            // arrives later through the row's RenameSaveAction, which calls RenameScheduleName. A
            // uuid not found in the visible list does nothing.
            var programModel = ScheduleLists?.FirstOrDefault(x => x.Uuid == uuid);
            if (programModel != null)
            {
                programModel.IsEdit = true;
                _renamePlayListName = name;
                _renameProgramModel = programModel;
            }
        }

        /// <summary>
        /// 重命名节目名
        /// </summary>
        /// <param name="Uuid">节目uuid</param>
        /// <param name="newName">新名称</param>
        private void RenameScheduleName(string Uuid, string newName)
        {
            // Validates in this order: unchanged name, empty, allowed characters, duplicate name
            // in the service, pure symbols. Each rejection restores the old name and shows a
            // message. The character rule allows 1 to 64 letters, digits, marks, spaces and the
            // listed symbols, so "Lobby#2" passes and "a/b" fails. "!!!" passes that rule but is
            // then rejected as pure symbols.
            ScheduleData scheduleData = NormalSingleton<ScheduleListService>.Instance.GetScheduleDataByUuid(Uuid);
            if (scheduleData != null)
            {
                // An unchanged name returns with no message and no tracking. A schedule the
                // service no longer knows is also ignored without a message.
                if (scheduleData.Name == newName)
                {
                    return;
                }

                if (string.IsNullOrEmpty(newName))
                {
                    ResetPlayListName();
                    ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Common_RenameEmpty"),
                        ResultType.Fail);
                    return;
                }

                // 重命名添加禁止特殊字符
                if (!RegexHelper.IsTryMatch(newName, @"^[\p{L}\p{N}\p{M} ~!@#\$^&\-_+=.]{1,64}$"))
                {
                    ResetPlayListName();
                    ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Common_RenameFailed"),
                        ResultType.Fail);
                    return;
                }

                if (NormalSingleton<ScheduleListService>.Instance.CheckScheduleNameIsExists(newName))
                {
                    ResetPlayListName();
                    ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Program_NameExists"),
                        ResultType.Fail);
                    return;
                }

                if (RegexHelper.IsTryMatch(newName, @"^[\p{P}\p{S}]+$"))
                {
                    ResetPlayListName();
                    ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("PureSymbolsNotAllowed"),
                        ResultType.Fail);
                    return;
                }

                // The fetched data is renamed and persisted. On success, RenameScheduleNameAction
                // tells the owner the uuid and new name before the success is tracked and shown.
                scheduleData.Name = newName;

                if (NormalSingleton<ScheduleListService>.Instance.UpdateScheduleData(scheduleData))
                {
                    RenameScheduleNameAction?.Invoke(Uuid, newName);

                    TrackScheduleOperation(SuperProgramOperationType.RenameSuccess, newName, true);

                    ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Device_RenameSuccess"),
                        ResultType.Success);
                }
                else
                {
                    TrackScheduleOperation(SuperProgramOperationType.RenameSuccess, newName, false, "重命名排期失败");

                    ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Device_RenameFailed"),
                        ResultType.Fail);
                }
            }
        }
        /// <summary>
        /// Set by the owner. It receives the selected schedule's data, or null once no schedules
        /// remain.
        /// </summary>
        public Action<ScheduleData> LoadEditPageAction { get; set; }
        /// <summary>
        /// Called with the uuid and new name after an inline rename has been saved.
        /// </summary>
        public Action<string, string> RenameScheduleNameAction { get; set; }
        /// <summary>
        /// 复制排期命令
        /// </summary>
        public void CopyScheduleData(string uuid, string name)
        {
            // Copying opens the shared rename/copy prompt in copy mode, prefilled with a numbered
            // copy name.
            ShowRenameOrCopyWin(false, uuid, name);
        }

        private ICommand _batchExportScheduleCommand;
        /// <summary>
        /// 批量导出命令（至少 2 条），供外层按钮使用。
        /// </summary>
        public ICommand BatchExportScheduleCommand
        {
            // Always executable. The handler itself returns silently unless at least two rows are
            // selected.
            get { return _batchExportScheduleCommand ?? (_batchExportScheduleCommand = new DelegateCommand<object>(OnBatchExportSchedule, _ => true)); }
        }

        /// <summary>
        /// 批量导出排期。选择文件夹后，通过 <see cref="BatchScheduleExportBLL.Export"/> 顺序导出到该文件夹下。
        /// </summary>
        private void OnBatchExportSchedule(object obj)
        {
            // Selection is read from the visible collection. Fewer than two selected rows returns
            // before any dialog opens.
            var selectedSchedules = ScheduleLists?.Where(x => x.IsSelected).ToList();
            if (selectedSchedules == null || selectedSchedules.Count < 2)
            {
                return;
            }

            var dialog = new CommonOpenFileDialog
            {
                AllowNonFileSystemItems = true,
                IsFolderPicker = true,
                Multiselect = false,
                Title = ResourceDictionaryManager.GetResource("Program_EditExport"),
            };
            var initialDirectory = GetLastExportPath();
            dialog.InitialDirectory = initialDirectory;
            if (dialog.ShowDialog() != CommonFileDialogResult.Ok) return;

            var selectedPath = dialog.FileName;
            if (string.IsNullOrEmpty(selectedPath) || !Directory.Exists(selectedPath))
            {
                NLogHelper.LogError("selectedPath unvalid");
                return;
            }

            SaveLastExportPath(selectedPath);

            ExcuteBatchExportScheduleData(selectedSchedules, selectedPath);
        }

        /// <summary>
        /// Fetches each selected row's data again and drops rows whose data is gone. If fewer than
        /// two remain, nothing is exported and no message is shown. For example, 3 selected with 1
        /// deleted elsewhere exports 2, while 2 selected with 1 gone exports none.
        /// </summary>
        private void ExcuteBatchExportScheduleData(List<ScheduleModel> selectedSchedules, string selectedPath)
        {
            var scheduleDatas = selectedSchedules
                .Select(s => NormalSingleton<ScheduleListService>.Instance.GetScheduleDataByUuid(s.Uuid))
                .Where(s => s != null)
                .Cast<ScheduleData>()
                .ToList();
            if (scheduleDatas.Count < 2) return;

            var batchTotal = scheduleDatas.Count;
            var progressWindow = new ProgressWindow
            {
                WindowTitle = ResourceDictionaryManager.GetResource("Program_EditExport"),
            };
            // Starts with the batch export text formatted as 0 of batchTotal.
            UpdateImportExportProgressText(progressWindow, true, true, 0, batchTotal);
            progressWindow.IsCancelButtonVisible = true;
            var cts = new CancellationTokenSource();
            // Unlike import, the updater is created up front, because the batch size is already
            // known.
            var progressUpdater = new ImportExportProgressUiUpdater(progressWindow, true, isExport: true);
            progressWindow.CancelCommand = new RelayCommand(_ =>
            {
                var dialog = new DialogWindow(true);
                if (dialog.DataContext is DialogBoxViewModel d)
                {
                    d.SetDialogType(DialogType.SaveDialog, "");
                    d.Content = ResourceDictionaryManager.GetResource("Schedule_BatchExport_CancelConfirmTip");
                    // Confirming cancels the token, disposes the updater and closes the window,
                    // which lets ShowDialog return.
                    d.ConfirmCallback = () => { ConfirmCancelImportExport(cts, progressUpdater, progressWindow); };
                    dialog.ShowDialog();
                }
            });

            TaskAsyncHelper.RunWithParam(_ =>
            {
                // The device is read when the job runs, and progress is reported through the
                // updater's batch channel.
                return BatchScheduleExportBLL.Export(scheduleDatas, DeviceModel, selectedPath,
                    (completed, batchTotal, pct) => { progressUpdater.ReportBatch(completed, batchTotal, pct); },
                    cts.Token);
            }, null, result =>
            {
                // The window is closed first. A null result ends without any message.
                CloseImportExportProgressWindow(progressUpdater, progressWindow);
                if (result == null)
                {
                    return;
                }

                // Cancellation by outcome or by token shows the export-canceled message. No reload
                // follows, because exporting does not change the list.
                if (result.Outcome == BatchImportExportOutcome.Canceled || cts.IsCancellationRequested)
                {
                    ResultBox.Instance.ShowResult(
                        ResourceDictionaryManager.GetResource("Program_Export_Failed_Cancel"),
                        ResultType.Canceled);
                    return;
                }

                if (result.Outcome == BatchImportExportOutcome.Failure)
                {
                    var failedItem = result.FailedItem;
                    // ExportFailureMessageHelper builds the text from the failed item's name, its
                    // error code (Unknown if absent), its message, and resource lookups.
                    ResultBox.Instance.ShowResult(
                        ExportFailureMessageHelper.Build(
                            failedItem?.Name ?? string.Empty,
                            true,
                            failedItem?.ErrorCode ?? ExportErrorCode.Unknown,
                            failedItem?.ErrorMessage,
                            key => ResourceDictionaryManager.GetResource(key)),
                        ResultType.Fail);
                    return;
                }

                ResultBox.Instance.ShowResult(
                    ResourceDictionaryManager.GetResource("Program_Export_SuccessTip"),
                    ResultType.Success);
            }, false);

            progressWindow.ShowDialog();
        }

        /// <summary>
        /// async void entry point for the right-click export. It awaits the Task version and logs
        /// any exception, because an exception escaping an async void method has no caller to catch
        /// it.
        /// </summary>
        public async void ExportScheduleData(string uuid, string name)
        {
            try
            {
                await ExportScheduleDataAsync(uuid, name);
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.ImportExport, "Single schedule export UI failed", ex);
            }
        }

        private async Task ExportScheduleDataAsync(string uuid, string name)
        {
            var dialog = new CommonOpenFileDialog
            {
                AllowNonFileSystemItems = true,
                IsFolderPicker = true,
                Multiselect = false,
                Title = ResourceDictionaryManager.GetResource("Program_EditExport")
            };
            var initialDirectory = GetLastExportPath();
            dialog.InitialDirectory = initialDirectory;
            // A cancelled picker ends the export silently.
            if (dialog.ShowDialog() != CommonFileDialogResult.Ok) return;

            var selectedPath = dialog.FileName;
            if (string.IsNullOrEmpty(selectedPath) || !Directory.Exists(selectedPath))
            {
                NLogHelper.LogError("selectedPath unvalid");
                return;
            }

            // 保存为最近使用的导出路径
            SaveLastExportPath(selectedPath);

            await ExcuteExportScheduleData(uuid, selectedPath);
        }

        /// <summary>
        /// Runs one export through SingleExportQueueRunner and records its outcome in a
        /// SingleExportOperation through TryCancel, TryFail and TryComplete. The Result is read
        /// after cleanup for tracking and messages. The device, its serial and its model id are
        /// captured up front, so tracking describes the device that was selected when the export
        /// started.
        /// </summary>
        private async Task ExcuteExportScheduleData(string uuid, string selectedPath)
        {
            var scheduleData = NormalSingleton<ScheduleListService>.Instance.GetScheduleDataByUuid(uuid);
            if (scheduleData == null)
            {
                // A schedule that no longer exists fails immediately, before any progress window
                // opens.
                ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Program_Export_Failed"),
                    ResultType.Fail);
                return;
            }

            var progressWindow = new ProgressWindow
            {
                WindowTitle = ResourceDictionaryManager.GetResource("Program_EditExport"),
                StaticText = ResourceDictionaryManager.GetResource("Program_Export_Running"),
                IsCancelButtonVisible = true,
            };
            var cts = new CancellationTokenSource();
            var progressUpdater = new ImportExportProgressUiUpdater(progressWindow, false, isExport: true);
            var operation = new SingleExportOperation();
            // Updated by the BLL through exportErrorCodeCallback and passed to TryFail when
            // progress reports a failure.
            var exportErrorCode = ExportErrorCode.Unknown;
            var itemName = scheduleData.Name;
            var exportDevice = DeviceModel;
            var exportDeviceSn = exportDevice?.Sn ?? "";
            var exportDeviceModelId = exportDevice?.ModelId.ToString() ?? "";
            progressWindow.CancelCommand = new RelayCommand(_ =>
            {
                var dialog = new DialogWindow(true);
                if (dialog.DataContext is DialogBoxViewModel d)
                {
                    d.SetDialogType(DialogType.SaveDialog, "");
                    d.Content = string.Format(
                        ResourceDictionaryManager.GetResource("Schedule_Export_CancelConfirmTip"), itemName);
                    d.ConfirmCallback = () =>
                    {
                        // If TryCancel returns false, the operation has already reached an
                        // outcome. The confirmation then does nothing, and the normal cleanup
                        // closes the window.
                        if (!operation.TryCancel())
                        {
                            return;
                        }

                        ConfirmCancelImportExport(cts, progressUpdater, progressWindow);
                    };
                    dialog.ShowDialog();
                }
            });

            // A Fail status only records the failure with the latest error code. The message is
            // shown after the run from operation.Result. Other statuses update the window's
            // percentage through the updater.
            void UpdateProgress(ProgressStatus taskStatus, int progress, string errorMsg)
            {
                if (taskStatus == ProgressStatus.Fail)
                {
                    operation.TryFail(errorMsg, exportErrorCode);
                    return;
                }

                progressUpdater.ReportSingle(taskStatus, progress, (status, prog) =>
                {
                    var overallProgress =
                        ImportExportShared.CalculateOverallProgress(status, prog);
                    progressWindow.ProgressValue = (int)overallProgress;
                });
            }

            // Task.Yield hands control back to the caller at once, so ExcuteExportScheduleData
            // reaches progressWindow.ShowDialog before any export work begins.
            async Task RunSingleScheduleExportAsync()
            {
                await Task.Yield();
                try
                {
                    // The work is queued on BackgroundTaskQueue with the cts token. It checks for
                    // cancellation first and exports with throwOnCancellation set, so a cancel
                    // surfaces as an OperationCanceledException instead of a false result.
                    await SingleExportQueueRunner.RunAsync(BackgroundTaskQueue.Instance, token =>
                    {
                        try
                        {
                            token.ThrowIfCancellationRequested();
                            var success = ScheduleExportBLL.ExportSchedule(scheduleData, exportDevice, selectedPath, false,
                                updateProgress: UpdateProgress, cancellationToken: token, throwOnCancellation: true,
                                exportErrorCodeCallback: code => exportErrorCode = code);
                            operation.TryComplete(success);
                            return success;
                        }
                        catch (Exception)
                        {
                            // Any exception in the work records a failure first and is then
                            // rethrown so the runner and the catch blocks below see it.
                            operation.TryFail();
                            throw;
                        }
                    }, cts.Token);
                }
                catch (OperationCanceledException ex)
                {
                    // A cancellation exception is expected only after a confirmed TryCancel. Any
                    // other cancellation is recorded as a failure and logged.
                    if (operation.Result.Status != SingleExportStatus.Canceled)
                    {
                        operation.TryFail();
                        NLogHelper.LogError(LogModuleType.ImportExport, "Single export canceled unexpectedly", ex);
                    }
                }
                catch (Exception ex)
                {
                    operation.TryFail();
                    NLogHelper.LogError(LogModuleType.ImportExport, "Single export failed", ex);
                }
                finally
                {
                    // Cleanup detaches CancelCommand so no cancel dialog can open after the run,
                    // and closes the window, which ends ShowDialog. The nested try ensures cts is
                    // disposed even if closing throws.
                    try
                    {
                        progressWindow.CancelCommand = null;
                        CloseImportExportProgressWindow(progressUpdater, progressWindow);
                    }
                    catch (Exception ex)
                    {
                        NLogHelper.LogError(LogModuleType.ImportExport, "Single export cleanup failed", ex);
                    }
                    finally
                    {
                        cts.Dispose();
                    }
                }

                // The result is read after cleanup. A tracking error is logged and does not stop
                // the failure message.
                var result = operation.Result;
                try
                {
                    TrackingPointManager.Instance.TryTrackSuperProgram(SuperProgramOperationType.GeneralExport,
                        () => TrackingPointBuilder.BuildSuperProgramProperties(
                            operation: SuperProgramOperationType.GeneralExport,
                            terminalType: OperationTypeConverter.ToTerminalTypeString(TerminalType.Windows),
                            sn: exportDeviceSn,
                            programName: itemName,
                            success: result.Status == SingleExportStatus.Succeeded,
                            reason: result.Status == SingleExportStatus.Failed
                                ? result.Error ?? ResourceDictionaryManager.GetResource("Program_Export_Failed")
                                : "",
                            deviceId: exportDeviceModelId));
                }
                catch (Exception ex)
                {
                    NLogHelper.LogError(LogModuleType.ImportExport, "Single export tracking failed", ex);
                }

                // Only a failed export shows a message here. Success and cancel end without a
                // result box in this method.
                if (result.Status == SingleExportStatus.Failed)
                {
                    ResultBox.Instance.ShowResult(
                        ExportFailureMessageHelper.Build(
                            itemName,
                            true,
                            result.ErrorCode,
                            result.Error,
                            key => ResourceDictionaryManager.GetResource(key)),
                        ResultType.Fail);
                }
            }

            // The run is started before the modal window is shown. The finally block awaits it, so
            // this method completes only after export, cleanup and tracking are done, even if
            // ShowDialog throws.
            var runTask = RunSingleScheduleExportAsync();
            try
            {
                progressWindow.ShowDialog();
            }
            finally
            {
                await runTask;
            }
        }

        /// <summary>
        /// Returns the stored folder, or the Desktop when no folder is stored or the stored one no
        /// longer exists.
        /// </summary>
        private string GetLastExportPath()
        {
            var path = SharePreference.GetInstance("EvtavoSharePreference.json")
                .GetValue(ConfigKey_LastProgramExportPath);
            if (string.IsNullOrEmpty(path) || !Directory.Exists(path))
            {
                path = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            }
            return path;
        }

        /// <summary>
        /// Import, batch export and single export all save to this one key. USB-drive play only
        /// reads it.
        /// </summary>
        private void SaveLastExportPath(string path)
        {
            SharePreference.GetInstance("EvtavoSharePreference.json")
                .SetValue(ConfigKey_LastProgramExportPath, path);
        }

        /// <summary>
        /// The schedule whose USB-drive play window is open. UDiskPlayConfirmCommand reads these
        /// fields while the window is showing, and UDiskPlay clears them after it closes.
        /// </summary>
        private string _uDiskPlayUuid;
        private string _uDiskPlayName;

        /// <summary>
        /// The fields are set before the modal window opens and cleared after it closes, so the
        /// confirm command, which runs while the window is open, sees the right schedule.
        /// </summary>
        private void UDiskPlay(string uuid, string name)
        {
            _uDiskPlayUuid = uuid;
            _uDiskPlayName = name;
            // 获取设备密码
            var devicePassword = GetPlayPassword();

            // The window starts in the last export folder and is prefilled with the device's
            // password, or an empty string when there is none.
            var window = new UDiskPlayWindow
            {
                WindowTitle = ResourceDictionaryManager.GetResource("Program_UDiskPlay"),
                ConfirmCommand = UDiskPlayConfirmCommand,
                SelectedPath = GetLastExportPath(),  // 从上次导出目录开始
                PlayPassword = devicePassword  // 使用已设置的设备密码
            };
            window.ShowDialog();
            _uDiskPlayUuid = null;
            _uDiskPlayName = null;
        }

        /// <summary>
        /// Returns an empty string when no device is selected or the device has no password.
        /// </summary>
        private string GetPlayPassword()
        {
            if (DeviceModel == null || DeviceModel.Password == null) return string.Empty;
            return DeviceModel.Password;
        }

        /// <summary>
        /// U盘播放弹框 确定
        /// </summary>
        public ICommand UDiskPlayConfirmCommand
        {
            get
            {
                // A new command is built on every get. An empty password keeps the window open
                // with a prompt, and the export then uses the schedule UDiskPlay was opened for.
                return new DelegateCommand<object>(
                    res =>
                    {
                        // The command acts only when its parameter is the window itself. All
                        // settings are read from the window before it is closed.
                        if (res is UDiskPlayWindow win)
                        {
                            var playMode = win.PlayMode;
                            var copyMode = win.CopyMode;
                            var password = win.PlayPassword;
                            var selectedPath = win.SelectedPath;

                            // 验证播放密码不能为空
                            if (string.IsNullOrEmpty(password))
                            {
                                ResultBox.Instance.ShowResult(
                                    ResourceDictionaryManager.GetResource("UDiskPlay_PleaseInputDevicePwd"),
                                    ResultType.Fail);
                                return;
                            }

                            // The arguments are evaluated here, while the fields still hold the
                            // schedule UDiskPlay opened. If they are null, the current selection
                            // is used instead.
                            win.Close();
                            UDiskExportScheduleData(_uDiskPlayUuid ?? SelectedSchedule?.Uuid, selectedPath, playMode, copyMode, password,
                                _uDiskPlayName ?? SelectedSchedule?.Name);
                        }
                    }, (arg) => true);
            }
        }

        /// <summary>
        /// 导出排期(参数加密)
        /// </summary>
        /// <param name="uuid">排期UUID</param>
        /// <param name="selectedPath">导出路径</param>
        /// <param name="playmode">即插即播</param>
        /// <param name="copymode">拷贝播放</param>
        /// <param name="password">播放密码</param>
        /// <param name="scheduleName">排期名称</param>
        private void UDiskExportScheduleData(string uuid, string selectedPath, bool playmode, bool copymode, string password, string scheduleName)
        {
            var scheduleData = NormalSingleton<ScheduleListService>.Instance.GetScheduleDataByUuid(uuid); //获取排期
            if (scheduleData == null)
                return;

            var progressWindow = new ProgressWindow
            {
                WindowTitle = ResourceDictionaryManager.GetResource("Program_EditExport"), //程序编辑导出
                StaticText = ResourceDictionaryManager.GetResource("Program_Export_Running"), //正在导出
                IsCancelButtonVisible = true
            };
            var cts = new CancellationTokenSource();

            //选择取消后的回调
            progressWindow.CancelCommand = new RelayCommand(cancelRes =>
            {
                var dialog = new DialogWindow(true);
                if (dialog.DataContext is DialogBoxViewModel d)
                {
                    d.SetDialogType(DialogType.SaveDialog, "");
                    d.Content = string.Format(
                        ResourceDictionaryManager.GetResource("Schedule_Export_CancelConfirmTip"),
                        scheduleData.Name);
                    // Confirming only cancels the token. The window is closed later by the
                    // completion callback.
                    d.ConfirmCallback = () => { cts.Cancel(); };
                    dialog.ShowDialog();
                }
            });

            Action<ProgressStatus, int, string> updateProgress = (taskStatus, progress, errorMsg) =>
            {
                //更新进度
                progressWindow.Dispatcher.Invoke(() =>
                {
                    switch (taskStatus)
                    {
                        case ProgressStatus.Fail:
                            if (!string.IsNullOrEmpty(errorMsg))
                            {
                                ResultBox.Instance.ShowResult(errorMsg, ResultType.Fail);
                            }
                            else
                            {
                                ResultBox.Instance.ShowResult(
                                    ResourceDictionaryManager.GetResource("Program_Export_Failed"), ResultType.Fail);
                            }

                            break;

                        default:
                            var overallProgress = ImportExportShared.CalculateOverallProgress(taskStatus, progress);
                            progressWindow.ProgressValue = (int)overallProgress;
                            break;
                    }
                });
            };

            TaskAsyncHelper.RunWithParam(param =>
            {
                // param is the updateProgress delegate passed as the second argument of
                // RunWithParam.
                var success = ScheduleExportBLL.ExportSchedule(scheduleData, DeviceModel, selectedPath, true,
                    updateProgress: param, cancellationToken: cts.Token);
                if (success)
                {
                    // command.json is located in the folder that ImportExportShared.GetExportPath
                    // derives from the picked path.
                    string filePath = Path.Combine(ImportExportShared.GetExportPath(selectedPath), "command.json");
                    ScheduleExportBLL.SetUDiskPlayCommandFile(filePath, playmode, copymode, password);
                }

                return success;
            }, updateProgress, result =>
            {
                progressWindow.Close();
                // The tracked operator value prefers play mode over copy mode, and is empty when
                // neither is set.
                var operatorValue = string.Empty;
                if (playmode)
                    operatorValue = "即插即播";
                else if (copymode)
                    operatorValue = "拷贝播放";

                // A failure is tracked here, but its message was already shown by the progress
                // callback, so only success shows a result box.
                TrackScheduleOperation(SuperProgramOperationType.ExportUDisk, scheduleName, result, result ? "" : "U盘播放失败", operatorValue);
                if (result)
                {
                    ResultBox.Instance.ShowResult(
                        ResourceDictionaryManager.GetResource("Program_Export_SuccessTip"),
                        ResultType.Success);
                }
            }, false, cancellationTokenSource: cts);

            progressWindow.ShowDialog();
        }

        /// <summary>
        /// 删除命令
        /// </summary>
        public ICommand DeleteCommand
        {
            get
            {
                // A new command is built on every get. It requires a selection and then deletes
                // every selected row.
                return new DelegateCommand<object>(res =>
                {
                    if (SelectedSchedule == null) return;
                    DeleteSelectedProgramModels();
                }, (arg) => true);
            }
        }

        /// <summary>
        /// 删除选中的排期
        /// </summary>
        private void DeleteSelectedProgramModels()
        {
            // Selected rows are taken from the full list, so rows hidden by the resolution filter
            // are included. A confirmation is shown only when CheckScheduleIsNull is false for at
            // least one of them, and a single row gets text that names it.
            var list = _allScheduleModel.Where(x => x.IsSelected).ToList();
            if (list.Count == 0)
            {
                return;
            }

            if (list.Exists(r => !NormalSingleton<ScheduleListService>.Instance.CheckScheduleIsNull(r.Uuid)))
            {
                var dialog = new DialogWindow(true);
                if (dialog.DataContext is DialogBoxViewModel d)
                {
                    d.SetDialogType(DialogType.DeleteDialog, "");
                    d.Content = ResourceDictionaryManager.GetResource("Schedule_DeleteTip3");
                    if (list.Count == 1)
                    {
                        d.Content = string.Format(ResourceDictionaryManager.GetResource("Schedule_DeleteTip1") ?? "",
                            "\"" + list[0].Name + "\"");
                    }

                    d.ContentTip = ResourceDictionaryManager.GetResource("Schedule_DeleteTip2");
                    d.TipsVisibility = Visibility.Visible;
                    d.ConfirmCallback = () => { DeleteNoCheck(list); };
                    dialog.ShowDialog();
                }
            }
            else
            {
                DeleteNoCheck(list);
            }
        }

        /// <summary>
        /// 不再确认，直接删除
        /// </summary>
        private void DeleteNoCheck(List<ScheduleModel> items)
        {
            // Failures do not stop the loop: each failed delete shows its own failure message. The
            // success message appears only if every delete succeeded. Each successful delete
            // removes the row and refilters.
            var allDeleted = true;
            foreach (var item in items)
            {
                if (!NormalSingleton<ScheduleListService>.Instance.DeleteScheduleData(item.Uuid))
                {
                    allDeleted = false;
                    ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Common_DeleteFailed"),
                        ResultType.Fail);
                    continue;
                }

                PostDeletionProcessingOfSchedules(item.Uuid);
                FilterSchedules();
            }

            if (!allDeleted) return;
            ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Common_DeleteSuccess"),
                ResultType.Success);
        }

        /// <summary>
        /// 删除排期
        /// </summary>
        public void DeleteScheduleData(string uuid, string name)
        {
            // Deletes, tracks the result, and on success removes the row, refilters and shows
            // success. It runs immediately when CheckScheduleIsNull is true for the uuid, and
            // otherwise only after the user confirms the dialog.
            void DeleteAndTrack()
            {
                var isDeleteSuccess = NormalSingleton<ScheduleListService>.Instance.DeleteScheduleData(uuid);
                var terminalType = OperationTypeConverter.ToTerminalTypeString(TerminalType.Windows);
                TrackingPointManager.Instance.TryTrackSuperProgram(SuperProgramOperationType.DeleteSchedule,
                    () => TrackingPointBuilder.BuildDeleteScheduleProperties(terminalType, DeviceModel?.Sn ?? "", name,
                        isDeleteSuccess, isDeleteSuccess ? "" : "删除排期失败", ""));
                if (isDeleteSuccess)
                {
                    PostDeletionProcessingOfSchedules(uuid);
                    FilterSchedules();
                    ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Common_DeleteSuccess"),
                        ResultType.Success);
                    return;
                }

                ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Common_DeleteFailed"),
                    ResultType.Fail);
            }

            if (NormalSingleton<ScheduleListService>.Instance.CheckScheduleIsNull(uuid))
            {
                DeleteAndTrack();
                return;
            }

            var dialog = new DialogWindow(true);
            if (dialog.DataContext is DialogBoxViewModel d)
            {
                d.SetDialogType(DialogType.DeleteDialog, "");
                d.Content = string.Format(ResourceDictionaryManager.GetResource("Schedule_DeleteTip1") ?? "",
                    "\"" + name + "\"");
                d.ContentTip = ResourceDictionaryManager.GetResource("Schedule_DeleteTip2");
                d.TipsVisibility = Visibility.Visible;
                d.ConfirmCallback = DeleteAndTrack;
                dialog.ShowDialog();
            }
        }

        /// <summary>
        /// 批量删除选中的排期
        /// </summary>
        public void DeleteSchedules()
        {
            if (ScheduleLists == null || ScheduleLists.Count == 0)
            {
                return;
            }

            var selectedSchedules = ScheduleLists.Where(r => r.IsSelected).ToList();
            if (selectedSchedules.Count == 0)
            {
                return;
            }

            // Uuids are captured before the dialog opens, so the rows deleted are exactly the ones
            // selected when the user confirmed.
            var uuids = selectedSchedules.Select(r => r.Uuid).ToList();
            var dialog = new DialogWindow(true);
            if (dialog.DataContext is DialogBoxViewModel d)
            {
                d.SetDialogType(DialogType.DeleteDialog, "");
                d.Content = ResourceDictionaryManager.GetResource("Program_DeleteTip3");
                d.ContentTip = ResourceDictionaryManager.GetResource("Program_DeleteTip2");
                d.TipsVisibility = Visibility.Visible;
                d.ConfirmCallback = () =>
                {
                    foreach (var uuid in uuids)
                    {
                        // A uuid whose delete fails is skipped silently and its row stays in the
                        // list.
                        if (NormalSingleton<ScheduleListService>.Instance.DeleteScheduleData(uuid))
                        {
                            PostDeletionProcessingOfSchedules(uuid);
                        }
                    }

                    // The subsets are rebuilt once after the loop. A new row is selected only if
                    // nothing is selected or the selected schedule is gone from the full list.
                    FilterSchedules();
                    RefreshInterfaceDisplay(SelectedSchedule == null ||
                                            !_allScheduleModel.Exists(x => x.Uuid == SelectedSchedule?.Uuid));
                    // The no-results flag turns on when no visible row remains. Unlike
                    // SearchTextChanged, it does not check the search text.
                    IsShowSearchNoneText = ScheduleLists?.Count(x => x.Visibility == Visibility.Visible) == 0;
                    ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Common_DeleteSuccess"),
                        ResultType.Success);
                };
                dialog.ShowDialog();
            }
        }

        /// <summary>
        /// 检查排期是否在多选项中
        /// </summary>
        public bool CheckIsMultiSelected(string uuid)
        {
            // Returns true only when the uuid belongs to a row that is selected in the visible
            // list.
            if (ScheduleLists == null || ScheduleLists.Count == 0)
            {
                return false;
            }

            var selectedSchedules = ScheduleLists.Where(r => r.IsSelected).ToList();
            if (selectedSchedules.Count == 0)
            {
                return false;
            }

            return selectedSchedules.Exists(r => r.Uuid == uuid);
        }

        /// <summary>
        /// 删除排期后的界面处理
        /// </summary>
        private void PostDeletionProcessingOfSchedules(string uuid)
        {
            // Removes the row from the visible and full lists but not from the subsets, so callers
            // run FilterSchedules afterwards. If the deleted row was selected, or nothing was
            // selected, RefreshInterfaceDisplay picks the first remaining row or shows the empty
            // state.
            ScheduleLists?.Remove(ScheduleLists.FirstOrDefault(x => x.Uuid == uuid));
            _allScheduleModel.RemoveAll(x => x.Uuid == uuid);
            RefreshInterfaceDisplay(SelectedSchedule == null || SelectedSchedule.Uuid == uuid);
        }

        private ICommand _loadedCommand;
        /// <summary>
        /// 加载命令
        /// </summary>
        public ICommand LoadedCommand
        {
            get
            {
                // Created on first use and cached.
                return _loadedCommand ?? (_loadedCommand =
                    new DelegateCommand<object>(Loaded, (arg) => true));
            }
        }

        /// <summary>
        /// 加载排期列表并刷新编辑页
        /// </summary>
        public void Loaded(object obj)
        {
            // After the full reload, the edit page receives fresh data for whatever row is
            // selected, even if the selection setter did not run during the reload.
            LoadScheduleListFromDB();
            if (SelectedSchedule == null) return;
            LoadEditPageAction?.Invoke(NormalSingleton<ScheduleListService>.Instance.GetScheduleDataByUuid(SelectedSchedule.Uuid));
        }

        private ICommand _addScheduleDataCommand;
        /// <summary>
        /// 添加排期命令
        /// </summary>
        public ICommand AddScheduleDataCommand
        {
            get
            {
                return _addScheduleDataCommand ?? (_addScheduleDataCommand =
                    new DelegateCommand<object>(AddScheduleData, (arg) => true));
            }
        }

        /// <summary>
        /// 添加排期
        /// </summary>
        public void AddScheduleData(object obj)
        {
            // The add button is disabled and re-enabled on the UI thread about one second later by
            // a background task, whether or not the add succeeds.
            AddButtonIsEnable = false;
            Task.Run(() =>
            {
                System.Threading.Thread.Sleep(TimeSpan.FromSeconds(1));
                TaskAsyncHelper.ToUiDispatcher(() =>
                {
                    AddButtonIsEnable = true;
                });
            });

            // Without a selected device there is no size to create a schedule with, so the add
            // fails with a message.
            if (_device == null)
            {
                ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("CloudServer_AddFail"),
                    ResultType.Fail);
                return;
            }

            // The new default schedule takes the device's width and height, and its row is built
            // with those values cast to int.
            if (NormalSingleton<ScheduleListService>.Instance.CreateDefaultScheduleData(_device.Width, _device.Height,
                    out var scheduleData))
            {
                var terminalType = OperationTypeConverter.ToTerminalTypeString(TerminalType.Windows);
                TrackingPointManager.Instance.TryTrackSuperProgram(SuperProgramOperationType.CreateSchedule,
                    () => TrackingPointBuilder.BuildNewScheduleProperties(
                        terminalType: terminalType,
                        sn: DeviceModel?.Sn ?? "",
                        scheduleName: scheduleData.Name,
                        success: true,
                        reason: ""));

                var scheduleModel = new ScheduleModel(
                    scheduleData.Uuid,
                    scheduleData.Name,
                    (int)scheduleData.Width,
                    (int)scheduleData.Height,
                    scheduleData.DesktopCreateTime,
                    scheduleData.DesktopUpdateTime)
                {
                    DesktopUpdateTime = scheduleData.DesktopUpdateTime,
                    RightButtonAction = RightButton,
                    RenameSaveAction = RenameScheduleName
                };
                // This comparison uses the uncast sizes of the schedule data against the device.
                scheduleModel.IsOther = scheduleData.Width != _device.Width ||
                                               scheduleData.Height != _device.Height;
                // The new row opens in inline edit mode with its generated name recorded, so a
                // rejected rename falls back to that name.
                scheduleModel.IsEdit = true;
                _renamePlayListName = scheduleModel.Name;
                _renameProgramModel = scheduleModel;

                // The row is inserted at the top of both lists and the subsets are rebuilt.
                // ClearSearch then runs SearchTextChanged, and RefreshInterfaceDisplay with no
                // uuid selects ScheduleLists[0], which is the new row, with tracking suppressed.
                ScheduleLists?.Insert(0, scheduleModel);
                _allScheduleModel.Insert(0, scheduleModel);
                FilterSchedules();
                ClearSearch();
                IsShowCurrentSchedule = true;

                RefreshInterfaceDisplay();
            }
            else
            {
                var terminalType = OperationTypeConverter.ToTerminalTypeString(TerminalType.Windows);
                // The failure is tracked under a name made from the "Schedule_New" resource plus a
                // 14-digit local timestamp, because no schedule data was created.
                var scheduleName = ResourceDictionaryManager.GetResource("Schedule_New") + DateTime.Now.ToString("yyyyMMddHHmmss");
                TrackingPointManager.Instance.TryTrackSuperProgram(SuperProgramOperationType.CreateSchedule,
                    () => TrackingPointBuilder.BuildNewScheduleProperties(
                        terminalType: terminalType,
                        sn: DeviceModel?.Sn ?? "",
                        scheduleName: scheduleName,
                        success: false,
                        reason: "创建排期失败"));
                ResultBox.Instance.ShowResult(
                    ResourceDictionaryManager.GetResource("CloudServer_AddFail"),
                    ResultType.Fail);
            }
        }

        /// <summary>
        /// 选中排期改变事件
        /// </summary>
        /// <param name="scheduleModel"></param>
        public void SelectedScheduleModel(ScheduleModel scheduleModel)
        {
            // A null model is ignored. Otherwise, only rows with a matching uuid stay selected in
            // both lists.
            if (scheduleModel != null)
            {
                if (ScheduleLists != null)
                {
                    foreach (var sModel in ScheduleLists)
                    {
                        sModel.IsSelected = sModel.Uuid == scheduleModel.Uuid;
                    }
                }

                foreach (var sModel in _allScheduleModel)
                {
                    sModel.IsSelected = sModel.Uuid == scheduleModel.Uuid;
                }
            }
        }

        /// <summary>
        /// 从数据库里查询在离线排期列表
        /// </summary>
        protected void LoadScheduleListFromDB()
        {
            // The previous selection is captured first: the current row, or failing that the
            // device's remembered uuid. The lists are then replaced. The search text is reset
            // through its field, and IsAll is forced on, which rebuilds ScheduleLists only if
            // IsAll was off. Finally the captured uuid is selected again.
            var scheduleDatas = NormalSingleton<ScheduleListService>.Instance.GetScheduleDatas();

            var oldSelectedScheduleUuid = SelectedSchedule?.Uuid ?? GetRememberedSelectionUuid(_device?.Sn);
            ScheduleLists = ScheduleModelsByDB(scheduleDatas);
            // The full list is a separate List holding the same row objects as the new visible
            // collection.
            _allScheduleModel = new List<ScheduleModel>(ScheduleLists.ToArray());
            FilterSchedules();
            _lastLoadedScheduleListSn = _device?.Sn;
            // The backing field is written directly so SearchTextChanged does not run before the
            // toggles are reset. The notification still clears the search box.
            _searchText = "";
            RaisePropertyChanged(nameof(SearchText));
            IsAll = true;
            RefreshInterfaceDisplay(oldSelectedScheduleUuid: oldSelectedScheduleUuid);
        }

        /// <summary>
        /// Items that are not devices are ignored. A device change is counted only when both
        /// serials are non-empty and differ, so the first selection after start is not a change.
        /// The same device with a loaded list restores the selection. A different device with rows
        /// re-flags resolution. Everything else runs the reload action.
        /// </summary>
        protected override void OnTreeItemSelectChanged(TreeItemModel model)
        {
            if (model is not TreeDeviceItemModel treeModel)
            {
                return;
            }

            var previousSn = _device?.Sn;
            var newSn = treeModel.DeviceModel?.Sn;
            var isDeviceChanged = !string.IsNullOrEmpty(previousSn)
                                  && !string.IsNullOrEmpty(newSn)
                                  && !string.Equals(previousSn, newSn, StringComparison.Ordinal);

            // Persist selection for the departing device BEFORE _device changes.
            // Left-panel SelectedSchedule is single-instance and would otherwise leak across devices.
            SaveSelectionForDevice(previousSn);

            _device = treeModel.DeviceModel;
            // The device import button shows only when the nested ProgramImport flag is true. A
            // null anywhere along the chain hides it.
            DeviceImportBtnVisibility = _device?.SFConfig?.ConfigInfo?.PlayManager?.ProgramImport == true ? Visibility.Visible : Visibility.Collapsed;

            // Reselecting the same device skips the database, but the remembered selection is
            // restored and the edit page refreshed, because the setter may not fire for an
            // unchanged row.
            if (!isDeviceChanged && ShouldSkipScheduleListReloadForCurrentDevice())
            {
                TryRestoreSelectionForCurrentDevice();
                EnsureEditPageForCurrentSelection();
                return;
            }

            // GetScheduleDatas takes no device argument, so the loaded rows are valid for the new
            // device and only their IsOther flags need recomputing.
            if (isDeviceChanged && _allScheduleModel.Count > 0)
            {
                RefreshResolutionForCurrentDevice();
                EnsureEditPageForCurrentSelection();
                return;
            }

            // Reached, for example, on the first device selection: previousSn is empty and
            // _lastLoadedScheduleListSn is null, so a full load runs.
            _onTreeItemSelectChangedAction?.Invoke();
        }

        // Takes an explicit sn rather than relying on _device, so it can run before _device is swapped.
        private void SaveSelectionForDevice(string sn)
        {
            // Same rule as SaveSelectionForCurrentDevice: no serial or no selection leaves the
            // remembered entry untouched.
            if (string.IsNullOrEmpty(sn) || SelectedSchedule == null)
            {
                return;
            }

            _selectedScheduleUuidByDeviceSn[sn] = SelectedSchedule.Uuid;
        }

        /// <summary>
        /// 刷新界面显示，按需更新选中的排期
        /// </summary>
        protected void RefreshInterfaceDisplay(bool isSelected = true, string oldSelectedScheduleUuid = null)
        {
            if (isSelected)
            {
                if (ScheduleLists?.Count > 0)
                {
                    IsShowScheduleNone = false;
                    _suppressScheduleEditTracking = true;
                    try
                    {
                        // A blank uuid selects the first row. A non-blank uuid that is not in the
                        // visible list makes FirstOrDefault return null, which clears the
                        // selection instead.
                        if (string.IsNullOrWhiteSpace(oldSelectedScheduleUuid))
                        {
                            SelectedSchedule = ScheduleLists[0];
                        }
                        else
                        {
                            // 重新选中之前点的内容
                            SelectedSchedule = ScheduleLists.FirstOrDefault(x => x.Uuid == oldSelectedScheduleUuid);
                        }
                    }
                    finally
                    {
                        _suppressScheduleEditTracking = false;
                    }
                }
                else if (_allScheduleModel.Count == 0)
                {
                    LoadEditPageAction?.Invoke(null);
                    IsShowScheduleNone = true;
                }
                else
                {
                    IsShowSearchNoneText = true;
                }
            }
        }

        /// <summary>
        /// 重命名或复制排期弹窗
        /// </summary>
        /// <param name="isRename"></param>
        /// <param name="uuid"></param>
        /// <param name="scheduleName"></param>
        private void ShowRenameOrCopyWin(bool isRename = true, string uuid = "", string scheduleName = "")
        {
            // The prompt is owned by and sized to the main window. Its validator checks the typed
            // name against the full list, and on Confirm the text is passed to
            // ShowRenameOrCopyWinConfirm. The only call in this class uses copy mode.
            var renameWin = new GeneralPromptBox
            {
                Owner = Application.Current.MainWindow,
                ResizeMode = ResizeMode.CanResize,
                Width = Application.Current.MainWindow.ActualWidth,
                Height = Application.Current.MainWindow.ActualHeight,
            };
            if (renameWin.DataContext is GeneralPromptBoxViewModel viewModel)
            {
                // One result object is reused for every validation call, and only its pass flag
                // changes.
                var verificationResult = new CustomVerificationResult()
                {
                    ReminderInformation = ResourceDictionaryManager.GetResource("Program_NameExists"),
                };
                if (isRename)
                {
                    viewModel.Title = ResourceDictionaryManager.GetResource("Text_Device_Rename");
                    viewModel.TextBoxText = scheduleName;
                    viewModel.TextBoxCustomVerification = res =>
                    {
                        // In rename mode, keeping the original name does not count as a duplicate.
                        verificationResult.IsVerificationPassed = !ScheduleNameIsExist(res, scheduleName);
                        return verificationResult;
                    };
                }
                else
                {
                    viewModel.Title = ResourceDictionaryManager.GetResource("Common_Copy_Text");
                    viewModel.SecondTitle = ResourceDictionaryManager.GetResource("Scheduling_Name");
                    viewModel.SecondHeadVisibility = true;
                    // Prefilled with the next free numbered copy name, so accepting it as offered
                    // normally passes validation.
                    viewModel.TextBoxText = CreateCopyScheduleDataName(scheduleName);
                    viewModel.TextBoxCustomVerification = res =>
                    {
                        verificationResult.IsVerificationPassed = !ScheduleNameIsExist(res);
                        return verificationResult;
                    };
                }

                viewModel.CallBack = res =>
                {
                    if (res == GeneralPromptBoxResultType.Confirm)
                    {
                        ShowRenameOrCopyWinConfirm(uuid, viewModel.TextBoxText, isRename);
                    }
                };
            }

            renameWin.ShowDialog();
        }

        /// <summary>
        /// 判断是否存在重的
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        private bool ScheduleNameIsExist(string name, string rename = "")
        {
            // Exact, case-sensitive match against every loaded row. For example, renaming "A"
            // while keeping "A" passes because it equals the original.
            return _allScheduleModel.Any(x => x.Name == name) && name != rename;
        }

        /// <summary>
        /// 显示重命名和复制弹窗确定后，执行
        /// </summary>
        /// <param name="uuid"></param>
        /// <param name="newName"></param>
        /// <param name="isRename"></param>
        private void ShowRenameOrCopyWinConfirm(string uuid, string newName, bool isRename = true)
        {
            // An empty uuid or a false result shows the rename-failed text. This includes a failed
            // copy, whose own failure path shows no message.
            if (!string.IsNullOrEmpty(uuid) && RenameOrCopyScheduleData(uuid, newName, isRename))
            {
                return;
            }

            ResultBox.Instance.ShowResult(
                ResourceDictionaryManager.GetResource("Device_RenameFailed"),
                ResultType.Fail);
        }

        /// <summary>
        /// 重命名或复制排期数据
        /// </summary>
        /// <param name="uuid"></param>
        /// <param name="newName"></param>
        /// <param name="isRename"></param>
        private bool RenameOrCopyScheduleData(string uuid, string newName, bool isRename)
        {
            // The row is looked up in the visible list and its data fetched again. The new name is
            // set on that data before branching, so for a copy it becomes the copy's name.
            ScheduleModel scheduleModel = ScheduleLists?.FirstOrDefault(x => x.Uuid == uuid);
            if (scheduleModel != null && !string.IsNullOrEmpty(newName))
            {
                var sData = NormalSingleton<ScheduleListService>.Instance.GetScheduleDataByUuid(scheduleModel.Uuid);
                if (sData != null)
                {
                    sData.Name = newName;
                    if (isRename)
                    {
                        return RenameScheduleData(sData, scheduleModel, newName);
                    }
                    else
                    {
                        return CopyPlayListData(sData, scheduleModel);
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// 重命名排期名称
        /// </summary>
        /// <param name="scheduleData"></param>
        /// <param name="scheduleModel"></param>
        /// <param name="newName"></param>
        private bool RenameScheduleData(ScheduleData scheduleData, ScheduleModel scheduleModel, string newName)
        {
            // After a successful update, the row's name changes in place. If an active search no
            // longer matches the new name or size, the row is removed from ScheduleLists but stays
            // in the full list.
            if (NormalSingleton<ScheduleListService>.Instance.UpdateScheduleData(scheduleData))
            {
                scheduleModel.Name = newName;
                // 如果当前正在搜索 可能被搜没了
                if (!string.IsNullOrWhiteSpace(SearchText) &&
                    !scheduleModel.Name.Contains(SearchText, StringComparison.CurrentCultureIgnoreCase) &&
                    !$"{scheduleModel.Width}*{scheduleModel.Height}".Contains(SearchText))
                {
                    ScheduleLists?.Remove(scheduleModel);
                }
                TrackScheduleOperation(SuperProgramOperationType.RenameSuccess, newName, true);
                ResultBox.Instance.ShowResult(
                    ResourceDictionaryManager.GetResource("Device_RenameSuccess"),
                    ResultType.Success);
                return true;
            }


            TrackScheduleOperation(SuperProgramOperationType.RenameSuccess, newName, false, "重命名排期失败");

            ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Device_RenameFailed"),
                ResultType.Fail);

            return false;
        }

        /// <summary>
        /// CopyScheduleData takes the data by ref, and the copy's uuid is read from it afterwards
        /// to fetch the stored copy. The new row takes width, height, duration and IsOther from the
        /// source row, is inserted at the top, and is selected with tracking suppressed.
        /// </summary>
        private bool CopyPlayListData(ScheduleData scheduleData, ScheduleModel playlist)
        {
            if (NormalSingleton<ScheduleListService>.Instance.CopyScheduleData(ref scheduleData))
            {
                var data = NormalSingleton<ScheduleListService>.Instance.GetScheduleDataByUuid(scheduleData.Uuid);
                if (data != null)
                {
                    var scheduleModel = new ScheduleModel(
                        data.Uuid,
                        data.Name,
                        playlist.Width,
                        playlist.Height,
                        data.DesktopCreateTime,
                        data.DesktopUpdateTime)
                    {
                        TotalDuration = playlist.TotalDuration,
                        DesktopUpdateTime = data.DesktopUpdateTime,
                        RightButtonAction = RightButton,
                        RenameSaveAction = RenameScheduleName,
                    };
                    scheduleModel.IsOther = playlist.IsOther;

                    ScheduleLists?.Insert(0, scheduleModel);
                    _allScheduleModel.Insert(0, scheduleModel);
                    FilterSchedules();
                    // The search is cleared silently so SearchTextChanged's reselection cannot
                    // override the selection of the new copy made next.
                    ClearSearchSilently();
                    IsShowScheduleNone = false;
                    _suppressScheduleEditTracking = true;
                    try
                    {
                        SelectedSchedule = scheduleModel;
                    }
                    finally
                    {
                        _suppressScheduleEditTracking = false;
                    }

                    TrackScheduleOperation(SuperProgramOperationType.CopySchedule, data.Name, true);
                    // Posting at ApplicationIdle shows the success message only after pending UI
                    // work from the insert and the selection has run.
                    UiDispatcherHelper.Post(() =>
                    {
                        ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Device_RenameSuccess"), ResultType.Success);
                    }, DispatcherPriority.ApplicationIdle);

                    return true;
                }
            }

            // The failure is tracked under the source row's name. ShowRenameOrCopyWinConfirm shows
            // the failure message.
            TrackScheduleOperation(SuperProgramOperationType.CopySchedule, playlist.Name, false, "复制排期失败");
            return false;
        }

        /// <summary>
        /// 获取一个副本的名字 ScheduleName_复制_1
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        private string CreateCopyScheduleDataName(string name)
        {
            if (ScheduleLists != null)
            {
                name = name + "_" + ResourceDictionaryManager.GetResource("Program_DuplicateText");
                var nums = new List<int>();
                foreach (var playlistModel in _allScheduleModel)
                {
                    var findNamePrefix = GetSuffixAfterPrefix(playlistModel.Name, name);
                    int resultNum;
                    if (int.TryParse(findNamePrefix, out resultNum))
                    {
                        if (resultNum > 0)
                        {
                            nums.Add(resultNum);
                        }
                    }
                }

                if (nums.Count > 0)
                {
                    name += (nums.Max() + 1);
                }
                else
                {
                    name += 1;
                }
            }

            return name;
        }

        /// <summary>
        /// The properties are built lazily in a callback. Serial and model id fall back to empty
        /// when no device is selected, and value carries extras such as the USB-drive play mode.
        /// </summary>
        private void TrackScheduleOperation(SuperProgramOperationType operationType, string programName, bool success,
            string reason = "", string value = "")
        {
            var terminalType = OperationTypeConverter.ToTerminalTypeString(TerminalType.Windows);
            TrackingPointManager.Instance.TryTrackSuperProgram(operationType,
                () => TrackingPointBuilder.BuildSuperProgramProperties(
                    operation: operationType,
                    terminalType: terminalType,
                    sn: DeviceModel?.Sn ?? "",
                    programName: programName,
                    success: success,
                    reason: reason,
                    deviceId: DeviceModel?.ModelId.ToString() ?? "",
                    value: value));
        }

        /// <summary>
        /// 将通过数据库查询到的排期集合转换为界面要用的模型
        /// </summary>
        /// <param name="scheduleDatas"></param>
        /// <returns></returns>
        protected ObservableCollection<ScheduleModel> ScheduleModelsByDB(List<ScheduleData> scheduleDatas)
        {
            // Returns an empty collection when there is no data or no device, because IsOther
            // cannot be computed without a device.
            if (scheduleDatas != null && scheduleDatas.Count > 0 && _device != null)
            {
                var list = new ObservableCollection<ScheduleModel>();
                foreach (var scheduleData in scheduleDatas)
                {
                    var temp = new ScheduleModel(
                        scheduleData.Uuid,
                        scheduleData.Name,
                        scheduleData.Width,
                        scheduleData.Height,
                        scheduleData.DesktopCreateTime,
                        scheduleData.DesktopUpdateTime)
                    {
                        IsOther = scheduleData.Width != DeviceModel?.Width ||
                                            scheduleData.Height != DeviceModel?.Height,
                        RightButtonAction = RightButton,
                        RenameSaveAction = RenameScheduleName,
                        DesktopCreateTime = scheduleData.DesktopCreateTime,
                        DesktopUpdateTime = scheduleData.DesktopUpdateTime,
                        Size = scheduleData.FileSize
                    };
                    list.Add(temp);
                }

                // Rows are ordered by DesktopUpdateTime, newest first, so the first row and new
                // inserts appear at the top.
                var temp12 = list?.OrderByDescending(x => x.DesktopUpdateTime);
                if (temp12 != null) return new ObservableCollection<ScheduleModel>(temp12);
            }

            return new ObservableCollection<ScheduleModel>();
        }

        /// <summary>
        /// The prefix is regex-escaped so characters such as "." or "+" in a name match literally.
        /// It returns the rest of the input after the prefix, for example "12" for input
        /// "Show_Copy12" and prefix "Show_Copy", or an empty string when there is no match. A
        /// timeout or a null input is logged and also returns an empty string.
        /// </summary>
        public static string GetSuffixAfterPrefix(string input, string prefix)
        {
            string pattern = $"^{System.Text.RegularExpressions.Regex.Escape(prefix)}(.*)";
            try
            {
                var match = System.Text.RegularExpressions.Regex.Match(input, pattern,
                    System.Text.RegularExpressions.RegexOptions.None, TimeSpan.FromSeconds(1));
                if (match.Success && match.Groups.Count > 1)
                {
                    return match.Groups[1].Value;
                }
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.Schedule, "GetSuffixAfterPrefix Exception", ex);
            }

            return string.Empty;
        }

        /// <summary>
        /// Goes through the setter, so SearchTextChanged runs with its visibility, reselection and
        /// empty-state side effects.
        /// </summary>
        private void ClearSearch()
        {
            SearchText = string.Empty;
        }

        /// <summary>
        /// Clears the search without SearchTextChanged's reselection. It notifies the binding,
        /// makes every row of the active subset visible, and hides the no-results text.
        /// </summary>
        private void ClearSearchSilently()
        {
            _searchText = string.Empty;
            RaisePropertyChanged(nameof(SearchText));
            foreach (var schedule in GetFilterSchedules())
            {
                schedule.Visibility = Visibility.Visible;
            }

            IsShowSearchNoneText = false;
        }
    }
}
