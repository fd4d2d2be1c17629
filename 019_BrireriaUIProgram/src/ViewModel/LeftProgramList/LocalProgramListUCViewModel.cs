/*
 * View model base for a list of locally stored programs. Three filter flags (all, current, other)
 * are kept mutually exclusive, and each change triggers RefreshPlaylists. A folder-picker command
 * starts an import that runs on a background task while a modal progress window is shown; the
 * number of program entries in the folder's command.json decides between a single and a batch
 * import. When the work finishes, the Closed callback reloads the list from the database, shows
 * the outcome through ResultBox, records a tracking point and publishes refresh messages for the
 * media and document lists. Subclasses supply playlist rows through GetPlayListMetaFromDB and
 * toggle the "PlayListRefresh" subscription with the Ensure/Remove pair.
 */
using BLL.Program;
using Base.MessageCenter;
using Config;
using Config.Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.Practices.Composite.Presentation.Commands;
using Microsoft.WindowsAPICodePack.Dialogs;
using brireria.Core.Device.Model.Device;
using Brireria.Base.Log;
using Brireria.Base.Threading;
using Brireria.Base.TrackingPoint;
using Brireria.Base.TrackingPoint.Helper;
using Brireria.Base.TrackingPoint.Models.Enums;
using Brireria.Base.TrackingPoint.Models.Properties;
using Brireria.Base.Uitls.Models;
using Brireria.Base.Utils.Helper;
using Brireria.Base.Utils.Models;
using Brireria.Bll.ProgramScheduleCommon;
using Brireria.Core.Program.Model.Data;
using Brireria.UI.Common.Component.Controls;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.Helper;
using Brireria.UI.Common.View;
using Brireria.UI.Device.ViewModel;
using Brireria.UI.Program.Models;
using MessageCenter = Base.MessageCenter;

namespace Brireria.UI.Program.ViewModel.LeftProgramList;

public abstract partial class LocalProgramListUCViewModel : ViewModelBase
{
    public const string ConfigKey_LastProgramExportPath = "LastProgramExportPath";

    /// <summary>
    /// Starts true so the list opens with the "all" filter; the setters below keep at most one of
    /// the three flags true.
    /// </summary>
    private bool _isAll = true;

    private bool _isCurrent;

    private bool _isOther;

    private readonly SemaphoreSlim _importSemaphore = new(1, 1);

    /// <summary>
    /// Tracks whether OnPlayListRefreshMessage is registered, so EnsurePlayListRefreshSubscription
    /// and RemovePlayListRefreshSubscription each act at most once per state change.
    /// </summary>
    private bool _playListRefreshSubscribed;
    private bool _isJT;

    protected List<ProgramModel> _allProgramModel { get; set; } = new();

    private Visibility _deviceImportBtnVisibility;

    private ICommand _importLocalProgramCommand;
    private ICommand _OpenDeviceProgramWindowCommand;

    private ICommand _showSearchTextCommand;
    private ICommand _hiddenSearchTextCommand;

    private readonly object _programListDataLoadLock = new();
    private Task<List<ProgramModel>> _programListDataLoadTask;
    private ProgramType? _programListDataLoadProgramType;
    private Guid? _lastLoadScreenUuid;
    private int? _lastLoadImportStatus;
    private string _lastLoadProgramUuid = string.Empty;
    private DeviceModel _oldDeviceModel;
    private DeviceModel _deviceModel;
    private string _lastLoadedProgramListSn;
    private int _editLoadGeneration;
    private ObservableCollection<ProgramModel> _playLists;

    public bool IsAll
    {
        get => _isAll;
        set
        {
            // SetProperty returns true only when the value actually changes, so assigning the same
            // value again neither clears siblings nor refreshes the list.
            if (SetProperty(ref _isAll, value))
            {
                // Only switching a flag on clears the others; switching it off can leave all three
                // false. Example: with IsCurrent true, setting IsAll true clears _isCurrent,
                // leaves _isOther false and refreshes once.
                if (value)
                {
                    // 互斥控制
                    if (SetProperty(ref _isCurrent, false))
                    {
                        RaisePropertyChanged(nameof(IsCurrent));
                    }

                    if (SetProperty(ref _isOther, false))
                    {
                        RaisePropertyChanged(nameof(IsOther));
                    }
                }
                // These notifications are raised even when the sibling flags did not change, for
                // example when IsAll is set to false.
                RaisePropertyChanged(nameof(IsCurrent));
                RaisePropertyChanged(nameof(IsOther));
                // The refresh runs after every flag is settled, so filtering sees the final
                // combination.
                RefreshPlaylists();
            }
        }
    }

