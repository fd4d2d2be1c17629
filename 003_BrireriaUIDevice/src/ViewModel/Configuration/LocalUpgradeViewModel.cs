/*
 * Drives a page for upgrading or downgrading devices from a local zip package. An imported package
 * has its description JSON parsed and is registered with the UpgradeService singleton, and online
 * devices are then checked in parallel to build the list shown in ListVm. Imports and refreshes
 * share a generation counter, a one-slot semaphore and a replaceable CancellationTokenSource, so a
 * newer run cancels or outdates an older match before its results are merged. Page show, hide and
 * navigate-away calls attach and detach message subscriptions and the service's count callback.
 * Mode chooses the checker, the texts and which packages are shown.
 */
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Windows;
using Base.MessageCenter;
using Config;
using Config.Models;
using Newtonsoft.Json;
using Brireria.Base.FrameRouter.ViewModel;
using Brireria.Base.Log;
using Brireria.Base.TrackingPoint.Helper;
using Brireria.Base.TrackingPoint.Models.Enums;
using Brireria.Base.Uitls.Models;
using Brireria.Base.Utils.Helper;
using Brireria.Bll.Device.Maintenance;
using Brireria.Bll.Model.Upgrade;
using Brireria.Core.Device.Control.Upgrade.Online;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.View;
using Brireria.UI.Device.Models.Upgrade;
using brireria.Core.Device;
using brireria.Core.Device.Model.Device;
using Res = Brireria.Base.Utils.Helper.ResourceDictionaryManager;

namespace Brireria.UI.Device.ViewModel.Configuration;

/// <summary>
/// 本地升级/降级共享 ViewModel，<see cref="Mode"/> 控制分支。
/// </summary>
public sealed class LocalUpgradeViewModel : ViewModelBase, IUpgradeListHost, IRouterViewModelLifecycle, ILocalUpgradeModeApplier
{
    /// <summary>
    /// Upper bound for the parallel device checks in MatchDevicesAsync; with 120 online devices, at
    /// most 50 are checked at the same time.
    /// </summary>
    private const int MaxConcurrency = 50;

    /// <summary>
    /// Each import or refresh increments this value and keeps its own copy. A run whose copy no
    /// longer equals the field has been outdated by a later run and returns without changing the
    /// list.
    /// </summary>
    private int _refreshGeneration;
    /// <summary>
    /// Held as one delegate instance so ClearRefreshUpgradeCountCallback can compare by reference
    /// and clear the service hook only while it still points at this instance.
    /// </summary>
    private readonly Action _refreshCountsCallback;
    /// <summary>
    /// Makes EnsureMessageSubscription add handlers at most once and RemoveMessageSubscription
    /// remove them only after they were added.
    /// </summary>
    private bool _isMessageSubscribed;

    public UpgradeMethodType Mode { get; private set; }
    public UpgradePackagePanelViewModel PackagePanelVm { get; }
    public UpgradeDeviceListViewModel ListVm { get; }
    /// <summary>
    /// Token source of the current device match. CancelMatch and CancelMatchAsync cancel and
    /// dispose it, and import or refresh assigns a new one before starting a match.
    /// </summary>
    private CancellationTokenSource _matchCts = new();
    /// <summary>
    /// Lets only one import or refresh do its match and merge at a time; a waiting run checks its
    /// generation once it gets in.
    /// </summary>
    private readonly SemaphoreSlim _refreshGate = new(1, 1);

    /// <summary>
    /// Serial number to tracking operation, recorded when the upgrade is requested, so the success
    /// message reports the mode that was active then even if Mode has changed. The entry is removed
    /// once tracked.
    /// </summary>
    private readonly Dictionary<string, SettingsOperationType> _upgradeTrackingTypeBySn = new();

