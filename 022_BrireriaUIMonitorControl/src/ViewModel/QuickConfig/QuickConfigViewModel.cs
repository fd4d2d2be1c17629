/*
 * Backs up one device's settings to a folder the user picks, and restores a chosen subset of
 * settings from a backup file onto that device. Export asks the shared QuickConfigService for a
 * temporary file and moves it into the folder. Import first parses the file into ImportableItem
 * rows for a preview (CurrentView 1), then imports the selected keys one by one and fills a result
 * row per key (view 2), then shows results (view 3), where failed rows can be retried. Flags such
 * as IsImporting, IsImportCompleted, IsRetrying and CanConfirmImport gate the commands, so their
 * setters re-raise CanExecuteChanged. A static index keyed by device serial lets other pages see
 * and cancel running work, and demo work mode swaps device calls for timed mock successes.
 */
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Base.MessageCenter;
using Config;
using Config.Models;
using Microsoft.Practices.Composite.Presentation.Commands;
using Microsoft.Win32;
using Microsoft.WindowsAPICodePack.Dialogs;
using brireria.Core.Device.Model.Device;
using Brireria.Base.Log;
using Brireria.Base.TrackingPoint.Models.Enums;
using Brireria.Base.Uitls.Models;
using Brireria.Base.Utils.Helper;
using Brireria.Bll.Device.QuickConfig;
using Brireria.Bll.Device.QuickConfig.Handlers;
using Brireria.Bll.Device.QuickConfig.Models;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.View;
using Brireria.UI.Device.ViewModel;
using Brireria.UI.MonitorControl.Helper;
using Brireria.UI.MonitorControl.View;
using Application = System.Windows.Application;

namespace Brireria.UI.MonitorControl.ViewModel.QuickConfig;

/// <summary>
/// One instance serves one device; several instances can exist at once, one per serial, and they
/// share the static index below and the singleton service.
/// </summary>
public class QuickConfigViewModel : ViewModelBase
{
    /// <summary>
    /// Set once in the constructor and never null afterwards, because the constructor throws on
    /// null before anything else runs.
    /// </summary>
    private readonly DeviceModel _device;
    /// <summary>
    /// The process-wide service instance; every view model registers its handlers on it and calls
    /// its export, prepare and import methods.
    /// </summary>
    private readonly QuickConfigService _quickConfigService;

    // 全局任务管理：按设备SN索引活跃ViewModel，用于跨页面/页签切换时的任务检查和释放。
    // 此处使用静态 Dictionary 做跨页面全局索引，确保任何场景都能正确判断任务状态。
    private static readonly object _instanceLock = new();
    /// <summary>
    /// Keyed by DeviceModel.Sn; a later instance built for the same serial overwrites the earlier
    /// entry, so the static checks below see only the newest view model per device.
    /// </summary>
    private static readonly Dictionary<string, QuickConfigViewModel> _instancesByDeviceSn = new();

    /// <summary>
    ///     暴露设备SN供外部比较使用
    /// </summary>
    public string DeviceSN => _device.Sn;

    /// <summary>
    ///     当前是否有活跃任务（导入、导出或外部忙碌）
    /// </summary>
    public bool HasActiveTask => IsImporting || IsReading || !CanExport;

    /// <summary>
    ///     静态方法：检查是否有任何设备正在执行任务
    /// </summary>
    public static bool HasAnyActiveTask()
    {
        // Taken so that enumeration does not overlap with a constructor writing a new entry into
        // the dictionary.
        lock (_instanceLock)
        {
            // Null entries are skipped; with an empty dictionary Any returns false.
            return _instancesByDeviceSn.Values.Any(vm => vm != null && vm.HasActiveTask);
        }
    }

    /// <summary>
    ///     静态方法：取消所有活跃任务
    /// </summary>
    public static void CancelAllActiveTasks()
    {
        // Holds the same lock as registration while looping, so the set of instances cannot change
        // during the loop.
        lock (_instanceLock)
        {
            foreach (var vm in _instancesByDeviceSn.Values)
            {
                // Cancellation only reaches work that runs under this instance's import or export
                // token source; file parsing in ImportFile uses CancellationToken.None and is not
                // affected.
                vm?.CancelActiveTask();
            }
        }
    }

    /// <summary>
    /// Registration, handler setup and command creation all happen here, so a view that gets this
    /// object through DataContext finds it fully usable.
    /// </summary>
    public QuickConfigViewModel(DeviceModel device)
    {
        // Throws before the instance is added to the static index, so an invalid instance is never
        // registered.
        _device = device ?? throw new ArgumentNullException(nameof(device));
        _quickConfigService = QuickConfigService.Instance;

        // 注册到全局索引：构造即注册，任何页面/Tab 懒加载产生的 View 都能通过 DataContext 拿到同一个 VM。
        lock (_instanceLock)
        {
            // The indexer assignment replaces any existing entry for this serial instead of
            // throwing on a duplicate key.
            _instancesByDeviceSn[_device.Sn] = this;
        }

        // The keys registered here are the same strings later used as JsonKey values, for
        // GetHandler("screenTopology") and for the "timeSync" and "cloudServer" checks.
        RegisterHandlers();

        // Removing before adding leaves exactly one subscription of this instance's handler; the
        // event source keeps a reference to this instance for as long as the handler stays
        // subscribed.
        CommonAppConfig.AppLanguageChanged -= OnLanguageChanged;
        CommonAppConfig.AppLanguageChanged += OnLanguageChanged;

        // 初始化命令 - 添加非null的默认CanExecute
        _exportConfigCommand = new DelegateCommand<object>(OnExportConfig, arg => CanExport);
        _importConfigCommand = new DelegateCommand<object>(OnImportConfig, arg => CanImport);
        _selectAllConfigItemsCommand = new DelegateCommand<object>(OnSelectAllConfigItems, arg => true);
        _toggleConfigItemCommand = new DelegateCommand<object>(OnToggleConfigItem, arg => true);
        _confirmImportCommand = new DelegateCommand<object>(OnConfirmImport, arg => true);
        // Cancel is offered only while IsImporting is true, which covers confirm imports, both
        // kinds of retry and the screen topology completion step.
        _cancelImportCommand = new DelegateCommand<object>(OnCancelImport, arg => IsImporting);
        _completeImportCommand = new DelegateCommand<object>(OnCompleteImport, arg => IsImportCompleted);
        // Retry-all needs at least one failed row and no running import or retry; the IsImporting
        // and IsRetrying setters re-raise this command's CanExecuteChanged.
        _retryAllFailedItemsCommand =
            new DelegateCommand<object>(OnRetryAllFailedItems, arg => HasFailedItems && !IsImporting && !IsRetrying);
        // Single retry ignores HasFailedItems; OnRetrySingleFailedItem itself returns early when
        // the row passed in already succeeded.
        _retrySingleFailedItemCommand =
            new DelegateCommand<object>(OnRetrySingleFailedItem, arg => !IsImporting && !IsRetrying);
    }

    /// <summary>
    /// Builds one handler per settings area, each bound to this view model's device.
    /// </summary>
    public void RegisterHandlers()
    {
        _quickConfigService.Register("videoSource", new VideoSourceHandler(_device));
        _quickConfigService.Register("screenState", new ScreenStateHandler(_device));
        _quickConfigService.Register("timeSync", new TimeSyncHandler(_device));
        _quickConfigService.Register("playConfig", new PlayConfigHandler(_device));
        _quickConfigService.Register("network", new NetworkHandler(_device));
        _quickConfigService.Register("cloudServer", new CloudServerHandler(_device));
        _quickConfigService.Register("peripheral", new PeripheralHandler(_device));
        _quickConfigService.Register("powerManagement", new PowerManagementHandler(_device));
        _quickConfigService.Register("screenTopology", new ScreenTopologyHandler(_device));
    }

    /// <summary>
    ///     获取用于 ResultBox Popup 锚定的显示目标。
    ///     优先获取主窗口内容区域，确保提示窗口在主窗口范围内显示。
    ///     如果找不到主窗口，则返回 null（Popup 会默认以屏幕中心显示）。
    /// </summary>
    private UIElement GetPlacementTarget()
    {
        // Any exception while walking windows or the visual tree is swallowed and the method falls
        // through to return null.
        try
        {
            // 遍历所有顶层窗口，查找主窗口
            foreach (Window window in Application.Current.Windows)
            {
                // 尝试在窗口中查找 MonitorHomeView（设备监控页面根视图）
                // 如果找到，返回它作为 Popup 锚定目标
                // 这样提示窗口会在主窗口内容区域正中心显示，覆盖所有页签
                var homeView = FindVisualChild<MonitorHomeView>(window);
                // Windows are checked in Application.Current.Windows order and the first one
                // containing a MonitorHomeView wins.
                if (homeView != null) return homeView;
            }
        }
        catch
        {
            // 忽略获取失败，Popup 会使用默认位置
        }

        return null;
    }

    /// <summary>
    ///     递归查找指定类型的可视化子对象
    /// </summary>
    private static T? FindVisualChild<T>(DependencyObject? depObj) where T : DependencyObject
    {
        // A null root gives null, which also ends the recursion.
        if (depObj == null) return null;

        // Depth-first, pre-order: each child is tested itself and then fully searched before the
        // next sibling, so the first match in that order is returned.
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
        {
            var child = VisualTreeHelper.GetChild(depObj, i);
            // A child that matches is returned without searching inside it.
            if (child is T result) return result;

            // Recursion depth equals the depth of the visual tree below the starting element.
            var descendant = FindVisualChild<T>(child);
            if (descendant != null) return descendant;
        }

        // Reached when no child at any depth is of type T.
        return null;
    }