    public bool IsCurrent
    {
        get => _isCurrent;
        set
        {
            // Same exclusivity pattern as IsAll, but sibling notifications are raised only when a
            // sibling actually changed.
            if (SetProperty(ref _isCurrent, value))
            {
                if (value)
                {
                    if (SetProperty(ref _isAll, false))
                    {
                        RaisePropertyChanged(nameof(IsAll));
                    }

                    if (SetProperty(ref _isOther, false))
                    {
                        RaisePropertyChanged(nameof(IsOther));
                    }
                }
                RefreshPlaylists();
            }
        }
    }

    public bool IsOther
    {
        get => _isOther;
        set
        {
            // Same exclusivity pattern: turning on "other" clears "all" and "current" before the
            // list is refreshed.
            if (SetProperty(ref _isOther, value))
            {
                if (value)
                {
                    if (SetProperty(ref _isAll, false))
                    {
                        RaisePropertyChanged(nameof(IsAll));
                    }

                    if (SetProperty(ref _isCurrent, false))
                    {
                        RaisePropertyChanged(nameof(IsCurrent));
                    }
                }
                RefreshPlaylists();
            }
        }
    }

    #region 本地节目列表

    private bool _isShowSearchBtn = true;
    private bool _addButtonIsEnable = true;

    public ICommand ImportLocalProgramCommand
    {
        get
        {
            // The command is created lazily on first access, and its can-execute predicate always
            // returns true, so it never disables the import button.
            return _importLocalProgramCommand ??= new DelegateCommand<object>(
                    OnImportLocalProgram,
                    arg => true);
        }
    }

    /// <summary>
    /// Flow: pick a folder starting at the last used path, reject empty or missing paths, remember
    /// the choice, then run the import.
    /// </summary>
    public void OnImportLocalProgram(object obj)
    {
        // IsFolderPicker makes the user choose a directory, because the import reads a
        // command.json inside the chosen folder.
        var dialog = new CommonOpenFileDialog
        {
            AllowNonFileSystemItems = true,
            IsFolderPicker = true,
            Title = ResourceDictionaryManager.GetResource("Program_EditImport", null),
            Multiselect = false,
        };

        var exportDir = GetLastExportPath();
        dialog.InitialDirectory = exportDir;
        // Closing the dialog without confirming returns before the saved path is touched.
        if (dialog.ShowDialog() != CommonFileDialogResult.Ok)
        {
            return;
        }

        string selectedPath = dialog.FileName;
        // A path that is not an existing directory is only logged; the user sees no message.
        if (string.IsNullOrEmpty(selectedPath) || !Directory.Exists(selectedPath))
        {
            NLogHelper.LogError("selectedPath unvalid");
            return;
        }

        // The folder is remembered before the import runs, so it is kept even when the import
        // later fails or is canceled.
        SaveLastExportPath(selectedPath);

        ExcuteImportPlayList(selectedPath);
    }

    /// <summary>
    /// Copies duration, width, height and size from the database record onto the model already in
    /// _allProgramModel, so existing bindings keep the same object; if either the model or the
    /// record is missing, it only logs both uuids.
    /// </summary>
    private void UpdateImportDeviceProgram(string uuid)
    {
        var model = _allProgramModel.FirstOrDefault(x => x.Uuid == uuid);
        var under = PlayListService.Instance.GetPlayListDataByUuid(uuid);
        if (model != null && under != null)
        {
            NLogHelper.LogDebug($"节目测试：导入成功 SubscribePlayListRefresh {uuid} {model.Name}");
            var data = ConvertToProgramModel(under);
            model.TotalDuration = data.TotalDuration;
            model.Width = data.Width;
            model.Height = data.Height;
            model.Size = data.Size;
        }
        else
        {
            NLogHelper.LogDebug($"节目测试：导入成功 SubscribePlayListRefresh {uuid}|{model?.Uuid}|{under?.Uuid}");
        }
    }
    #endregion