    public LocalUpgradeViewModel(UpgradeMethodType mode = UpgradeMethodType.Upgrade)
    {
        Mode = mode;
        NLogHelper.LogInfo(LogModuleType.UI, $"LocalUpgradeViewModel 构造 mode={mode}");
        // The list gets this instance as its host.
        ListVm = new UpgradeDeviceListViewModel(this) { IsShowUpgradePackageCheck = true };

        // Must come after ListVm is created, because it writes ListVm's tooltip flag and success
        // text.
        SyncListModeHints();

        PackagePanelVm = new UpgradePackagePanelViewModel(
            onUploadPath: ImportPackageAsync,
            onPackageSelected: id =>
            {
                // The service selection is updated first, so the header sync and the refresh that
                // follow read the new package.
                UpgradeService.Instance.SelectPackage(id);
                SyncPackageHeader();
                // 点卡片切换包：只重算选中包
                FireAndForgetRefresh();
            },
            onPackageDeleted: (packageId, deletedWasSelected) =>
            {
                // Resyncs with autoSelect so the panel can pick another package. The device list
                // is refetched only when the deleted package was the one on display.
                PackagePanelVm?.SyncFromService(Mode, autoSelect: true);
                SyncPackageHeader();
                if (deletedWasSelected)
                {
                    FireAndForgetRefresh();
                }
            });

        _refreshCountsCallback = () => ListVm.RefreshCounts();
    }

    /// <summary>
    /// Passes disposeOnly so the finalizer disposes the token source without creating a new one.
    /// </summary>
    ~LocalUpgradeViewModel()
    {
        CancelMatch(disposeOnly: true);
        RemoveMessageSubscription();
        NLogHelper.LogInfo(LogModuleType.UI, "LocalUpgradeViewModel 析构");
    }

    public void OnNavigatedTo(Dictionary<string, object>? parameter = null)
    {
        // Only an entry under the key "UpgradeMethodType" that holds an UpgradeMethodType changes
        // the mode; other parameters are ignored.
        if (parameter != null
            && parameter.TryGetValue("UpgradeMethodType", out var modeObj)
            && modeObj is UpgradeMethodType modeFromNav)
        {
            ApplyMode(modeFromNav); // 先应用模式
        }

        NLogHelper.LogInfo(LogModuleType.UI, $"LocalUpgrade OnNavigatedTo mode={Mode}");
    }

    public void OnPageShow()
    {
        NLogHelper.LogInfo(LogModuleType.UI,
            $"LocalUpgrade OnPageShow mode={Mode} localPkgs={UpgradeService.Instance.LocalPackages.Count}");

        // Subscribes to messages and points the service's count refresh at this list. OnPageHide
        // and OnNavigatedAway undo both.
        EnsureMessageSubscription();
        SyncListModeHints();
        UpgradeService.Instance.RefreshUpgradeCount = _refreshCountsCallback;

        PackagePanelVm.SyncFromService(Mode, autoSelect: true);
        SyncPackageHeader();

        foreach (var pkg in UpgradeService.Instance.LocalPackages)
            UpgradeDeviceMatchMerger.SyncInTaskDeviceModels(pkg.Devices);

        var selectedPkg = UpgradeService.Instance.SelectedPackage;
        // Binds the cached devices of a matching package at once, so the page is not empty while
        // the refresh runs.
        if (selectedPkg != null && selectedPkg.Method == Mode && selectedPkg.Devices.Count > 0)
        {
            ListVm.BindDevices(selectedPkg.Devices);
            ListVm.ContentShowType = UpgradeContentShowType.None;
        }

        // Three cases. A selected package of this mode with parsed info starts a refresh. No
        // package, or one of the other mode, shows an empty list with the upload prompt. A package
        // of this mode without info keeps whatever was bound above.
        if (selectedPkg != null && selectedPkg.Method == Mode && selectedPkg.PkgInfo != null)
        {
            FireAndForgetRefresh();
        }
        else if (selectedPkg == null || selectedPkg.Method != Mode)
        {
            ListVm.BindDevices([]);
            ListVm.ContentShowType = UpgradeContentShowType.UploadPackage;
        }

        ListVm.RefreshSelectAllState();
    }

    public void OnPageHide()
    {
        NLogHelper.LogInfo(LogModuleType.UI, "LocalUpgrade OnPageHide");
        // Cancels any running match and detaches the count callback and subscriptions; OnPageShow
        // attaches them again.
        CancelMatch();
        ClearRefreshUpgradeCountCallback();
        RemoveMessageSubscription();
    }

    public bool CanNavigatedAway() => true;