    #region Properties

    /// <summary>
    /// Starts true so the export button is enabled before any export has run.
    /// </summary>
    private bool _canExport = true; // 设置默认值为true，初始状态下允许导出

    public bool CanExport
    {
        get => _canExport;
        set
        {
            // SetProperty reports a change only when the value differs, so the export command is
            // re-queried only on a real transition.
            if (SetProperty(ref _canExport, value))
            {
                _exportConfigCommand?.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Starts true; OnImportConfig and ImportFile set it false while they run and back to true in
    /// their finally blocks.
    /// </summary>
    private bool _canImport = true; // 设置默认值为true，初始状态下允许导入

    public bool CanImport
    {
        get => _canImport;
        set => SetProperty(ref _canImport, value);
    }

    /// <summary>
    /// True when at least one item is selected, as computed by UpdateCanConfirmImport;
    /// OnSelectAllChanged and the import flows also write it directly.
    /// </summary>
    private bool _canConfirmImport;

    public bool CanConfirmImport
    {
        get => _canConfirmImport;
        set
        {
            // CanExecuteImport has no backing field, so every property it depends on must raise
            // its change notification, as done here and in the IsImporting and IsImportCompleted
            // setters.
            if (SetProperty(ref _canConfirmImport, value))
            {
                RaisePropertyChanged(nameof(CanExecuteImport));
            }
        }
    }

    /// <summary>
    /// Also used as the loading flag for the screen topology completion step, and it is part of
    /// HasActiveTask.
    /// </summary>
    private bool _isImporting;

    public bool IsImporting
    {
        get => _isImporting;
        set
        {
            // Example: setting it to true makes CanExecuteImport false and disables both retry
            // commands while enabling cancel, all from this one setter.
            if (SetProperty(ref _isImporting, value))
            {
                RaisePropertyChanged(nameof(CanExecuteImport));
                _cancelImportCommand?.RaiseCanExecuteChanged();
                _retryAllFailedItemsCommand?.RaiseCanExecuteChanged();
                _retrySingleFailedItemCommand?.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Set only for the duration of a retry-all or single-retry call, in a try/finally, so it is
    /// cleared even when the retry throws.
    /// </summary>
    private bool _isRetrying;

    public bool IsRetrying
    {
        get => _isRetrying;
        set
        {
            if (SetProperty(ref _isRetrying, value))
            {
                _retryAllFailedItemsCommand?.RaiseCanExecuteChanged();
                _retrySingleFailedItemCommand?.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// True only after an import or retry has finished normally; it disables the import button and
    /// enables the completion command.
    /// </summary>
    private bool _isImportCompleted;

    public bool IsImportCompleted
    {
        get => _isImportCompleted;
        set
        {
            // Changing it re-queries CanExecuteImport and the completion command, which are the
            // only members that read it besides ApplyImportProgressFromService.
            if (SetProperty(ref _isImportCompleted, value))
            {
                RaisePropertyChanged(nameof(CanExecuteImport));
                _completeImportCommand?.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    ///     是否可以执行导入（用于 XAML 绑定）
    ///     在文件解析完成后立即变为 true，导入完成后变为 false
    /// </summary>
    public bool CanExecuteImport => CanConfirmImport && !IsImporting && !IsImportCompleted;

    /// <summary>
    /// Written in several ways: from ImportResults, from rows that show a result, or from every row
    /// whose IsSuccess is false.
    /// </summary>
    private bool _hasFailedItems;

    /// <summary>
    ///     是否有失败的项目（用于显示/隐藏"全部重试"按钮）
    /// </summary>
    public bool HasFailedItems
    {
        get => _hasFailedItems;
        set => SetProperty(ref _hasFailedItems, value);
    }

    /// <summary>
    /// Exposed for binding; no logic in the file reads or writes it apart from its own accessors.
    /// </summary>
    private string _currentScreenName = string.Empty;

    public string CurrentScreenName
    {
        get => _currentScreenName;
        set => SetProperty(ref _currentScreenName, value);
    }

    /// <summary>
    /// Holds every item parsed from the current file, selected or not; the index maps between
    /// selected items and results depend on its order.
    /// </summary>
    private List<ImportableItem> _configItems = new();

    public List<ImportableItem> ConfigItems
    {
        get => _configItems;
        set
        {
            // UpdateCanConfirmImport runs even when SetProperty saw no change, so assigning the
            // same list still refreshes the confirm state.
            SetProperty(ref _configItems, value);
            UpdateCanConfirmImport();
        }
    }

    /// <summary>
    /// Backing field that UpdateSelectAllState writes directly, so that the setter's side effect is
    /// skipped.
    /// </summary>
    private bool _isSelectAll;
    /// <summary>
    /// True only while OnSelectAllChanged is rewriting every item; during that time
    /// UpdateSelectAllState and the IsSelectAll setter do not react.
    /// </summary>
    private bool _isUpdatingSelectAll;

    public bool IsSelectAll
    {
        get => _isSelectAll;
        set
        {
            // Only an actual change counts: assigning true while it is already true does not
            // rewrite the items.
            if (SetProperty(ref _isSelectAll, value))
            {
                // 避免循环调用：只在用户直接设置时触发OnSelectAllChanged
                if (!_isUpdatingSelectAll)
                {
                    // Pushes the new value into every ConfigItem, so any write to IsSelectAll
                    // through this setter overwrites per-item selections.
                    OnSelectAllChanged();
                }
            }
        }
    }

    /// <summary>
    /// 导出配置进度信息
    /// </summary>
    private ConfigProgressInfo? _exportProgress;

    /// <summary>
    /// Filled by the export progress callback and cleared to null in OnExportConfig's finally
    /// block.
    /// </summary>
    public ConfigProgressInfo? ExportProgress
    {
        get => _exportProgress;
        set => SetProperty(ref _exportProgress, value);
    }

    /// <summary>
    /// 导入配置进度信息
    /// </summary>
    private ConfigProgressInfo? _importProgress;

    /// <summary>
    /// Written by progress callbacks and by SetImportProgressCompleted; the two derived binding
    /// properties below read from it.
    /// </summary>
    public ConfigProgressInfo? ImportProgress
    {
        get => _importProgress;
        set
        {
            // ProgressText and ImportProgressPercent are computed, so they only refresh because
            // this setter raises them.
            if (SetProperty(ref _importProgress, value))
            {
                RaisePropertyChanged(nameof(ProgressText));
                RaisePropertyChanged(nameof(ImportProgressPercent));
            }
        }
    }

    /// <summary>
    /// 进度文本（用于 XAML 绑定）
    /// </summary>
    public string ProgressText => ImportProgress?.ProgressText ?? string.Empty;

    /// <summary>
    /// 导入进度百分比（用于 XAML 绑定）
    /// </summary>
    public int ImportProgressPercent => ImportProgress?.Percentage ?? 0;

    // 导入取消令牌
    private CancellationTokenSource? _importCancellationTokenSource;
    /// <summary>
    /// Each token source lives only for one operation: created just before the service call and
    /// disposed and set to null in that operation's finally block.
    /// </summary>
    private CancellationTokenSource? _exportCancellationTokenSource;

    /// <summary>
    /// 取消当前正在执行的导入/导出任务
    /// </summary>
    public void CancelActiveTask()
    {
        // The null-conditional calls make this a no-op when nothing is running.
        _importCancellationTokenSource?.Cancel();
        _exportCancellationTokenSource?.Cancel();
    }

    /// <summary>
    /// Set to the exception message when ImportFile fails and cleared after a file parses
    /// successfully.
    /// </summary>
    private string? _errorMessage;

    public string? ErrorMessage
    {
        get => _errorMessage;
        set => SetProperty(ref _errorMessage, value);
    }

    /// <summary>
    /// True during an export, including the demo delay; OnImportConfig and ImportFile return
    /// immediately while it is set.
    /// </summary>
    private bool _isReading;

    public bool IsReading
    {
        get => _isReading;
        set => SetProperty(ref _isReading, value);
    }

    private List<ImportResult> _importResults = new();

    public List<ImportResult> ImportResults
    {
        get => _importResults;
        set
        {
            SetProperty(ref _importResults, value);
            // && binds tighter than ||, so an item counts as failed when it failed itself, or when
            // it has sub-results and one of them failed; a null list gives false.
            HasFailedItems = value?.Any(r => !r.IsSuccess ||
                                             r.SubItemResults != null &&
                                             r.SubItemResults.Any(sr => !sr.IsSuccess)) ?? false;

            // 更新ImportResultViewModels
            UpdateImportResultViewModels();
        }
    }

    private List<ImportResultViewModel> _importResultViewModels = new();

    public List<ImportResultViewModel> ImportResultViewModels
    {
        get => _importResultViewModels;
        set => SetProperty(ref _importResultViewModels, value);
    }

    /// <summary>
    ///     更新ImportResultViewModels列表
    /// </summary>
    private void UpdateImportResultViewModels()
    {
        // Rebuilds all result rows from the stored results; calling ImportResults' setter runs
        // this and discards any per-row state shown so far.
        var viewModels = new List<ImportResultViewModel>();

        if (ImportResults != null && ConfigItems != null)
        {
            // Results are assumed to be in the same order as the selected items, so the i-th
            // selected item is paired with the i-th result.
            var selectedItems = ConfigItems.Where(item => item.IsSelected).ToList();

            // The count is the smaller of the two lists: with 3 selected items and 2 results only
            // 2 rows are built.
            for (int i = 0; i < selectedItems.Count && i < ImportResults.Count; i++)
            {
                var item = selectedItems[i];
                var result = ImportResults[i];

                // 构建详细的错误信息
                var errorParts = new List<string>();
                // Only failed sub-results that carry a non-empty message add text; a sub-item that
                // failed without a message adds nothing.
                if (result.SubItemResults != null)
                {
                    foreach (var subResult in result.SubItemResults)
                    {
                        if (!subResult.IsSuccess && !string.IsNullOrEmpty(subResult.ErrorMessage))
                        {
                            var displayText = subResult.DisplayName;

                            // 尝试从子项定义获取多语言显示名称
                            if (!string.IsNullOrEmpty(subResult.SubKey))
                            {
                                // The definition's DisplayName is looked up by the parent item's
                                // JsonKey plus the SubKey and, when non-empty, replaces the name
                                // reported by the handler.
                                var subItemDef = ConfigDefinitionManager.Instance.GetSubItemDefinition(item.JsonKey, subResult.SubKey);
                                if (subItemDef != null && !string.IsNullOrEmpty(subItemDef.DisplayName))
                                {
                                    displayText = subItemDef.DisplayName;
                                }
                            }
                            // 兼容历史中文/英文错误文本，转成资源 key
                            var errorText = subResult.ErrorMessage;
                            // Messages that already start with "QuickConfig_" are kept as they
                            // are; others containing either set-failed phrase are replaced with
                            // that resource key, and everything else passes through unchanged.
                            if (!errorText.StartsWith("QuickConfig_"))
                            {
                                if (errorText.Contains("设置失败") || errorText.Contains("Setting failed"))
                                {
                                    errorText = "QuickConfig_ErrSetFailed";
                                }
                            }
                            // Each entry reads "name：message" with a full-width colon, and entries
                            // are joined with a full-width semicolon below.
                            errorParts.Add($"{displayText}：{errorText}");
                        }
                    }
                }

                // An empty list joins to an empty string, so rows without failed sub-items get ""
                // rather than null.
                var errorMessage = string.Join("；", errorParts);

                // Index is 1-based and follows position among the selected items, which is what
                // UpdateSingleImportResult and StoreRetryResults look up.
                var viewModel = new ImportResultViewModel
                {
                    Index = i + 1,
                    JsonKey = item.JsonKey,
                    DisplayName = item.DisplayName,
                    Description = item.Description,
                    IsSuccess = result.IsSuccess &&
                                (result.SubItemResults == null ||
                                 !result.SubItemResults.Any(sr => !sr.IsSuccess)),
                    ErrorMessage = errorMessage,
                    SubItemResults = result.SubItemResults
                };

                // One row per paired item and result; unpaired extras on either side are dropped.
                viewModels.Add(viewModel);
            }
        }

        // The list is replaced as a whole, so bindings get one change notification for the new
        // list.
        ImportResultViewModels = viewModels;
    }

    #endregion

    #region Commands

    private DelegateCommand<object>? _exportConfigCommand;
    private DelegateCommand<object>? _importConfigCommand;
    private DelegateCommand<object>? _selectAllConfigItemsCommand;
    private DelegateCommand<object>? _toggleConfigItemCommand;
    private DelegateCommand<object>? _confirmImportCommand;
    private DelegateCommand<object>? _cancelImportCommand;
    private DelegateCommand<object>? _completeImportCommand;
    private DelegateCommand<object>? _retryAllFailedItemsCommand;
    private DelegateCommand<object>? _retrySingleFailedItemCommand;

    /// <summary>
    /// Total duration budget shared across all mocked items, and the fixed wait for a mocked
    /// export.
    /// </summary>
    private const int DemoModeMockDelayMs = 2000;

    /// <summary>
    /// Checked again at each call, so switching the app's work mode takes effect on the next
    /// command.
    /// </summary>
    private static bool IsDemoWorkMode =>
        CommonAppConfig.AppCurrentWorkModel == AppWorkModel.DemoDeviceWork;

    /// <summary>
    /// 展示模式：mock 导入成功流程（加载导入进度 → 逐项成功 → 导入成功结果页）
    /// </summary>
    private async Task RunDemoModeImportSuccessAsync(List<string>? jsonKeys = null)
    {
        // A null argument means "use the currently selected items"; retries pass their own keys
        // instead.
        var keys = jsonKeys ?? ConfigItems?
            .Where(item => item.IsSelected)
            .Select(item => item.JsonKey)
            .ToList();
        // Covers ConfigItems being null when no key list was passed.
        if (keys == null) keys = new List<string>();

        // An empty key list returns before any flag or view changes, so the screen stays as it
        // was.
        if (keys.Count == 0)
            return;

        IsImporting = true;
        IsImportCompleted = false;
        CanConfirmImport = false;
        HasFailedItems = false;
        // Same state change as a real import: preview closed, progress view shown, confirm
        // disabled.
        CurrentView = 2;

        // Rows are rebuilt for exactly these keys, so a demo retry shows only the retried rows.
        InitializeImportResults(keys);

        var total = keys.Count;
        var mockSuccessResult = new ImportResult { IsSuccess = true };
        // Example: 4 keys wait 2000 / 4 = 500 ms each; 30 keys give 66 ms, raised to the 100 ms
        // floor, so that run takes 3000 ms.
        var delayPerItem = Math.Max(100, DemoModeMockDelayMs / total);

        for (var index = 1; index <= total; index++)
        {
            // Reports position index of total before the wait, so the bar moves ahead of each
            // item's result.
            ApplyImportProgressFromService(new ConfigProgressInfo
            {
                TotalCount = total,
                CurrentIndex = index,
                IsCompleted = false
            });

            await Task.Delay(delayPerItem);
            // The 1-based loop index matches the Index of the row created by
            // InitializeImportResults.
            UpdateSingleImportResult(index, mockSuccessResult);
        }

        // Writes the backing field, so ImportResults' setter does not run and does not rebuild the
        // rows that were just updated.
        _importResults = Enumerable.Repeat(mockSuccessResult, total).ToList();

        // Forces the bar to a finished state even though ImportProgress already holds the last
        // per-item report.
        SetImportProgressCompleted(total);
        IsImporting = false;
        IsImportCompleted = true;
        HasFailedItems = false;
        CurrentView = 3;

        ResultBox.Instance.ShowResult(
            ResourceDictionaryManager.GetResource("Program_Import_SuccessTip"),
            ResultType.Success,
            3,
            null,
            GetPlacementTarget());
    }

    /// <summary>
    /// async void command handler: every exception is caught inside, because nothing else could
    /// observe it.
    /// </summary>
    private async void OnExportConfig(object obj)
    {
        try
        {
            // Disabled before the folder dialog opens; the finally block re-enables it on every
            // exit path, including a cancelled dialog.
            CanExport = false;
            // 显示文件夹选择对话框，让用户选择保存路径
            var dialog = new CommonOpenFileDialog
            {
                IsFolderPicker = true,
                Title = ResourceDictionaryManager.GetResource("QuickConfig_SelectSaveLocation")
            };

            // Returning from inside the try still runs the finally block, so export is enabled
            // again.
            if (dialog.ShowDialog() != CommonFileDialogResult.Ok)
            {
                return; // 用户取消选择，直接返回，不关闭弹窗
            }

            string saveFolder = dialog.FileName;
            // 检查返回的路径是否有效
            if (string.IsNullOrEmpty(saveFolder))
            {
                return; // 路径无效，不关闭弹窗
            }

            // The demo path only waits and shows success; no file is written and nothing is
            // tracked.
            if (IsDemoWorkMode)
            {
                IsReading = true;
                await Task.Delay(DemoModeMockDelayMs);
                ResultBox.Instance.ShowResult(
                    ResourceDictionaryManager.GetResource("QuickConfig_ExportSuccess"),
                    ResultType.Success,
                    3,
                    null,
                    GetPlacementTarget());
                return;
            }

            // 创建进度回调
            var progress = new Progress<ConfigProgressInfo>(p => ExportProgress = p);

            // 显示进度提示

            IsReading = true;
            // 创建取消令牌
            _exportCancellationTokenSource = new CancellationTokenSource();

            // The service writes to a temporary location and returns that path; the move below
            // places it in the chosen folder.
            var tempFilePath = await _quickConfigService.ExportAllAsync(_device, progress, _exportCancellationTokenSource.Token);

            // 用户选择了保存位置，将临时文件移动到目标位置
            var fileName = Path.GetFileName(tempFilePath);
            var targetPath = Path.Combine(saveFolder, fileName);
            // overwrite: true replaces an existing file of the same name in the folder instead of
            // throwing.
            File.Move(tempFilePath, targetPath, overwrite: true);

            // 导出成功上报

            MonitorControlTrackingUtil.TrackDeviceAction(TerminalControlOperationType.BackupDeviceSettings, _device, true, targetPath, "");

            ResultBox.Instance.ShowResult(
                ResourceDictionaryManager.GetResource("QuickConfig_ExportSuccess"), ResultType.Success, 3, null, GetPlacementTarget());
        }
        catch (OperationCanceledException)
        {
            // Cancellation is only logged: no result box and no tracking event.
            NLogHelper.LogInfo("用户取消了配置导出", nameof(OnExportConfig));
        }
        catch (Exception ex)
        {
            // Every other failure, including the file move, ends here; the message shown depends
            // on whether the exception looks like a disk-space problem.
            NLogHelper.LogError("导出配置失败", ex, nameof(OnExportConfig));

            // 导出失败上报
            var exportFailedResId = IsDiskSpaceException(ex)
                ? "Program_Export_Failed_NotEnoughSpace"
                : "QuickConfig_ExportFailed";

            // The tracking call carries the exception message, while the user sees only the
            // localized resource text.
            MonitorControlTrackingUtil.TrackDeviceAction(TerminalControlOperationType.BackupDeviceSettings, _device, false, "", ex.Message);


            ResultBox.Instance.ShowResult(
                ResourceDictionaryManager.GetResource(exportFailedResId), ResultType.Error, 3, null, GetPlacementTarget());
        }
        finally
        {
            // Resets the flags and clears the progress and token in one place, whether the export
            // succeeded, was cancelled or failed.
            CanExport = true;
            ExportProgress = null;
            IsReading = false;
            _exportCancellationTokenSource?.Dispose();
            _exportCancellationTokenSource = null;
        }
    }

    /// <summary>
    /// Runs the file picker and hands the chosen path to ImportFile, which does the parsing and the
    /// state changes.
    /// </summary>
    private async void OnImportConfig(object obj)
    {
        try
        {
            // An export in progress blocks import, because both flows share the progress UI.
            if (IsReading)
            {
                return;
            }

            // Reset to true in finally here and also in ImportFile's own finally block.
            CanImport = false;
            var dialog = new OpenFileDialog
            {
                Filter =
                    $"{ResourceDictionaryManager.GetResource("QuickConfig_ConfigFileFilter")}|*.vnnoxbackup|{ResourceDictionaryManager.GetResource("QuickConfig_AllFilesFilter")}|*.*",
                Title = ResourceDictionaryManager.GetResource("QuickConfig_SelectConfigFile")
            };

            // ShowDialog returns a nullable bool; false or null both mean the user did not pick a
            // file.
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            // The filter lets the user pick any file, so the extension is checked again inside
            // ImportFile.
            var filePath = dialog.FileName;

            // 调用公共方法导入文件
            await ImportFile(filePath);
        }
        catch (Exception ex)
        {
            NLogHelper.LogError($"导入配置失败: {ex.Message}", ex, nameof(OnImportConfig));
        }
        finally
        {
            CanImport = true;
        }
    }

    // 当前正在导入的文件路径（用于统一导入）
    private string? _currentImportFilePath;

    /// <summary>
    /// Remembered after parsing because confirm and both retries pass this path back to the
    /// service, which reads the file again.
    /// </summary>
    public string? CurrentImportFilePath
    {
        get => _currentImportFilePath;
        set => SetProperty(ref _currentImportFilePath, value);
    }

    // 视图切换索引：0=导入, 1=导入预览, 2=导入进度, 3=导入结果
    private int _currentView;

    /// <summary>
    /// Raised through SetProperty only; nothing validates the value, so callers must use one of the
    /// four documented numbers.
    /// </summary>
    public int CurrentView
    {
        get => _currentView;
        set => SetProperty(ref _currentView, value);
    }

    /// <summary>
    /// 由外部调用，设置要导入的文件路径并解析文件
    /// </summary>
    public async Task ImportFile(string filePath)
    {
        try
        {
            // Same guard as OnImportConfig, because external callers can reach this method
            // directly.
            if (IsReading)
            {
                return;
            }

            // CanImport is set false before the validity checks, and finally sets it back to true
            // even on the early returns below.
            CanImport = false;
            // A missing or empty path is only logged; the user gets no message and the view does
            // not change.
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
            {
                NLogHelper.LogWarn($"导入文件不存在: {filePath}");

                return;
            }

            // 验证文件格式：必须是 .vnnoxbackup 格式
            var extension = Path.GetExtension(filePath).ToLower();
            if (extension != ".vnnoxbackup")
            {
                NLogHelper.LogWarn($"导入文件格式不正确: {filePath}");
                return;
            }

            // Created on the calling context, so parse progress is written to ImportProgress
            // there.
            var progress = new Progress<ConfigProgressInfo>(p => ImportProgress = p);

            // Parsing runs with CancellationToken.None, so neither CancelImport nor
            // CancelAllActiveTasks can stop it.
            var items = await _quickConfigService.PrepareImportItemsAsync(filePath, _device, progress, CancellationToken.None, isFileBeingRead: true);

            // A file with nothing importable shows a warning and leaves the current preview and
            // view untouched.
            if (items == null || items.Count == 0)
            {
                ResultBox.Instance.ShowResult(
                    ResourceDictionaryManager.GetResource("QuickConfig_ErrNoImportableItems"), ResultType.Warning, 3, null, GetPlacementTarget());

                return;
            }
            // The setter evaluates the confirm state with whatever selection the service returned;
            // it is evaluated again after every item is selected below.
            ConfigItems = items;
            ErrorMessage = null;
            CurrentImportFilePath = filePath;
            // Clears the finished state of any previous run so the import button becomes usable
            // for the new file.
            IsImporting = false;
            IsImportCompleted = false;

            // 将所有配置项设置为选中状态并更新 IsSelectAll
            foreach (var item in items)
            {
                // Every parsed item starts selected, whatever the service set.
                item.IsSelected = true;
            }

            // 确保 IsSelectAll 与实际选中状态一致
            IsSelectAll = items.Count > 0 && items.All(item => item.IsSelected);

            // Example: three parsed items all selected gives CanConfirmImport = true, so
            // CanExecuteImport turns true with the preview.
            UpdateCanConfirmImport();
            // Shown only after items, path and flags are set, so the preview never renders
            // half-filled.
            CurrentView = 1;
        }
        catch (Exception ex)
        {
            // Exceptions from parsing are logged, kept in ErrorMessage and shown with the message
            // substituted into the resource text.
            NLogHelper.LogError($"导入配置失败: {ex.Message}", ex, nameof(ImportFile));
            ErrorMessage = ex.Message;
            ResultBox.Instance.ShowResult(
                string.Format(ResourceDictionaryManager.GetResource("QuickConfig_ImportFailed"), ex.Message), ResultType.Error, 3, null, GetPlacementTarget());
        }
        finally
        {
            CanImport = true;
        }
    }

    /// <summary>
    /// The parameter is ignored; the command just flips the current value.
    /// </summary>
    private void OnSelectAllConfigItems(object obj)
    {
        // 切换全选状态，IsSelectAll 的 setter 会自动调用 OnSelectAllChanged
        // 这样 XAML 绑定和程序逻辑都能正确响应
        IsSelectAll = !IsSelectAll;
    }

    /// <summary>
    /// Any other parameter type is ignored; the selection state is recomputed from all items, not
    /// from the argument.
    /// </summary>
    private void OnToggleConfigItem(object obj)
    {
        if (obj is ImportableItem)
        {
            // 当用户手动切换单个项时，直接更新 IsSelectAll 状态
            // 不调用 OnSelectAllChanged，避免循环触发
            UpdateSelectAllState();
            UpdateCanConfirmImport();
        }
    }

    /// <summary>
    /// 根据当前各项的选中状态，直接更新 IsSelectAll 值。
    /// 不触发 OnSelectAllChanged，避免自身选中状态被覆盖。
    /// </summary>
    private void UpdateSelectAllState()
    {
        // An empty or missing list forces the flag to false, unless OnSelectAllChanged is in the
        // middle of its loop.
        if (ConfigItems == null || ConfigItems.Count == 0)
        {
            // 防止循环调用：只有在值不同时才设置
            if (!_isUpdatingSelectAll)
            {
                // Writing the field and raising the event by hand skips the setter, which would
                // otherwise push the value back onto every item.
                _isSelectAll = false;
                RaisePropertyChanged(nameof(IsSelectAll));
            }
            return;
        }

        // Example: three items with one unticked gives false, so the select-all box clears and the
        // two ticked items keep their state.
        var allSelected = ConfigItems.All(item => item.IsSelected);

        // 防止循环调用：只有在值不同时才更新
        if (_isSelectAll != allSelected && !_isUpdatingSelectAll)
        {
            _isSelectAll = allSelected;
            RaisePropertyChanged(nameof(IsSelectAll));
        }
    }

    /// <summary>
    /// 关闭对话框事件
    /// </summary>
    public event EventHandler? CloseDialog;

    /// <summary>
    /// 完成导入（导入失败时使用，点击后关闭对话框）
    /// 导入成功时完全不需要用户操作，有失败项时显示"完成"按钮供用户手动关闭
    /// </summary>
    private async void OnCompleteImport(object obj)
    {
        // Demo mode has no device to send the completion step to.
        if (IsDemoWorkMode)
            return;

        // 检查是否需要执行完成操作（例如屏幕拓扑需要发送NOTIFY_STOP_SHOW）
        if (ImportResults == null || ImportResults.Count == 0 ||
            ImportResultViewModels == null || ConfigItems == null)
            return;

        // 查找选中项中需要完成操作的项
        // 注意：ImportResults 只包含选中的项目（按顺序对应），ImportResultViewModels 也只包含选中的项目
        // 因此必须通过 ViewModel 找到索引，再匹配 Result

        // 先检查是否有需要完成操作的项（仅需判断 JsonKey，无需依赖索引）
        var screenTopologyViewModel = ImportResultViewModels
            .FirstOrDefault(vm => vm.JsonKey == "screenTopology");

        // Returns when no screenTopology row was imported; the JsonKey comparison repeats the one
        // in the lookup above.
        if (screenTopologyViewModel == null || screenTopologyViewModel.JsonKey != "screenTopology")
            return;

        // 因为 ImportResults 和 ImportResultViewModels 都只包含选中的项，而且是一一对应的，
        // 所以只需要在 ConfigItems（全部项）中通过选中状态过滤出的索引去对应 ImportResults 即可。
        // 这样无论选中项在列表中的位置如何变化，都不会因为索引偏移而取到错误的结果。
        var selectedItems = ConfigItems.Where(item => item.IsSelected).ToList();
        // Example: items [network ✓, videoSource ✗, screenTopology ✓] give selected [network,
        // screenTopology] and position 1, so ImportResults[1] is read.
        var displayIndex = selectedItems.FindIndex(item => item.JsonKey == "screenTopology");

        // A negative position means screenTopology was deselected after the import; a position
        // past the end means fewer results came back.
        if (displayIndex < 0 || displayIndex >= ImportResults.Count)
            return;

        var screenTopologyResult = ImportResults[displayIndex];
        // The handler decides through RequiresCompleteAction whether the step is needed; a null
        // result is skipped.
        if (screenTopologyResult != null && screenTopologyResult.RequiresCompleteAction)
        {
            // 从导入结果中获取拓扑数据
            if (screenTopologyResult.CompleteActionData is ScreenTopologyHandler.CompleteTopologyData completeData)
            {
                try
                {
                    // IsImporting doubles as the loading indicator and also enables the cancel
                    // command during this step.
                    IsImporting = true; // 显示loading
                    // HasActiveTask is computed without its own notification, so it is raised by
                    // hand on both transitions.
                    RaisePropertyChanged(nameof(HasActiveTask)); // 通知HasActiveTask变化

                    // The as cast gives null when the key is unregistered or bound to another
                    // handler type, and then nothing is sent.
                    var handler = _quickConfigService.GetHandler("screenTopology") as ScreenTopologyHandler;
                    if (handler != null)
                    {
                        NLogHelper.LogInfo($"QuickConfig OnCompleteImport: jsonKey=screenTopology, deviceSn={_device?.Sn}, deviceModel={_device?.ProductName}, requiresCompleteAction={screenTopologyResult.RequiresCompleteAction}");
                        // The callback passed here is called by the handler when the topology
                        // change will restart the device; it marshals to the UI thread before
                        // showing the warning.
                        var success =
                            await handler.CompleteTopologyImportAsync(_device, completeData, () =>
                            {
                                // Dispatcher.Invoke blocks the handler's thread until the warning
                                // box has been shown on the UI thread.
                                Application.Current.Dispatcher.Invoke(() =>
                                {
                                    NLogHelper.LogWarn($"QuickConfig screenTopology complete triggered reboot prompt. deviceSn={_device?.Sn}, deviceModel={_device?.ProductName}");
                                    ResultBox.Instance.ShowResult(
                                        ResourceDictionaryManager.GetResource("QuickConfig_ScreenConfigWillCauseReboot"),
                                        ResultType.Warning, 3, null, GetPlacementTarget());
                                });
                            });
                        // The outcome is only logged; the result rows and HasFailedItems do not
                        // change.
                        if (success)
                        {
                            NLogHelper.LogInfo("快速配置-屏幕拓扑完成时发送成功");

                        }
                        else
                        {
                            NLogHelper.LogWarn("快速配置-屏幕拓扑完成时发送失败");
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any failure of the step is logged and swallowed, so the async void handler
                    // never throws.
                    NLogHelper.LogError($"快速配置-屏幕拓扑完成时发送异常: {ex.Message}", ex);
                }
                finally
                {
                    // Runs even when the handler threw, so the loading state always ends.
                    IsImporting = false; // 隐藏loading
                    RaisePropertyChanged(nameof(HasActiveTask)); // 通知HasActiveTask变化
                }
            }
        }
    }

    /// <summary>
    /// 全选状态变更时的处理
    /// </summary>
    private void OnSelectAllChanged()
    {
        // With no items there is nothing to apply, and confirm is disabled.
        if (ConfigItems != null && ConfigItems.Count > 0)
        {
            // Guards the loop so that any UpdateSelectAllState call triggered while items change
            // does not rewrite IsSelectAll half-way through.
            _isUpdatingSelectAll = true;
            // try/finally clears the guard even if an item's setter throws, so later manual
            // toggles still update the select-all box.
            try
            {
                // 全选：所有项设为选中；取消全选：所有项设为未选中
                foreach (var item in ConfigItems)
                {
                    item.IsSelected = IsSelectAll;
                }
            }
            finally
            {
                _isUpdatingSelectAll = false;
            }

            // 只有全选时才允许确认导入，取消全选时也应禁用确认按钮
            CanConfirmImport = IsSelectAll;
        }
        else
        {
            // An empty or missing list can never be confirmed.
            CanConfirmImport = false;
        }
    }

    /// <summary>
    /// 更新确认导入按钮状态
    /// </summary>
    private void UpdateCanConfirmImport()
    {
        // 有任意一项被选中即可确认导入
        var hasSelected = ConfigItems != null && ConfigItems.Any(item => item.IsSelected);
        // Example: one selected item out of five is enough; none, an empty list or a null list
        // give false.
        CanConfirmImport = hasSelected;
    }

    /// <summary>
    /// 批量导入进度回调：仅在导入未完成时应用更新，避免「导入成功」盖住已完成的 100% 进度条。
    /// </summary>
    private void ApplyImportProgressFromService(ConfigProgressInfo p)
    {
        // Progress<T> posts reports to the UI context asynchronously, so a queued 3/5 report can
        // arrive after completion has written 5/5; this check drops it.
        if (IsImportCompleted)
        {
            return;
        }

        // Going through the property also refreshes ProgressText and ImportProgressPercent.
        ImportProgress = p;
    }

    /// <summary>
    /// 导入结束时显式写入「已完成」状态，供进度条与文案使用。
    /// </summary>
    private void SetImportProgressCompleted(int fallbackTotalCount)
    {
        // Prefers the total from the last report so the finished bar matches what the user saw
        // counting up.
        var total = ImportProgress?.TotalCount ?? fallbackTotalCount;
        if (total <= 0)
        {
            // Example: no earlier report and a fallback of 0 gives total 0, raised to 1, so the
            // bar shows 1/1 instead of dividing by zero; a last report of 4 gives 4/4.
            total = Math.Max(fallbackTotalCount, 1);
        }

        // A fresh object replaces the old one, so the setter always sees a change and notifies the
        // bindings.
        ImportProgress = new ConfigProgressInfo
        {
            IsCompleted = true,
            CurrentIndex = total,
            TotalCount = total
        };
    }

    /// <summary>
    /// 确认导入：使用预览数据重新读取文件并执行导入
    /// </summary>
    private async void OnConfirmImport(object obj)
    {
        // Requires a parsed file and items; called without them the command silently returns.
        if (string.IsNullOrEmpty(CurrentImportFilePath) || ConfigItems == null || ConfigItems.Count == 0)
        {
            return;
        }

        try
        {
            // Counted only for the log line; the keys list below is what drives the import.
            var selectedCount = ConfigItems.Count(item => item.IsSelected);
            NLogHelper.LogInfo($"QuickConfig ConfirmImport start. filePath={CurrentImportFilePath}, deviceSn={_device?.Sn}, deviceModel={_device?.ProductName}, selectedCount={selectedCount}");

            // Demo mode uses the current selection and skips all device work, tracking and
            // time-sync notification.
            if (IsDemoWorkMode)
            {
                await RunDemoModeImportSuccessAsync();
                return;
            }

            // The order matters: IsImporting first, so no second confirm can start before the view
            // changes.
            IsImporting = true;
            IsImportCompleted = false;
            CanConfirmImport = false;
            // 立即切换到“导入中”页面，避免View删除后出现白屏。
            CurrentView = 2;

            // 创建取消令牌
            _importCancellationTokenSource = new CancellationTokenSource();
            var cancellationToken = _importCancellationTokenSource.Token;

            // 获取选中的配置项 key
            var selectedJsonKeys = ConfigItems
                .Where(item => item.IsSelected)
                .Select(item => item.JsonKey)
                .ToList();

            // 初始化导入结果视图模型（仅包含选中的项）
            InitializeImportResults(selectedJsonKeys);

            // 创建进度回调
            var progress = new Progress<ConfigProgressInfo>(ApplyImportProgressFromService);

            // 创建单项完成回调，实时响应每一项的导入结果
            Action<int, int, ImportResult> itemCompletedAction = (currentIndex, totalCount, result) =>
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    UpdateSingleImportResult(currentIndex, result);
                });
            };

            // 调用批量导入方法
            var results = await _quickConfigService.ImportAllAsync(
                _device,
                CurrentImportFilePath,
                selectedJsonKeys,
                progress,
                itemCompletedAction,
                cancellationToken);

            // Runs before the UI update, and only publishes when timeSync was imported fully
            // successfully.
            NotifyTimeSyncCardRefreshIfNeeded(selectedJsonKeys, results);

            Application.Current.Dispatcher.Invoke(() =>
            {
                // Writes the backing field, so the setter does not rebuild the rows that the
                // callbacks already filled.
                _importResults = results;
                // This first value counts failures from the raw results; the assignment a few
                // lines down replaces it with the rows' view.
                HasFailedItems = results?.Any(r => !r.IsSuccess ||
                                                   (r.SubItemResults != null &&
                                                    r.SubItemResults.Any(sr => !sr.IsSuccess))) ?? false;

                IsImporting = false;
                IsImportCompleted = true;
                // Falls back to the number of selected keys only when no progress report arrived.
                SetImportProgressCompleted(selectedJsonKeys.Count);
                // Final value: true when any row has IsSuccess false, which after a complete run
                // means any row whose item or sub-items failed.
                HasFailedItems = ImportResultViewModels?.Any(vm => !vm.IsSuccess) ?? false;
                CurrentView = 3;

                // 导入操作埋点
                TrackQuickConfigImportResult(selectedJsonKeys, results);
            });
        }
        catch (OperationCanceledException)
        {
            // A cancelled import goes back to the preview with the selection kept and confirm
            // enabled again.
            NLogHelper.LogInfo("用户取消了配置导入");
            IsImporting = false;
            IsImportCompleted = false;
            CurrentView = 1;
            UpdateCanConfirmImport();
        }
        catch (Exception ex)
        {
            // Any other failure also returns to the preview, and the message is shown to the user.
            NLogHelper.LogError($"导入配置失败: {ex.Message}", ex, nameof(OnConfirmImport));
            IsImporting = false;
            IsImportCompleted = false;
            CurrentView = 1;
            UpdateCanConfirmImport();
            ResultBox.Instance.ShowResult(
                string.Format(ResourceDictionaryManager.GetResource("QuickConfig_ImportFailed"), ex.Message), ResultType.Error, 3, null, GetPlacementTarget());
        }
        finally
        {
            // Disposed and cleared on every path, so the cancel command no longer has a token to
            // cancel.
            _importCancellationTokenSource?.Dispose();
            _importCancellationTokenSource = null;
        }
    }

    /// <summary>
    /// 取消导入
    /// </summary>
    private void OnCancelImport(object obj)
    {
        // The confirmation only appears when the dialog's DataContext is a DialogBoxViewModel;
        // otherwise the command does nothing.
        var dialog = new DialogWindow(true);
        if (dialog.DataContext is DialogBoxViewModel dialogBoxViewModel)
        {
            dialogBoxViewModel.SetDialogType(DialogType.Confirm, "确认取消快速配置吗？");
            // Cancelling happens only on confirm; the running ImportAllAsync then throws
            // OperationCanceledException into the import or retry handler's catch block.
            dialogBoxViewModel.ConfirmCallback = () =>
            {
                _importCancellationTokenSource?.Cancel();

            };

            // Modal, so the command blocks until the user answers.
            dialog.ShowDialog();
        }

    }

    /// <summary>
    /// 重试完成后批量更新对应结果项
    /// </summary>
    private void UpdateResultsAfterRetry(List<ImportResultViewModel> failedItems, List<ImportResult> newResults)
    {
        // Pairs retried rows and new results by position: the i-th row gets the i-th result.
        if (newResults == null || failedItems == null) return;

        for (int i = 0; i < failedItems.Count && i < newResults.Count; i++)
        {
            var failedItem = failedItems[i];
            var newResult = newResults[i];

            // 构建详细错误信息
            var errorParts = new List<string>();
            if (newResult.SubItemResults != null)
            {
                foreach (var subResult in newResult.SubItemResults)
                {
                    if (!subResult.IsSuccess && !string.IsNullOrEmpty(subResult.ErrorMessage))
                    {
                        var displayText = subResult.DisplayName;

                        // 尝试从子项定义获取多语言显示名称
                        if (!string.IsNullOrEmpty(subResult.SubKey) && !displayText.StartsWith("QuickConfig_"))
                        {
                            // 从ConfigItems中查找对应的item获取jsonKey
                            var item = ConfigItems?.FirstOrDefault(i => i.JsonKey == failedItem.JsonKey);
                            if (item != null)
                            {
                                var subItemDef = ConfigDefinitionManager.Instance.GetSubItemDefinition(item.JsonKey, subResult.SubKey);
                                if (subItemDef != null && !string.IsNullOrEmpty(subItemDef.DisplayName))
                                {
                                    displayText = subItemDef.DisplayName;
                                }
                            }
                        }
                        var errorMessageText = subResult.ErrorMessage;
                        errorParts.Add($"{displayText}：{errorMessageText}");
                    }
                }
            }
            // Same "name：message" entries joined by a full-width semicolon as in the other result
            // builders.
            var errorMessage = string.Join("；", errorParts);

            // 查找对应的项并更新
            var targetItem = ImportResultViewModels?.FirstOrDefault(vm => vm.JsonKey == failedItem.JsonKey);
            if (targetItem != null)
            {
                targetItem.IsInProgress = false;
                targetItem.IsSuccess = newResult.IsSuccess && (newResult.SubItemResults == null || !newResult.SubItemResults.Any(sr => !sr.IsSuccess));
                targetItem.ErrorMessage = errorMessage;
                targetItem.SubItemResults = newResult.SubItemResults ?? new List<SubItemImportResult>();
                // ShowResult is turned back on so the success or failure icon appears instead of
                // the progress state.
                targetItem.ShowResult = true; // 重试完成后显示成功/失败图标
            }
        }


        // Recomputed once after all rows are updated instead of once per row.
        UpdateHasFailedItems();
    }

    /// <summary>
    /// 将重试得到的结果写回已保存的导入结果（按行的 Index 对应位置）
    /// </summary>
    private void StoreRetryResults(List<ImportResultViewModel> retriedItems, List<ImportResult>? newResults)
    {
        // Keeps _importResults in step with the rows so OnCompleteImport reads the retried result.
        if (_importResults == null || retriedItems == null || newResults == null) return;

        for (int i = 0; i < retriedItems.Count && i < newResults.Count; i++)
        {
            // Example: a retried row with Index 3 replaces _importResults[2]; this works because
            // rows and results were built in the same selected order.
            var pos = retriedItems[i].Index - 1;
            // Positions outside the stored list are skipped instead of throwing.
            if (pos >= 0 && pos < _importResults.Count)
            {
                _importResults[pos] = newResults[i];
            }
        }
    }

    /// <summary>
    /// 处理单个结果项的更新（用于单个重试）
    /// </summary>
    private void UpdateSingleItemResult(ImportResultViewModel failedItem, ImportResult? newResult)
    {
        // With no result the row keeps its in-progress state and HasFailedItems is not recomputed.
        if (newResult == null) return;

        // 构建详细错误信息
        var errorParts = new List<string>();
        if (newResult.SubItemResults != null)
        {
            foreach (var subResult in newResult.SubItemResults)
            {
                if (!subResult.IsSuccess && !string.IsNullOrEmpty(subResult.ErrorMessage))
                {
                    // The handler's own name is the fallback when no localized definition is
                    // found.
                    var displayText = subResult.DisplayName;

                    // 尝试从子项定义获取多语言显示名称
                    if (!string.IsNullOrEmpty(subResult.SubKey) && !displayText.StartsWith("QuickConfig_"))
                    {
                        // 从ConfigItems中查找对应的item获取jsonKey
                        var item = ConfigItems?.FirstOrDefault(i => i.JsonKey == failedItem.JsonKey);
                        if (item != null)
                        {
                            var subItemDef = ConfigDefinitionManager.Instance.GetSubItemDefinition(item.JsonKey, subResult.SubKey);
                            if (subItemDef != null && !string.IsNullOrEmpty(subItemDef.DisplayName))
                            {
                                displayText = subItemDef.DisplayName;
                            }
                        }
                    }
                    var errorMessageText = subResult.ErrorMessage;
                    errorParts.Add($"{displayText}：{errorMessageText}");
                }
            }
        }
        var errorMessage = string.Join("；", errorParts);

        // 查找对应的项并更新
        var targetItem = ImportResultViewModels?.FirstOrDefault(vm => vm.JsonKey == failedItem.JsonKey);
        if (targetItem != null)
        {
            targetItem.IsInProgress = false;
            targetItem.IsSuccess = newResult.IsSuccess && (newResult.SubItemResults == null || !newResult.SubItemResults.Any(sr => !sr.IsSuccess));
            targetItem.ErrorMessage = errorMessage;
            targetItem.SubItemResults = newResult.SubItemResults ?? new List<SubItemImportResult>();
            targetItem.ShowResult = true; // 重试完成后显示成功/失败图标
            // Only called when a row was updated; a key with no row leaves HasFailedItems as it
            // was.
            UpdateHasFailedItems();
        }
    }

    /// <summary>
    /// 初始化导入结果视图模型
    /// </summary>
    private void InitializeImportResults(List<string> selectedJsonKeys)
    {
        // Builds placeholder rows, before any result exists, for the keys about to be imported.
        var viewModels = new List<ImportResultViewModel>();
        // Indexes are assigned only to keys found in ConfigItems, so they stay contiguous from 1
        // even when a key is skipped.
        var index = 1;

        foreach (var jsonKey in selectedJsonKeys)
        {
            // The first item with that key is used if ConfigItems holds duplicates.
            var item = ConfigItems.FirstOrDefault(i => i.JsonKey == jsonKey);
            if (item != null)
            {
                viewModels.Add(new ImportResultViewModel
                {
                    Index = index++,
                    JsonKey = item.JsonKey,
                    DisplayName = item.DisplayName,
                    Description = item.Description,
                    IsSuccess = false,
                    IsInProgress = false,
                    ShowResult = false,
                    ErrorMessage = null,
                    SubItemResults = new List<SubItemImportResult>()
                });
            }
        }

        // 标记第一个为执行中
        if (viewModels.Count > 0)
        {
            // Only the first row starts in progress; UpdateSingleImportResult moves the marker
            // forward.
            viewModels[0].IsInProgress = true;
        }

        // Replaces the whole list, dropping rows from any earlier run.
        ImportResultViewModels = viewModels;
    }

    /// <summary>
    /// 更新单个导入结果
    /// </summary>
    private void UpdateSingleImportResult(int index, ImportResult? result)
    {
        // Indexes are 1-based; 0, negative values or values past the row count are ignored.
        if (ImportResultViewModels == null || index < 1 || index > ImportResultViewModels.Count)
            return;

        // Looked up by Index rather than list position, matching the numbering made by
        // InitializeImportResults.
        var viewModel = ImportResultViewModels.FirstOrDefault(vm => vm.Index == index);
        if (viewModel != null)
        {
            // 构建详细的错误信息
            var errorParts = new List<string>();
            if (result.SubItemResults != null)
            {
                foreach (var subResult in result.SubItemResults)
                {
                    if (!subResult.IsSuccess && !string.IsNullOrEmpty(subResult.ErrorMessage))
                    {
                        var displayText = subResult.DisplayName;

                        // 尝试从子项定义获取多语言显示名称
                        if (!string.IsNullOrEmpty(subResult.SubKey) && !displayText.StartsWith("QuickConfig_"))
                        {
                            // 从ConfigItems中查找对应的item获取jsonKey
                            var item = ConfigItems?.FirstOrDefault(i => i.JsonKey == viewModel.JsonKey);
                            if (item != null)
                            {
                                var subItemDef = ConfigDefinitionManager.Instance.GetSubItemDefinition(item.JsonKey, subResult.SubKey);
                                if (subItemDef != null && !string.IsNullOrEmpty(subItemDef.DisplayName))
                                {
                                    displayText = subItemDef.DisplayName;
                                }
                            }
                        }
                        var errorMessageText = subResult.ErrorMessage;
                        errorParts.Add($"{displayText}：{errorMessageText}");
                    }
                }
            }
            var errorMessage = string.Join("；", errorParts);

            // Succeeds only when the item succeeded and no sub-item failed; a null sub-result list
            // counts as no failures.
            viewModel.IsSuccess = result.IsSuccess && (result.SubItemResults == null || !result.SubItemResults.Any(sr => !sr.IsSuccess));
            viewModel.IsInProgress = false;
            // Showing the icon as each item finishes makes the rows fill in one by one.
            viewModel.ShowResult = true; // 立即显示成功/失败图标
            viewModel.ErrorMessage = errorMessage;
            viewModel.SubItemResults = result.SubItemResults ?? new List<SubItemImportResult>();

            // 更新下一个为执行中
            var nextItem = ImportResultViewModels.FirstOrDefault(vm => vm.Index == index + 1);
            if (nextItem != null)
            {
                nextItem.IsInProgress = true;
            }

            // Recomputed after every item so the retry-all button can appear during the run.
            UpdateHasFailedItems();
        }
    }

    /// <summary>
    /// 更新是否有失败项
    /// </summary>
    private void UpdateHasFailedItems()
    {
        // Only rows showing a result count, so rows still waiting, whose IsSuccess starts false,
        // are not treated as failed.
        HasFailedItems = ImportResultViewModels?.Any(vm => vm.ShowResult && !vm.IsSuccess) ?? false;
    }

    /// <summary>
    /// 全局配置导入任一项成功后，通知已注册的界面同步系统时区卡片（含变更日志「复制全部」）。
    /// </summary>
    private void NotifyTimeSyncCardRefreshIfNeeded(List<string> selectedJsonKeys, List<ImportResult>? results)
    {
        // Missing inputs mean nothing is published.
        if (selectedJsonKeys == null || results == null)
        {
            return;
        }

        // The key's position among the requested keys is also its result's position; ordinal
        // comparison means only the exact lowercase key matches.
        int idx = selectedJsonKeys.FindIndex(k => string.Equals(k, "timeSync", StringComparison.Ordinal));
        // Returns when timeSync was not part of this run or no result exists at that position.
        if (idx < 0 || idx >= results.Count)
        {
            return;
        }

        var r = results[idx];
        // Only a full success publishes: the item succeeded and every sub-item succeeded.
        if (!r.IsSuccess ||
            (r.SubItemResults != null && !r.SubItemResults.All(sr => sr.IsSuccess)))
        {
            return;
        }

        // The device serial is the payload, so listeners can tell which device changed; DataBind
        // priority is the dispatcher priority passed for delivery.
        MessageCenter.Instance.Publish("QuickConfigImportResultChanged", new MessageEventArgs(
            "QuickConfigImportResultChanged", _device.Sn), DispatcherPriority.DataBind);
    }

    /// <summary>
    /// 判断异常是否由磁盘空间不足引起
    /// </summary>
    /// <param name="ex">待检查的异常</param>
    /// <returns>由磁盘空间不足引起时返回 true，否则返回 false</returns>
    internal static bool IsDiskSpaceException(Exception ex)
    {
        // An access-denied exception is also treated as a space problem, so it gets the same user
        // message.
        if (ex is UnauthorizedAccessException)
            return true;
        // The two listed HResult values are matched exactly.
        if (ex.HResult == -2147024784 || ex.HResult == -2147024891)
            return true;
        // Null messages become empty so the Contains checks cannot throw.
        var message = ex.Message ?? string.Empty;
        // Example: "There is not enough space on the disk." contains "disk" and "space", so it
        // matches; "disk error" alone does not, since a second word is required.
        if (message.Contains("disk", StringComparison.OrdinalIgnoreCase) &&
            (message.Contains("full", StringComparison.OrdinalIgnoreCase) ||
             message.Contains("space", StringComparison.OrdinalIgnoreCase) ||
             message.Contains("enough", StringComparison.OrdinalIgnoreCase)))
            return true;
        // Walks the inner-exception chain; the recursion ends at the first exception that has no
        // inner exception.
        return ex.InnerException != null && IsDiskSpaceException(ex.InnerException);
    }

    /// <summary>
    /// Raising change notifications makes bindings read DisplayName, Description and the other
    /// properties again after the language changes.
    /// </summary>
    private void OnLanguageChanged(object? sender, LanguageType e)
    {
        // Backing fields are read directly, so no setter side effects run during the refresh.
        if (_configItems != null)
        {
            foreach (var item in _configItems)
            {
                item.RaisePropertyChanged(nameof(ImportableItem.DisplayName));
                item.RaisePropertyChanged(nameof(ImportableItem.Description));
            }
        }

        if (_importResultViewModels != null)
        {
            foreach (var vm in _importResultViewModels)
            {
                // ErrorMessage and IsSuccess are raised too, so bindings that turn them into
                // localized text are refreshed.
                vm.OnPropertyChanged(nameof(ImportResultViewModel.DisplayName));
                vm.OnPropertyChanged(nameof(ImportResultViewModel.Description));
                vm.OnPropertyChanged(nameof(ImportResultViewModel.ErrorMessage));
                vm.OnPropertyChanged(nameof(ImportResultViewModel.IsSuccess));
            }
        }

        // ProgressText on this view model is computed from the progress object, so both are
        // refreshed.
        if (_importProgress != null)
        {
            _importProgress.RaiseProgressTextChanged();
            RaisePropertyChanged(nameof(ProgressText));
        }

        // Export progress has no derived property here; only the object's own text is refreshed.
        _exportProgress?.RaiseProgressTextChanged();
    }

    #endregion

    #region CommandState

    /// <summary>
    /// The null-forgiving operator is safe to apply because every command field is assigned in the
    /// constructor.
    /// </summary>
    public ICommand ExportConfigCommand => _exportConfigCommand!;
    public ICommand ImportConfigCommand => _importConfigCommand!;
    public ICommand SelectAllConfigItemsCommand => _selectAllConfigItemsCommand!;
    public ICommand ToggleConfigItemCommand => _toggleConfigItemCommand!;
    public ICommand ConfirmImportCommand => _confirmImportCommand!;
    public ICommand CancelImportCommand => _cancelImportCommand!;
    public ICommand CompleteImportCommand => _completeImportCommand!;
    public ICommand RetryAllFailedItemsCommand => _retryAllFailedItemsCommand!;
    public ICommand RetrySingleFailedItemCommand => _retrySingleFailedItemCommand!;

    /// <summary>
    /// 刷新命令按钮的可执行状态（用于标签页切换时更新按钮状态）
    /// </summary>
    public void RefreshCommandStates()
    {
        // The select-all and toggle commands are left out because their CanExecute is always true.
        _exportConfigCommand?.RaiseCanExecuteChanged();
        _importConfigCommand?.RaiseCanExecuteChanged();
        _confirmImportCommand?.RaiseCanExecuteChanged();
        _cancelImportCommand?.RaiseCanExecuteChanged();
        _completeImportCommand?.RaiseCanExecuteChanged();
        _retryAllFailedItemsCommand?.RaiseCanExecuteChanged();
        _retrySingleFailedItemCommand?.RaiseCanExecuteChanged();
    }


    /// <summary>
    /// Imports again every row whose IsSuccess is false, reusing the file path kept from the
    /// preview.
    /// </summary>
    private async void OnRetryAllFailedItems(object obj)
    {
        // Returns when no row has failed, so nothing changes.
        if (ImportResultViewModels == null || !ImportResultViewModels.Any(vm => !vm.IsSuccess))
            return;

        // Set before the try block so the finally block always clears it, even on an early demo
        // return.
        IsRetrying = true;
        try
        {
            NLogHelper.LogWarn($"QuickConfig RetryAllFailedItems start. filePath={CurrentImportFilePath}, failedJsonKeysCount={ImportResultViewModels.Count(vm => !vm.IsSuccess)}, deviceSn={_device?.Sn}, deviceModel={_device?.ProductName}");
            // Demo mode rebuilds the rows for just the failed keys and marks them successful.
            if (IsDemoWorkMode)
            {
                var failedKeys = ImportResultViewModels
                    .Where(vm => !vm.IsSuccess)
                    .Select(vm => vm.JsonKey)
                    .ToList();
                await RunDemoModeImportSuccessAsync(failedKeys);
                return;
            }

            IsImporting = true;
            IsImportCompleted = false;
            CurrentView = 2;

            // 直接取UI列表里所有失败项（不依赖UI区块排序）
            var failedItems = ImportResultViewModels.Where(vm => !vm.IsSuccess).ToList();

            // 重置状态
            foreach (var item in failedItems)
            {
                // Hiding the result brings back the waiting or progress look for rows that are
                // about to run again.
                item.ShowResult = false; // 重置，让UI重新显示进度状态
            }

            // 标记第一个为执行中
            if (failedItems.Count > 0)
            {
                failedItems[0].IsInProgress = true;
            }

            // 收集失败项的jsonKeys（不用别的索引）
            _importCancellationTokenSource = new CancellationTokenSource();
            var cancellationToken = _importCancellationTokenSource.Token;

            // Key order follows the snapshot, so the service's positions map back onto
            // failedItems.
            var selectedJsonKeys = failedItems.Select(item => item.JsonKey).ToList();

            // 创建进度回调
            var progress = new Progress<ConfigProgressInfo>(ApplyImportProgressFromService);

            // 创建单项完成回调 - 通过index查找对应的UI项
            Action<int, int, ImportResult> itemCompletedAction = (currentIndex, totalCount, result) =>
            {
                // Marshals to the UI thread and blocks the service until the row is updated.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // currentIndex是从1开始的，需要找到对应的UI项
                    var completedItem = failedItems[currentIndex - 1];
                    completedItem.IsInProgress = false;

                    // 更新结果
                    UpdateSingleItemResult(completedItem, result);

                    // 标记下一个为执行中
                    if (currentIndex < totalCount)
                    {
                        // currentIndex is 1-based, so failedItems[currentIndex] is the next row in
                        // the snapshot.
                        failedItems[currentIndex].IsInProgress = true;
                    }
                });
            };

            // 调用导入方法重试失败的配置项
            var results = await _quickConfigService.ImportAllAsync(
                _device,
                CurrentImportFilePath,
                selectedJsonKeys,
                progress,
                itemCompletedAction,
                cancellationToken);

            // Publishes the time-sync refresh when a retried timeSync item now fully succeeds.
            NotifyTimeSyncCardRefreshIfNeeded(selectedJsonKeys, results);

            Application.Current.Dispatcher.Invoke(() =>
            {
                // Writes retried results back by each row's Index, so later completion handling
                // sees them.
                StoreRetryResults(failedItems, results);
                // 设置导入完成
                IsImporting = false;
                IsImportCompleted = true;
                SetImportProgressCompleted(failedItems.Count);
                // Rows not retried keep their earlier success, so this reflects the whole result
                // list.
                HasFailedItems = ImportResultViewModels?.Any(vm => !vm.IsSuccess) ?? false;
                CurrentView = 3;
            });
        }
        catch (OperationCanceledException)
        {
            NLogHelper.LogInfo("用户取消了配置导入重试");
            IsImporting = false;
            IsImportCompleted = false;
            CurrentView = 3;
        }
        catch (Exception ex)
        {
            NLogHelper.LogError($"重试导入配置失败: {ex.Message}", ex, nameof(OnRetryAllFailedItems));
            IsImporting = false;
            IsImportCompleted = false;
            // The earlier results stay on screen and the error is shown over them.
            CurrentView = 3;
            ResultBox.Instance.ShowResult(
                string.Format(ResourceDictionaryManager.GetResource("QuickConfig_RetryFailed"), ex.Message), ResultType.Error, 3, null, GetPlacementTarget());
        }
        finally
        {
            // Clears the retry flag and the token on every path, re-enabling the retry commands.
            IsRetrying = false;
            _importCancellationTokenSource?.Dispose();
            _importCancellationTokenSource = null;
        }
    }


    private async void OnRetrySingleFailedItem(object obj)
    {
        // The parameter must be a result row that did not succeed; anything else is ignored.
        if (obj is not ImportResultViewModel failedItem || failedItem.IsSuccess)
            return;

        IsRetrying = true;
        try
        {
            NLogHelper.LogWarn($"QuickConfig RetrySingleFailedItem start. filePath={CurrentImportFilePath}, jsonKey={failedItem.JsonKey}, deviceSn={_device?.Sn}, deviceModel={_device?.ProductName}");
            if (IsDemoWorkMode)
            {
                await RunDemoModeImportSuccessAsync(new List<string> { failedItem.JsonKey });
                return;
            }

            IsImporting = true;
            IsImportCompleted = false;
            // 重试时立即切换到“导入中”页面，避免View删除后出现白屏。
            CurrentView = 2;
            // Only this row is marked; other rows keep the result icons they already show.
            failedItem.IsInProgress = true;
            failedItem.ShowResult = false; // 重置，让UI重新显示进度状态

            _importCancellationTokenSource = new CancellationTokenSource();
            var cancellationToken = _importCancellationTokenSource.Token;

            var selectedJsonKeys = new List<string> { failedItem.JsonKey };

            var progress = new Progress<ConfigProgressInfo>(ApplyImportProgressFromService);

            // No per-item callback is passed; the row is updated once the whole call returns.
            var results = await _quickConfigService.ImportAllAsync(
                _device,
                CurrentImportFilePath,
                selectedJsonKeys,
                progress,
                null,
                cancellationToken);

            NotifyTimeSyncCardRefreshIfNeeded(selectedJsonKeys, results);

            // Runs on the context the await resumed on; with no result the row is left in
            // progress.
            UpdateSingleItemResult(failedItem, results.FirstOrDefault());

            Application.Current.Dispatcher.Invoke(() =>
            {
                IsImporting = false;
                // Writes the single result back to its position in _importResults.
                StoreRetryResults(new List<ImportResultViewModel> { failedItem }, results);
                IsImportCompleted = true;
                // A single retry counts as one item, so the bar reads 1/1 unless a progress report
                // supplied another total.
                SetImportProgressCompleted(1);
                HasFailedItems = ImportResultViewModels?.Any(vm => !vm.IsSuccess) ?? false;
                CurrentView = 3;
            });
        }
        catch (OperationCanceledException)
        {
            NLogHelper.LogInfo("用户取消了配置导入重试");
            IsImporting = false;
            IsImportCompleted = false;
            // Cancelling keeps the results view, as in retry-all.
            CurrentView = 3;
        }
        catch (Exception ex)
        {
            NLogHelper.LogError($"重试导入配置失败: {ex.Message}", ex, nameof(OnRetrySingleFailedItem));
            IsImporting = false;
            IsImportCompleted = false;
            CurrentView = 3;
            ResultBox.Instance.ShowResult(
                string.Format(ResourceDictionaryManager.GetResource("QuickConfig_RetryFailed"), ex.Message), ResultType.Error, 3, null, GetPlacementTarget());
        }
        finally
        {
            // Runs even after the demo early return, so IsRetrying never stays set.
            IsRetrying = false;
            _importCancellationTokenSource?.Dispose();
            _importCancellationTokenSource = null;
        }
    }

    #endregion

    #region 统计上报

    /// <summary>
    /// 上报快速配置导入结果：
    /// - 选中了云控（cloudServer）时上报一次云控事件
    /// - 选中了非云控项时上报一次快速配置事件
    /// success 表示是否全部导入成功
    /// </summary>
    private void TrackQuickConfigImportResult(IReadOnlyList<string>? selectedJsonKeys, IReadOnlyList<ImportResult>? results)
    {
        // Null results count as success; otherwise every item and every sub-item must have
        // succeeded.
        bool overallSuccess = results == null || results.All(r => r.IsSuccess &&
                                            (r.SubItemResults == null ||
                                             r.SubItemResults.All(s => s.IsSuccess)));
        // Example: keys [cloudServer, network] fire both events below, each carrying the same
        // overall success flag.
        if (selectedJsonKeys.Contains("cloudServer"))
        {
            MonitorControlTrackingUtil.TrackDeviceAction(TerminalControlOperationType.BackupDeviceCloudSettings, _device, overallSuccess,"", "");
        }
        // Fires once when at least one key other than cloudServer was selected, however many there
        // were.
        if (selectedJsonKeys.Any(k => !string.Equals(k, "cloudServer", StringComparison.Ordinal)))
        {
            MonitorControlTrackingUtil.TrackDeviceAction(TerminalControlOperationType.BackupDeviceSettingsDisplayFlow, _device, overallSuccess,"", "");
        }
    }

    #endregion

}