    #region 其他字段

    public ProgramModel ScheduleProgramModel { get; set; }

    public bool IsJT
    {
        get { return _isJT; }
        set { SetProperty(ref _isJT, value); }
    }

    /// <summary>
    /// 去登陆的回调
    /// </summary>
    public Action LoginAction { get; set; }

    #endregion

    protected LocalProgramListUCViewModel()
    {
        // Subscribing to the static theme event lets item text colors follow theme switches.
        CommonAppConfig.AppThemeTypeChanged += OnAppThemeTypeChanged;
    }

    /// <summary>
    /// Does nothing while PlayLists is null; otherwise every listed item recomputes its text box
    /// foreground.
    /// </summary>
    private void OnAppThemeTypeChanged(object sender, AppThemeType e)
    {
        if (PlayLists == null)
        {
            return;
        }

        foreach (ProgramModel item in PlayLists)
        {
            item.UpdateTextBoxForeground();
        }
    }

    public Visibility DeviceImportBtnVisibility
    {
        get => _deviceImportBtnVisibility;
        set => SetProperty(ref _deviceImportBtnVisibility, value);
    }

    /// <summary>
    /// Always yields the Standard terminal type string; TrackProgramManagement converts it straight
    /// back to the enum.
    /// </summary>
    private string GetTerminalType()
    {
        return OperationTypeConverter.ToTerminalTypeString(TerminalType.Standard);
    }

    /// <summary>
    /// The properties are built inside a factory delegate, so the payload is only constructed when
    /// TryTrackProgramManagement invokes it.
    /// </summary>
    private void TrackProgramManagement(ProgramManagementOperationType operationType, string programName, bool success, string reason = "", string value = "", int solutionHeight = 0, int solutionWidth = 0, string solutionSizeType = "自定义")
    {
        TrackingPointManager.Instance.TryTrackProgramManagement(
            operationType,
            () =>
            {
                TerminalType terminalType = OperationTypeConverter.ToTerminalType(GetTerminalType());

                var properties = new ProgramManagementProperties(operationType, terminalType)
                {
                    ProgramName = programName,
                };

                // A solution is attached when either dimension is positive and is formatted height
                // first, e.g. 1080 and 1920 give "1080*1920"; every call in this class passes 0
                // for both, so none is attached.
                if (solutionHeight > 0 || solutionWidth > 0)
                {
                    properties.WithSolution($"{solutionHeight}*{solutionWidth}", solutionSizeType);
                }

                return properties;
            });
    }

    private void _itemsView_CurrentChanged(object sender, EventArgs e)
    {

    }

    /// <summary>
    /// Subclasses return the playlist rows stored in the database for the requested program type.
    /// </summary>
    protected abstract List<Core.Program.Model.Data.PlayListData> GetPlayListMetaFromDB(Core.Program.Model.Data.ProgramType programType);

    /// <summary>
    /// Idempotent: the flag prevents a second registration that would run the handler twice for
    /// each message.
    /// </summary>
    protected void EnsurePlayListRefreshSubscription()
    {
        if (_playListRefreshSubscribed)
        {
            return;
        }

        MessageCenter.MessageCenter.Instance.Subscribe(
            "PlayListRefresh",
            OnPlayListRefreshMessage);
        _playListRefreshSubscribed = true;
    }

    /// <summary>
    /// No-op when not subscribed; it passes the same method group so the registered handler is
    /// matched.
    /// </summary>
    protected void RemovePlayListRefreshSubscription()
    {
        if (!_playListRefreshSubscribed)
        {
            return;
        }

        MessageCenter.MessageCenter.Instance.Unsubscribe(
            "PlayListRefresh",
            OnPlayListRefreshMessage);
        _playListRefreshSubscribed = false;
    }

    private ProgramModel _selectedProgram;
    private bool _isMultiSelect;