    public void OnNavigatedAway()
    {
        NLogHelper.LogInfo(LogModuleType.UI, "LocalUpgrade OnNavigatedAway");
        CancelMatch();
        ClearRefreshUpgradeCountCallback();
        RemoveMessageSubscription();
    }

    // ── ILocalUpgradeModeApplier ──

    public void ApplyMode(UpgradeMethodType mode)
    {
        // Only Upgrade and Degrade are accepted; any other value throws before any state changes.
        if (mode is not (UpgradeMethodType.Upgrade or UpgradeMethodType.Degrade))
            throw new ArgumentOutOfRangeException(nameof(mode));
        // Applying the same mode again does nothing, so the current selection and list are kept.
        if (Mode == mode) return;

        NLogHelper.LogInfo(LogModuleType.UI, $"Local ApplyMode {Mode} → {mode}");
        // The cleanup uses the old Mode to clear that mode's selection, so it has to run before
        // Mode is reassigned.
        ClearSelectionAndIdleListForCurrentMode();// 先清理当前选中和非执行列表
        Mode = mode;
        SyncListModeHints();

        // 包池与 service 按 mode 隔离：只展示当前 mode 的包，不去别的池子拽包
        PackagePanelVm.SyncFromService(mode, autoSelect: false);
        SyncPackageHeader();

        ListVm.BindDevices([]);
        ListVm.ContentShowType = UpgradeContentShowType.UploadPackage;
    }
    /// <summary>
    /// 升级/降级时UI文案及Tooltip不同
    /// </summary>
    private void SyncListModeHints()
    {
        // The degrade tooltip flag and the success text resource key both follow Mode.
        var degrade = Mode == UpgradeMethodType.Degrade;
        ListVm.IsShowDegradeToolTip = degrade;
        ListVm.UpgradeSuccessText = Res.GetResource(degrade ? "Text_Degrade_Success" : "Upgrade_SuccessText");
    }

    /// <summary>
    /// 交换本地升级降级模式时，清理当前选中包和非执行列表
    /// </summary>
    private void ClearSelectionAndIdleListForCurrentMode()
    {
        UpgradeService.Instance.ClearTabSelectionAndIdleLists(Mode);// 先清理当前选中包和非执行列表

        PackagePanelVm.SyncFromService(Mode, autoSelect: false);//再把UI从service重新获取一次
        SyncPackageHeader();

        // Leaves an empty list with the upload prompt until a package of the new mode is chosen or
        // imported.
        ListVm.BindDevices([]);
        ListVm.ContentShowType = UpgradeContentShowType.UploadPackage;
        NLogHelper.LogInfo(LogModuleType.UI,
            $"Local ClearSelectionAndIdleList mode={Mode} packages={PackagePanelVm.Packages.Count}");
    }

    // ── 本地包流程 ──