    private bool _isShowSearchNoneText;

    private bool _isShowSearchText;

    private bool _isShowProgramNone;

    private bool _isShowOtherProgram;

    private bool _isShowCurrentProgram;

    private string _searchText;

    private ICollectionView _itemsView;

    protected Action<String, int, String> RightButtonPlayListAction;

    private string _renamePlayListName;
    private ProgramModel _renameProgramModel;
    private ICommand _addPlayListCommand;
    private ICommand _batchExportPlayListCommand;
    private ICommand _itemClickCommand;

    // ---- AI 节目状态轮询 ----
    private bool _aiStatusSubscribed;

    private long _aiStatusRefreshGenerationSeq;
    private readonly System.Collections.Generic.Dictionary<string, long> _aiStatusRefreshGenerations =
        new System.Collections.Generic.Dictionary<string, long>(StringComparer.Ordinal);

    ~LocalProgramListUCViewModel()
    {
        CommonAppConfig.AppThemeTypeChanged -= OnAppThemeTypeChanged;
    }

    #region 导入逻辑
    /// <summary>
    /// Starts the import worker, then blocks on the modal progress window; the worker, the cancel
    /// button and the Closed callback coordinate through the captured cts, progressUpdater and
    /// isBatchImport.
    /// </summary>
    private void ExcuteImportPlayList(string selectedPath)
    {
        // Existing names are snapshotted on the UI thread before the worker starts; when PlayLists
        // is null an empty list is passed.
        var allProgramNames = PlayLists?.Select(program => program.Name).ToList() ?? new List<string>();

        ProgressWindow progressWindow = new ProgressWindow();
        progressWindow.WindowTitle = ResourceDictionaryManager.GetResource("Program_EditImport");
        progressWindow.StaticText = ResourceDictionaryManager.GetResource("Program_Import_Running");
        progressWindow.IsCancelButtonVisible = true;
        // One token source is shared: the cancel button sets it, while the worker and the Closed
        // callback read IsCancellationRequested.
        var cts = new CancellationTokenSource();

        // Both are assigned by the worker once the item count is known; until then a confirmed
        // cancel just cancels the token and closes the window.
        ImportExportProgressUiUpdater progressUpdater = null;
        bool isBatchImport = false;

        // 设置取消按钮命令
        progressWindow.CancelCommand = new RelayCommand((_) =>
        {
            // The cancel button only opens a confirmation dialog; the token is cancelled only from
            // ConfirmCallback.
            var confirmDialog = new DialogWindow(true);
            var confirmContext = confirmDialog.DataContext as DialogBoxViewModel;
            if (confirmContext != null)
            {
                confirmContext.SetDialogType(DialogType.WithTitle, "");
                // The tip text depends on isBatchImport at click time, so a cancel before the
                // count is known shows the single-import tip.
                confirmContext.Content = isBatchImport
                    ? ResourceDictionaryManager.GetResource("Program_BatchImport_CancelConfirmTip")
                    : ResourceDictionaryManager.GetResource("Program_Import_CancelConfirmTip");

                // 确认取消操作
                confirmContext.ConfirmCallback = () =>
                {
                    // Once the updater exists, it is disposed together with cancelling and
                    // closing.
                    if (progressUpdater != null)
                    {
                        ConfirmCancelImportExport(cts, progressUpdater, progressWindow);
                    }
                    else
                    {
                        cts.Cancel();
                        if (progressWindow.IsVisible)
                            progressWindow.Close();
                    }
                };
                confirmDialog.ShowDialog();
            }
        });

        // The worker returns a PlayListImportJobResult, and the Closed callback receives it to
        // report the outcome.
        TaskAsyncHelper.RunWithParam<PlayListImportJobResult, Action<ProgressStatus, int, string>>(
            (taskStatusAction) =>
                {
                // The count comes from the ProgramInfos in command.json; unreadable data yields 0,
                // which is handled as an empty import.
                int importCount = GetProgramImportItemCount(selectedPath);
                if (importCount == 0)
                {
                    return new PlayListImportJobResult { IsEmpty = true };
                }
                // Cancellation is checked both before and after the UI setup; a canceled result
                // reports 0 of importCount done.
                if (cts.IsCancellationRequested)
                {
                    return new PlayListImportJobResult
                    {
                        IsBatch = importCount > 1,
                        BatchOutcome = new BatchPlayListImportOutcome { Result = BatchImportExportResult.CanceledResult(0, importCount) }
                    };
                }

                // More than one entry means batch: with 3 entries the batch text is formatted with
                // 0 and 3.
                isBatchImport = importCount > 1;
                // The updater is created on the UI thread because it drives the progress window.
                UiDispatcherProvider.Invoke(() =>
                {
                    progressUpdater = new ImportExportProgressUiUpdater(progressWindow, isBatch: isBatchImport, isExport: false);
                    UpdateImportExportProgressText(progressWindow, isBatchImport, false, 0, importCount);
                }, UiDispatchPriority.Normal);

                if (cts.IsCancellationRequested)
                {
                    return new PlayListImportJobResult
                    {
                        IsBatch = isBatchImport,
                        BatchOutcome = new BatchPlayListImportOutcome { Result = BatchImportExportResult.CanceledResult(0, importCount) }
                    };
                }

                if (isBatchImport)
                {
                    // Local copy captured by the progress lambda that BatchPlayListImportBLL calls
                    // with completed, total and percent.
                    var updater = progressUpdater!;
                    var outcome = BatchPlayListImportBLL.Import(
                        selectedPath,
                        allProgramNames,
                        onProgress: (completed, total, pct) => updater.ReportBatch(completed, total, pct),
                        ct: cts.Token);

                    return new PlayListImportJobResult
                    {
                        IsBatch = true,
                        BatchOutcome = outcome
                    };
                }

                var singleUpdater = progressUpdater!;
                // Single import reports each status through ReportSingle, which turns a stage and
                // its progress into the window's percentage.
                var single = PlayListImportBLL.ImportPlayList(
                    selectedPath,
                    allProgramNames,
                    (taskStatus, progress, errorMsg) =>
                    {
                        singleUpdater.ReportSingle(taskStatus, progress, (status, prog) =>
                        {
                            // On failure, the progress bar is left as is and an alarm is shown,
                            // preferring the BLL message; no alarm appears once cancellation was
                            // requested, because the Closed callback shows the canceled tip
                            // instead.
                            if (status == ProgressStatus.Failed)
                            {
                                if (!cts.IsCancellationRequested)
                                {
                                    if (!string.IsNullOrEmpty(errorMsg))
                                    {
                                        ResultBox.Instance.ShowResult(errorMsg, ResultType.Alarm, 3);
                                    }
                                    else
                                    {
                                        ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Program_Import_Failed_Retry"), ResultType.Alarm, 3);
                                    }
                                }
                                return;
                            }

                            // The overall value is truncated to int when it is assigned to the
                            // window.
                            var overallProgress = ImportExportShared.CalculateOverallProgress(status, prog);
                            progressWindow.ProgressValue = (int)overallProgress;
                        });
                    },
                    cts.Token);
                return new PlayListImportJobResult
                {
                        IsBatch = false,
                        SingleResult = single
                    };
                },
                null,
                Closed: (job) =>
                {
                    // Runs after the worker finishes; the IsVisible check covers the case where a
                    // confirmed cancel already closed the window.
                    if (progressUpdater != null)
                    {
                        CloseImportExportProgressWindow(progressUpdater, progressWindow);
                    }
                    else if (progressWindow.IsVisible)
                        progressWindow.Close();

                    // A null job gets the same "no program" alarm as an empty folder.
                    if (job == null || job.IsEmpty)
                    {
                        ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Program_BatchImport_NoProgram"), ResultType.Alarm, 3);
                        return;
                    }

                    // Batch outcomes, including canceled ones, are reported by
                    // HandleBatchImportResult.
                    if (job.IsBatch)
                    {
                        HandleBatchImportResult(job.BatchOutcome!, cts);
                        return;
                    }

                    var result = job.SingleResult;
                    // On a canceled single import the list is reloaded only when playlist data
                    // came back, meaning something was stored.
                    if (cts.IsCancellationRequested)
                    {
                        ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Program_Import_Canceled"), ResultType.Tip, 3);
                        if (result.pl != null)
                        {
                            LoadPlayListFromDB();
                        }
                        return;
                    }

                    // Tracking is recorded for both success and failure; the program name is empty
                    // when no playlist came back.
                    TrackProgramManagement(
                        operationType: ProgramManagementOperationType.Import,
                        programName: result.pl?.Name ?? "",
                        success: result.success,
                        reason: result.success ? "" : ResourceDictionaryManager.GetResource("Program_Import_Failed_Retry"),
                        solutionHeight: 0,
                        solutionWidth: 0);

                    if (result.success)
                    {
                        NLogHelper.LogDebug("节目测试：导入完成");

                        // 导入成功后，更新设备相关节目为当前导入的节目，避免误判为其他设备
                        if (DeviceModel != null && result.pl != null)
                        {
                            NLogHelper.LogDebug("节目导入更新关联关系Sn=" + DeviceModel.Sn + ",Uuid=" + result.pl.Uuid);
                            PlayListService.Instance.UpdateDeviceRelatedProgram(DeviceModel.Sn, result.pl.Uuid);
                        }

                        LoadPlayListFromDB();

                        // 检查是否是自制节目升级
                        if (result.isSelfProgramUpgrade)
                        {
                            ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("SelfProgramUpgradeTooltip"), ResultType.Tip, 3);
                        }
                        else
                        {
                            ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Program_Import_SuccessTip"), ResultType.Finish, 3);
                        }

                        // 刷新媒体列表，让"已关联"状态更新
                        MessageCenter.MessageCenter.Instance.Publish(this, new MessageEventArgs("RefreshMediaList"));
                        MessageCenter.MessageCenter.Instance.Publish(this, new MessageEventArgs("RefreshDocumentList"));
                    }
                },
                enableBusy: false);