    public async Task ImportPackageAsync(string path)
    {
        NLogHelper.LogInfo(LogModuleType.UI, $"Import 开始 file={Path.GetFileName(path)} mode={Mode}");

        // When parsing fails, a failure tip is shown and the method returns before the service or
        // the list is touched.
        if (!TryParseNuzip(path, out var pkgInfo))
        {
            NLogHelper.LogError(LogModuleType.UI, $"Import 解析失败 file={path}");
            ShowPackageExtractFailedTip();
            return; // ★ 不进列表
        }

        var fileName = Path.GetFileName(path);
        // The package is registered before matching so it shows in the panel at once. keepInTask
        // counts devices whose state is past NotStarted and is used only in the log.
        var session = UpgradeService.Instance.AddLocalPackage(path, fileName, pkgInfo, Mode);
        var keepInTask = session.Devices.Count(d => d.UpgradeState != UpgradeState.NotStarted);

        var packageId = session.PackageId;
        // The generation is taken before any await, so any import or refresh started later makes
        // this run stale.
        var myGen = Interlocked.Increment(ref _refreshGeneration);

        // Cancels the match now holding the gate so that it finishes and releases the gate sooner.
        await CancelMatchAsync();
        await _refreshGate.WaitAsync();
        try
        {
            // Passing packageId also makes the check fail when the selected package is no longer
            // the one just imported.
            if (!IsCurrentRefresh(myGen, packageId))
            {
                NLogHelper.LogInfo(LogModuleType.UI, $"Import 跳过（已有更新刷新） packageId={packageId} gen={myGen}");
                return;
            }

            // A new token source owned by this run, so a later CancelMatchAsync can stop this
            // match.
            _matchCts = new CancellationTokenSource();
            var matchCt = _matchCts.Token;

            PackagePanelVm.SyncFromService(Mode, autoSelect: true);
            SyncPackageHeader();
            ListVm.BindDevices(session.Devices);
            // Shows the session's current devices in a Loading state while the match runs.
            ListVm.ContentShowType = UpgradeContentShowType.Loading;

            var fresh = await MatchDevicesAsync(pkgInfo, matchCt);
            // A cancelled match returns without merging or changing the content state.
            if (matchCt.IsCancellationRequested)
            {
                NLogHelper.LogInfo(LogModuleType.UI, $"Import 结束（匹配已取消） packageId={packageId} gen={myGen}");
                return;
            }

            // Checked again after the await, since another run or a package change may have
            // happened during matching.
            if (!IsCurrentRefresh(myGen, packageId))
            {
                NLogHelper.LogInfo(LogModuleType.UI, $"Import 跳过收尾（世代过期） packageId={packageId} gen={myGen}");
                return;
            }

            // The merged result replaces the contents of session.Devices in place, so every holder
            // of that list sees the new entries.
            var merged = UpgradeDeviceMatchMerger.Merge(session.Devices, fresh);
            session.Devices.Clear();
            session.Devices.AddRange(merged);

            PackagePanelVm.SyncFromService(Mode, autoSelect: true);
            SyncPackageHeader();
            ListVm.BindDevices(session.Devices);
            // An empty merge shows NoDevice instead of an empty table.
            ListVm.ContentShowType = merged.Count > 0 ? UpgradeContentShowType.None : UpgradeContentShowType.NoDevice;

            NLogHelper.LogInfo(LogModuleType.UI,
                $"Import 结束 packageId={packageId} matched={fresh.Count} keepInTask={keepInTask} merged={merged.Count}");
        }
        finally
        {
            // Released in finally so an early return or an exception cannot block later imports or
            // refreshes.
            _refreshGate.Release();
        }
    }

    /// <param name="ct">外部取消（如导航离开）；与内部「世代号过期 / 被 Import 顶掉」区分使用</param>
    public async Task RefreshAsync(CancellationToken ct = default)
    {
        var myGen = Interlocked.Increment(ref _refreshGeneration);
        await CancelMatchAsync();
        // If ct is cancelled while waiting, WaitAsync throws before the try, so a gate that was
        // never taken is not released.
        await _refreshGate.WaitAsync(ct);
        try
        {
            // No package id is passed here because a refresh works on whatever package is
            // currently selected.
            if (!IsCurrentRefresh(myGen))
            {
                NLogHelper.LogInfo(LogModuleType.UI, $"LocalRefresh 跳过（已有更新刷新） gen={myGen}");
                return;
            }

            await RefreshAsyncCore(myGen, ct);
        }
        finally
        {
            _refreshGate.Release();
        }
    }

    /// <summary>
    /// Expects the caller to hold _refreshGate and to have cancelled the previous match.
    /// </summary>
    private async Task RefreshAsyncCore(int myGen, CancellationToken ct)
    {
        var pkg = UpgradeService.Instance.SelectedPackage;
        NLogHelper.LogInfo(LogModuleType.UI, $"LocalRefresh 开始 mode={Mode} packageId={pkg?.PackageId} gen={myGen}");

        if (pkg == null || pkg.Method != Mode)
        {
            SyncPackageHeader();
            ListVm.BindDevices([]);
            ListVm.ContentShowType = UpgradeContentShowType.UploadPackage;
            NLogHelper.LogInfo(LogModuleType.UI, "LocalRefresh 结束：无选中包");
            return;
        }

        // A package without parsed info keeps its devices on show but still shows the upload
        // prompt, and no match is run.
        if (pkg.PkgInfo == null)
        {
            SyncPackageHeader();
            ListVm.BindDevices(pkg.Devices);
            ListVm.ContentShowType = UpgradeContentShowType.UploadPackage;
            NLogHelper.LogInfo(LogModuleType.UI, "LocalRefresh 结束：包信息为空");
            return;
        }

        var packageId = pkg.PackageId;
        SyncPackageHeader();

        // The linked source stops the match when either a newer run cancels _matchCts or the
        // caller cancels ct. It is disposed when the method ends.
        _matchCts = new CancellationTokenSource();
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(_matchCts.Token, ct);
        var matchCt = linkedCts.Token;
        // Runs before binding, so the Loading view shows the list after RemoveNotStarted has been
        // applied.
        UpgradeDeviceMatchMerger.RemoveNotStarted(pkg.Devices);

        ListVm.BindDevices(pkg.Devices);
        ListVm.ContentShowType = UpgradeContentShowType.Loading;
        var fresh = await MatchDevicesAsync(pkg.PkgInfo, matchCt);
        if (matchCt.IsCancellationRequested)
        {
            NLogHelper.LogInfo(LogModuleType.UI, $"LocalRefresh 结束（已取消） packageId={packageId} gen={myGen}");
            return;
        }

        // Compared with the packageId captured before the await, so a package switch during
        // matching drops these results.
        if (!IsCurrentRefresh(myGen, packageId))
        {
            NLogHelper.LogInfo(LogModuleType.UI,
                $"LocalRefresh 跳过收尾（世代过期） packageId={packageId} gen={myGen}");
            return;
        }

        var merged = UpgradeDeviceMatchMerger.Merge(pkg.Devices, fresh);
        pkg.Devices.Clear();
        pkg.Devices.AddRange(merged);

        ListVm.BindDevices(pkg.Devices);
        ListVm.ContentShowType = merged.Count > 0 ? UpgradeContentShowType.None : UpgradeContentShowType.NoDevice;
        NLogHelper.LogInfo(LogModuleType.UI,
            $"LocalRefresh 结束 fresh={fresh.Count} merged={merged.Count} packageId={packageId} gen={myGen}");
    }

    public void UpgradeSelected(IEnumerable<string> sns)
    {
        var packageId = UpgradeService.Instance.SelectedPackage?.PackageId;
        // The serial numbers are materialized once, so the log and the loop see the same sequence.
        // packageId is null when nothing is selected.
        var list = sns.ToList();
        NLogHelper.LogInfo(LogModuleType.UI, $"Local UpgradeSelected packageId={packageId} count={list.Count} sns=[{string.Join(",", list)}]");
        foreach (var sn in list)
        {
            RecordTrackingAndUpgrade(sn, packageId);
        }
    }

    public void UpgradeOne(string sn)
    {
        var packageId = UpgradeService.Instance.SelectedPackage?.PackageId;
        NLogHelper.LogInfo(LogModuleType.UI, "Local UpgradeOne sn=" + sn + " packageId=" + packageId);
        RecordTrackingAndUpgrade(sn, packageId);
    }

    public void ShowUpdateExplanation(string sn)
    {
        // Only logs the call.
        NLogHelper.LogInfo(LogModuleType.UI, "Local ShowUpdateExplanation 忽略 sn=" + sn);
    }

    // ── 解析包 ──

    private static bool TryParseNuzip(string filePath, out PkgVersionInfoModel pkgInfo)
    {
        // On every failure path pkgInfo is left as an empty model, never null.
        pkgInfo = new PkgVersionInfoModel();
        if (!GetZipContent(filePath, "package_description.json", out var packageDescription))
            return false;

        // A null deserialization result counts as a parse failure.
        PkgVersionInfoModel? deserializedModel = iJsonConvert.DeserializeObject<PkgVersionInfoModel>(packageDescription);
        if (deserializedModel == null)
            return false;

        // The raw JSON is kept in Content because both device checks in
        // CheckDeviceCanUsePackageAsync receive it.
        deserializedModel.Content = packageDescription;
        deserializedModel.Path = filePath;
        pkgInfo = deserializedModel;
        return true;
    }

    private static void ShowPackageExtractFailedTip()
    {
        ResultBox.Instance.ShowResult(Res.GetResource("Upgrade_ExtractFailed"), ResultType.Failure);
    }