        // 显示进度窗口
        progressWindow.ShowDialog();
    }

    /// <summary>
    /// Reports a batch import as canceled, failed or succeeded; the list is reloaded and other
    /// lists are told to refresh only when at least one program was stored.
    /// </summary>
    private void HandleBatchImportResult(BatchPlayListImportOutcome outcome, CancellationTokenSource cts)
    {
        if (outcome == null) { return; }

        var r = outcome.Result;
        // Either the BLL outcome or the token counts as canceled, since cancellation may be
        // requested after the BLL returned.
        if (r.Outcome == BatchImportExportOutcome.Canceled || cts.IsCancellationRequested)
        {
            ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Program_Import_Canceled"), ResultType.Tip, 3);
            // Partial work is kept: e.g. if 2 of 5 programs were imported before cancel, the list
            // is still reloaded and refreshed.
            if (r.CompletedCount > 0 || outcome.FirstImported != null)
            {
                LoadPlayListFromDB();
                MessageCenter.MessageCenter.Instance.Publish(this, new MessageEventArgs("RefreshMediaList"));
                MessageCenter.MessageCenter.Instance.Publish(this, new MessageEventArgs("RefreshDocumentList"));
            }
            return;
        }

        // Only the first failing item is reported, through a format taking its name and error
        // message; programs imported before it stay and trigger a reload.
        if (r.Outcome == BatchImportExportOutcome.Failed)
        {
            var fi = r.FailedItem;
            var fmt = ResourceDictionaryManager.GetResource("Program_BatchImport_FailedItem");
            ResultBox.Instance.ShowResult(
                string.Format(fmt, fi?.Name ?? string.Empty, fi?.ErrorMessage ?? ResourceDictionaryManager.GetResource("Program_Import_Failed_Retry")),
                ResultType.Alarm,
                3);

            TrackProgramManagement(
                operationType: ProgramManagementOperationType.Import,
                programName: fi?.Name ?? "",
                success: false,
                reason: fi?.ErrorMessage ?? ResourceDictionaryManager.GetResource("Program_Import_Failed_Retry"),
                solutionHeight: 0,
                solutionWidth: 0);

            if (r.CompletedCount > 0)
            {
                LoadPlayListFromDB();
                MessageCenter.MessageCenter.Instance.Publish(this, new MessageEventArgs("RefreshMediaList"));
                MessageCenter.MessageCenter.Instance.Publish(this, new MessageEventArgs("RefreshDocumentList"));
            }
            return;
        }

        // Success path: tracking and the device relation use FirstImported only, even when several
        // programs were imported.
        var imported = outcome.FirstImported;
        TrackProgramManagement(
            operationType: ProgramManagementOperationType.Import,
            programName: imported?.Name ?? "",
            success: true,
            reason: "",
            solutionHeight: 0,
            solutionWidth: 0);

        if (DeviceModel != null && imported != null)
        {
            PlayListService.Instance.UpdateDeviceRelatedProgram(DeviceModel.Sn, imported.Uuid);
        }

        LoadPlayListFromDB();
        // IsTooltip selects the self-made program upgrade tip instead of the normal success tip.
        if (outcome.IsTooltip)
        {
            ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("SelfProgramUpgradeTooltip"), ResultType.Tip, 3);
        }
        else
        {
            ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Program_Import_SuccessTip"), ResultType.Finish, 3);
        }

        MessageCenter.MessageCenter.Instance.Publish(this, new MessageEventArgs("RefreshMediaList"));
        MessageCenter.MessageCenter.Instance.Publish(this, new MessageEventArgs("RefreshDocumentList"));
    }

    /// <summary>
    /// The token is cancelled before the updater is disposed and the window is closed, so the
    /// worker is already told to stop when progress reporting ends.
    /// </summary>
    private static void ConfirmCancelImportExport(
        CancellationTokenSource cts,
        ImportExportProgressUiUpdater progressUpdater,
        ProgressWindow progressWindow)
    {
        cts.Cancel();
        progressUpdater.Dispose();
        if (progressWindow.IsVisible) progressWindow.Close();
    }

    /// <summary>
    /// Same teardown as a confirmed cancel, without touching the token; used when the worker
    /// finishes.
    /// </summary>
    private static void CloseImportExportProgressWindow(
        ImportExportProgressUiUpdater progressUpdater,
        ProgressWindow progressWindow)
    {
        progressUpdater.Dispose();
        if (progressWindow.IsVisible) progressWindow.Close();
    }

    #endregion

    #region 导出逻辑

    /// <summary>
    /// Resolves the import root for the selected folder and counts the program entries listed in
    /// its command.json; null data gives 0.
    /// </summary>
    private static int GetProgramImportItemCount(string selectedPath)
    {
        var importPath = ImportExportShared.GetImportPath(selectedPath, "");
        var jsonFileData = PlayListImportBLL.GetJsonFileData(Path.Combine(importPath, "command.json"));
        return jsonFileData?.ProgramInfos.Count ?? 0;
    }

    /// <summary>
    /// Batch texts are formatted with completed and total, e.g. 0 and 3 at start; single texts are
    /// used as they are.
    /// </summary>
    private static void UpdateImportExportProgressText(ProgressWindow window, bool isBatch, bool isExport, int completed, int total)
    {
        var key = isBatch
            ? (isExport ? "Program_Export_Running_Batch" : "Program_Import_Running_Batch")
            : (isExport ? "Program_Export_Running" : "Program_Import_Running");
        window.StaticText = isBatch
            ? string.Format(ResourceDictionaryManager.GetResource(key), completed, total)
            : ResourceDictionaryManager.GetResource(key);
    }

    #endregion

    /// <summary>
    /// Carries the worker's result to the Closed callback: IsEmpty ends handling, otherwise IsBatch
    /// decides whether BatchOutcome or SingleResult is read.
    /// </summary>
    internal sealed class PlayListImportJobResult
    {
        public bool IsEmpty { get; init; }
        public bool IsBatch { get; init; }
        public BatchPlayListImportOutcome BatchOutcome { get; init; }
        /// <summary>
        /// Success flag, self-made program upgrade flag and the imported playlist, which may be
        /// null when nothing was stored.
        /// </summary>
        public (bool success, bool isSelfProgramUpgrade, PlayListData pl) SingleResult { get; init; }
    }
}