    /// <summary>
    /// Returns false when the entry is missing or when opening or reading throws (missing file, not
    /// a zip). content is empty in that case.
    /// </summary>
    private static bool GetZipContent(string zipPath, string fileName, out string content)
    {
        content = string.Empty;
        try
        {
            using var archive = ZipFile.OpenRead(zipPath);
            var entry = archive.GetEntry(fileName);
            if (entry == null)
            {
                NLogHelper.LogInfo(LogModuleType.UI, $"文件{fileName}不存在");
                return false;
            }

            using var readerObj = new StreamReader(entry.Open());
            content = readerObj.ReadToEnd();
            return true;
        }
        catch (Exception e)
        {
            NLogHelper.LogError(LogModuleType.UI, "读取ZIP文件过程中发生错误: ", e);
        }
        return false;
    }

    private async Task<List<UpgradeDeviceModel>> MatchDevicesAsync(PkgVersionInfoModel pkgInfo, CancellationToken ct)
    {
        // Only Online devices are candidates; a null query result becomes an empty list.
        var onlineDevices = DeviceManager.Instance.QueryDeviceModels(x =>
            x.Status == DeviceStatus.Online)?.ToList() ?? [];
        var fresh = new ConcurrentBag<UpgradeDeviceModel>();
        var skipped = 0;
        if (onlineDevices.Count == 0)
            return [];

        // One package descriptor is built and shared by every matched device. Size is cast to int,
        // and the type is the string code "3" for system packages or empty otherwise.
        var upgradePackage = new GetUpgradePackageResult
        {
            Version = pkgInfo.PkgVersion,
            Size = (int)pkgInfo.Size,
            UpgradePackageType = pkgInfo.IsSystemPackage ? "3" : string.Empty
        };

        var parallelOptions = new ParallelOptions
        {
            MaxDegreeOfParallelism = MaxConcurrency,
            CancellationToken = ct
        };

        try
        {
            await Parallel.ForEachAsync(onlineDevices, parallelOptions, async (item, token) =>
            {
                // Devices already in an upgrade task are counted as skipped and not checked again.
                if (UpgradeService.Instance.IsDeviceInUpgradeTask(item.Sn))
                {
                    Interlocked.Increment(ref skipped);
                    return;
                }

                var result = await CheckDeviceCanUsePackageAsync(item, pkgInfo);
                // A result that arrives after cancellation is thrown away.
                if (ct.IsCancellationRequested)
                    return;

                // Only these four results add the device; any other result leaves it out. Only
                // CanUpgradeWithTransition sets the transitional-version flag.
                switch (result)
                {
                    case CheckIsCanUpgradeResult.CanUpgrade:
                    case CheckIsCanUpgradeResult.CanUpgradeWithTransition:
                    case CheckIsCanUpgradeResult.Force:
                    case CheckIsCanUpgradeResult.Testing:
                        fresh.Add(new UpgradeDeviceModel(item, new UpgradePackageInfo(upgradePackage))
                        {
                            IsNeedUpgradeTransitionalVersion = result == CheckIsCanUpgradeResult.CanUpgradeWithTransition,
                            CheckIsCanUpgradeResult = result
                        });
                        break;
                }
            });
        }
        catch (OperationCanceledException)
        {
            NLogHelper.LogInfo(LogModuleType.UI, "MatchDevices 取消");
        }
        catch (Exception e)
        {
            NLogHelper.LogError(LogModuleType.UI, "MatchDevices 异常", e);
        }

        var list = fresh.ToList();
        NLogHelper.LogInfo(LogModuleType.UI,
            $"MatchDevices online={onlineDevices.Count} skippedInTask={skipped} matched={list.Count} mode={Mode}");
        return list;
    }

    private Task<CheckIsCanUpgradeResult> CheckDeviceCanUsePackageAsync(
        DeviceModel item, PkgVersionInfoModel pkgInfo)
    {
        // Upgrade mode asks UpgradeExecuter with version, description, system flag and supported
        // products. Degrade mode asks DegradeExecuter with description and products only.
        if (Mode == UpgradeMethodType.Upgrade)
        {
            var upgradeExec = new UpgradeExecuter(item, null);
            return upgradeExec.CheckIsCanUpgrade(
                pkgInfo.PkgVersion,
                pkgInfo.Content,
                pkgInfo.IsSystemPackage,
                pkgInfo.CommonSupportProducts);
        }

        if (Mode == UpgradeMethodType.Degrade)
        {
            var degradeExec = new DegradeExecuter(item, null);
            return degradeExec.CheckIsCanDegrade(pkgInfo.Content, pkgInfo.CommonSupportProducts);
        }

        // Any other mode yields Inability, which MatchDevicesAsync does not add to the list.
        NLogHelper.LogError(LogModuleType.UI, $"CheckDeviceCanUsePackage 错误 mode={Mode} sn={item.Sn}");
        return Task.FromResult(CheckIsCanUpgradeResult.Inability);
    }

    private void RecordTrackingAndUpgrade(string sn, string? pkgId)
    {
        // Overwrites any earlier entry for the same serial; a mode other than the two known ones
        // is tracked as an upgrade.
        _upgradeTrackingTypeBySn[sn] = Mode switch
        {
            UpgradeMethodType.Upgrade => SettingsOperationType.DeviceUpgrade,
            UpgradeMethodType.Degrade => SettingsOperationType.DeviceDowngrade,
            _ => SettingsOperationType.DeviceUpgrade
        };

        // pkgId may be null when no package is selected.
        UpgradeService.Instance.Upgrade(sn, pkgId);
        ListVm.RefreshCounts();
    }

    /// <summary>
    /// Builds JSON with model, original version and target version, writing empty strings where
    /// values are null.
    /// </summary>
    private static string BuildUpgradeTrackValue(Brireria.Bll.Model.Upgrade.UpgradeDeviceModel upgradeDevice)
        => JsonConvert.SerializeObject(new
        {
            DeviceModel = upgradeDevice.ProductName ?? string.Empty,
            OriginalVersion = upgradeDevice.TerminalMainVersion ?? string.Empty,
            TargetVersion = upgradeDevice.UpgradePackageInfo?.GetUpgradePackageResult1?.Version ?? string.Empty
        });

    private bool IsCurrentRefresh(int myGen, string? expectedPackageId = null)
    {
        // The field is incremented with Interlocked but read here without it; a mismatch means a
        // newer run began.
        if (myGen != _refreshGeneration) return false;
        // The package check only applies when an expected id is given.
        if (expectedPackageId != null && UpgradeService.Instance.SelectedPackage?.PackageId != expectedPackageId)
            return false;
        return true;
    }

    /// <summary>
    /// Leaves a disposed source in _matchCts. Import and refresh assign a new one before they start
    /// matching.
    /// </summary>
    private async Task CancelMatchAsync()
    {
        try { await _matchCts.CancelAsync(); }
        catch (Exception e) { NLogHelper.LogError(LogModuleType.UI, "LocalUpgrade CancelMatchAsync 异常", e); }
        _matchCts.Dispose();
    }

    /// <summary>
    /// Synchronous form used by lifecycle calls. Unless disposeOnly is set, it puts a fresh source
    /// in place at once.
    /// </summary>
    private void CancelMatch(bool disposeOnly = false)
    {
        try { _matchCts.Cancel(); }
        catch (Exception e) { NLogHelper.LogError(LogModuleType.UI, "LocalUpgrade CancelMatch 异常", e); }
        _matchCts.Dispose();
        if (!disposeOnly)
            _matchCts = new CancellationTokenSource();
    }

    private void ClearRefreshUpgradeCountCallback()
    {
        // Clears the hook only if this instance set it, leaving one set by another page in place.
        if (UpgradeService.Instance.RefreshUpgradeCount == _refreshCountsCallback)
            UpgradeService.Instance.RefreshUpgradeCount = null;
    }

    // ── 消息订阅 ──

    private void EnsureMessageSubscription()
    {
        if (_isMessageSubscribed) return;
        // Each Subscribe here is paired with an Unsubscribe in RemoveMessageSubscription.
        MessageCenter.Instance.Subscribe("DeviceStatusChanged", OnDeviceStatusChanged);
        MessageCenter.Instance.Subscribe("UpgradeDeviceResultChanged", OnUpgradeDeviceResultChanged);
        MessageCenter.Instance.Subscribe("UpgradeStateChanged", OnUpgradeStateChangedMessage);
        CommonAppConfig.AppLanguageChanged += OnAppLanguageChanged;
        _isMessageSubscribed = true;
    }

    private void RemoveMessageSubscription()
    {
        if (!_isMessageSubscribed) return;
        MessageCenter.Instance.Unsubscribe("DeviceStatusChanged", OnDeviceStatusChanged);
        MessageCenter.Instance.Unsubscribe("UpgradeDeviceResultChanged", OnUpgradeDeviceResultChanged);
        MessageCenter.Instance.Unsubscribe("UpgradeStateChanged", OnUpgradeStateChangedMessage);
        CommonAppConfig.AppLanguageChanged -= OnAppLanguageChanged;
        _isMessageSubscribed = false;
    }

    private void OnAppLanguageChanged(object? sender, LanguageType e)
    {
        // Reloads the mode texts and the header so they use the new language's resources.
        SyncListModeHints();
        SyncPackageHeader();
        NLogHelper.LogInfo(LogModuleType.UI,
            $"Local AppLanguageChanged → 刷新 UpgradeSuccessText/PackageHeader mode={Mode}");
    }

    private void OnDeviceStatusChanged(object? data, MessageEventArgs message)
    {
        // Replaces the DeviceModel reference on every local-package entry with the same serial, in
        // all packages and not only the selected one.
        if (message.Data is not DeviceModel device) return;

        // 仅同步 Item.DeviceModel 快照：Status（Online / Updating / Offline）
        foreach (var item in UpgradeService.Instance.LocalPackages.SelectMany(p => p.Devices)
                     .Where(x => x.DeviceModel.Sn == device.Sn))
        {
            item.DeviceModel = device;
        }
    }

    private void OnUpgradeDeviceResultChanged(object? sender, MessageEventArgs e)
    {
        // The payload is the serial number, and only the first matching entry across all local
        // packages is looked at.
        if (e.Data is not string sn)
            return;

        var item = UpgradeService.Instance.LocalPackages.SelectMany(p => p.Devices)
            .FirstOrDefault(x => x.DeviceModel.Sn == sn);
        if (item == null)
            return;

        // 仅升级成功才发埋点
        if (item.UpgradeState != UpgradeState.Success)
            return;

        // Falls back to DeviceUpgrade when no mode was recorded for this serial.
        var actionType = _upgradeTrackingTypeBySn.TryGetValue(sn, out var saved)
            ? saved
            : SettingsOperationType.DeviceUpgrade;
        SettingsTrackingHelper.Track(actionType, BuildUpgradeTrackValue(item));
        _upgradeTrackingTypeBySn.Remove(sn);
        NLogHelper.LogInfo(LogModuleType.UI, $"LocalUpgrade 埋点 sn={sn} type={actionType}");
    }

    private void OnUpgradeStateChangedMessage(object? sender, MessageEventArgs e)
    {
        // Only bool payloads trigger a recount; the value itself is not used.
        if (e.Data is not bool)
            return;
        ListVm.RefreshCounts();
    }

    /// <summary>
    /// The task is discarded; RunRefreshSafeAsync catches and logs its exceptions, so none go
    /// unobserved.
    /// </summary>
    private void FireAndForgetRefresh() => _ = RunRefreshSafeAsync();

    private async Task RunRefreshSafeAsync()
    {
        try { await RefreshAsync(default); }
        catch (OperationCanceledException) { NLogHelper.LogInfo(LogModuleType.UI, "LocalRefresh 已取消"); }
        catch (Exception e) { NLogHelper.LogError(LogModuleType.UI, "LocalRefresh 未观察异常", e); }
    }

    private void SyncPackageHeader()
    {
        var pkg = UpgradeService.Instance.SelectedPackage;
        // A selected package of the other mode clears the header, matching the per-mode separation
        // of the package lists.
        if (pkg == null || pkg.Method != Mode)
            ListVm.SetPackageHeader(null);
        else
            ListVm.SetPackageHeader(pkg);
    }
}
