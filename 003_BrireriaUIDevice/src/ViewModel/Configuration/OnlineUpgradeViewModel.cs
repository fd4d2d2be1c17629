/*
 * Drives the online-upgrade page. On page show it binds the shared online device list held by
 * UpgradeService, then starts a background refresh that probes each online device in parallel for
 * an upgrade package and merges the results back into that shared list. Upgrades are handed to
 * UpgradeService by serial number, and a tracking event is sent when a later result message
 * reports a successful install. Page hide and navigate-away cancel the probe, detach the count
 * callback and unsubscribe; OnPageShow subscribes again. Each refresh cancels the previous probe
 * before starting its own.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Windows;
using brireria.Core.Device;
using brireria.Core.Device.Model.Protocol;
using Brireria.Core.Device.Control.Upgrade.Online;
using brireria.Core.Device.Model.Device;
using Base.MessageCenter;
using Brireria.Base.TrackingPoint.Models.Enums;
using Brireria.Base.Uitls.Models;
using Brireria.Bll.Device.Maintenance;
using Config;
using Config.Models;
using Brireria.Base.TrackingPoint.Helper;
using Brireria.Base.Log;
using Brireria.Base.Utils.Helper;
using Brireria.Base.FrameRouter.ViewModel;
using Brireria.Bll.Model.Upgrade;
using Brireria.UI.Device.Models.Upgrade;
using Brireria.UI.Device.View.Configuration;
using System.Windows.Threading;

namespace Brireria.UI.Device.ViewModel.Configuration;

/// <summary>
/// 在线升级
/// </summary>
public sealed class OnlineUpgradeViewModel : ViewModelBase, IUpgradeListHost, IRouterViewModelLifecycle
{
      #region 构造
    
    /// <summary>
    /// Caps how many package lookups RefreshAsync runs at the same time.
    /// </summary>
    private const int MaxConcurrency = 50;
    /// <summary>
    /// Created once, so ClearRefreshUpgradeCountCallback can compare by reference and clear the
    /// service's callback only while it is still this instance's delegate.
    /// </summary>
    private readonly Action _refreshCountsCallback;
    /// <summary>
    /// Keeps subscription idempotent: handlers are added at most once and removed only when added.
    /// </summary>
    private bool _isMessageSubscribed = false;
    public UpgradeDeviceListViewModel ListVm { get; }

    /// <summary>
    /// Filled when an upgrade is started and consumed when the install-success result message
    /// arrives for the same serial number.
    /// </summary>
    private readonly Dictionary<string, Base.TrackingPoint.Models.Enums.SettingsOperationType> _upgradeTrackingTypeBySn = new();
    /// <summary>
    /// Replaced by RefreshAsync and by CancelProbe(false), so code must read the field each time
    /// rather than keep an old token.
    /// </summary>
    private CancellationTokenSource _probeCts = new CancellationTokenSource();

    public OnlineUpgradeViewModel()
    {
        NLogHelper.LogInfo(LogModuleType.Device, "OnlineUpgradeViewModel 构造");
        this.ListVm = new UpgradeDeviceListViewModel(this);
        _refreshCountsCallback = () => ListVm.RefreshCounts();
    }

    #region 析构

    ~OnlineUpgradeViewModel()
    {
        this.CancelProbe(disposeOnly: true);
        this.RemoveMessageSubscription();
        NLogHelper.LogInfo(LogModuleType.Device, "OnlineUpgradeViewModel 析构");
    }
    #endregion 析构
    #endregion 构造
    #region 页面/路由生命周期（IRouterViewModelLifecycle）

    public void OnNavigatedTo(Dictionary<string, object>? parameter = null)
    {
        NLogHelper.LogInfo(LogModuleType.Device, "OnlineUpgrade OnNavigatedTo");
    }

    /// <summary>
    /// 再次进入页面：先绑定静态设备列表（在线设备），再探测升级包并合并刷新。
    /// </summary>
    public void OnPageShow()
    {
        NLogHelper.LogInfo(LogModuleType.Device,
            $"OnlineUpgrade OnPageShow onlineDevices={UpgradeService.Instance.Online.Devices.Count}");

        // Subscribes before binding and refreshing, so status and result messages that arrive
        // during the probe are handled.
        EnsureMessageSubscription();
        ListVm.UpgradeSuccessText = ResourceDictionaryManager.GetResource(nameof(Brireria.UI.Device.Resources.Upgrade.Upgrade_SuccessText));

        // Lets the service trigger count refreshes while the page is visible;
        // ClearRefreshUpgradeCountCallback detaches it on hide.
        UpgradeService.Instance.RefreshUpgradeCount = _refreshCountsCallback;

        UpgradeDeviceMatchMerger.SyncInTaskDeviceModels(UpgradeService.Instance.Online.Devices);

        // A non-empty shared list is shown at once; when it is empty, the content state is left
        // for the refresh to set.
        if (UpgradeService.Instance.Online.Devices.Count > 0)
        {
            ListVm.BindDevices(UpgradeService.Instance.Online.Devices);
            ListVm.ContentShowType = UpgradeContentShowType.None;
        }

        // Not awaited, so OnPageShow returns at once and the select-all state below is computed
        // from the list before probe results arrive.
        FireAndForgetRefresh();
        ListVm.RefreshSelectAllState();
    }

    /// <summary>
    /// 页面隐藏：取消探测并清理回调/订阅。
    /// </summary>
    public void OnPageHide()
    {
        NLogHelper.LogInfo(LogModuleType.Device, "OnlineUpgrade OnPageHide");

        // Passing false creates a fresh source, so a later RefreshAsync has a live source to
        // cancel and dispose.
        this.CancelProbe(disposeOnly: false);
        this.ClearRefreshUpgradeCountCallback();
        this.RemoveMessageSubscription();
    }

    public bool CanNavigatedAway() => true;

    public void OnNavigatedAway()
    {
        NLogHelper.LogInfo(LogModuleType.Device, "OnlineUpgrade OnNavigatedAway");

        this.CancelProbe(disposeOnly: false);
        this.ClearRefreshUpgradeCountCallback();
        this.RemoveMessageSubscription();
    }

    #endregion 页面/路由生命周期
    #region 刷新
    /// <summary>
    /// 异步刷新在线设备升级信息
    /// </summary>
    /// <param name="ct">取消令牌</param>
    /// <returns>异步任务</returns>
    public async Task RefreshAsync(CancellationToken ct = default)
    {
        NLogHelper.LogInfo(LogModuleType.Device, "OnlineRefresh 开始");

        // Cancels and disposes the previous source before replacing it; an in-flight refresh sees
        // its linked token cancelled and exits through its cancellation paths.
        await this.CancelProbeAsync();
        _probeCts = new CancellationTokenSource();

        // The probe stops when either the page cancels or the caller's token fires.
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(_probeCts.Token, ct);
        var probeCt = linkedCts.Token;

        // Clears not-started entries from the shared list and shows the loading state before the
        // probe begins.
        UpgradeDeviceMatchMerger.RemoveNotStarted(UpgradeService.Instance.Online.Devices);
        ListVm.BindDevices(UpgradeService.Instance.Online.Devices);
        ListVm.ContentShowType = UpgradeContentShowType.Loading;

        // Takes a snapshot of online devices; a null query result becomes an empty list.
        var onlineDevices = DeviceManager.Instance
            .QueryDeviceModels(x => x.Status == DeviceStatus.Online)?.ToList()
            ?? new List<DeviceModel>();

        int skipped = 0;
        var domainUrl = Config.CommonUrl.DomainUrl;
        // Without a domain URL no probe runs, and the loading state set above is replaced with
        // NotNetwork.
        if (string.IsNullOrWhiteSpace(domainUrl))
        {
            NLogHelper.LogInfo(LogModuleType.Device, "OnlineRefresh 跳过：云端节点未就绪");
            ListVm.BindDevices(UpgradeService.Instance.Online.Devices);
            ListVm.ContentShowType = UpgradeContentShowType.NotNetwork;
            return;
        }

        // A concurrent bag because the loop body adds from parallel tasks.
        var fresh = new ConcurrentBag<UpgradeDeviceModel>();

        // With no online devices the probe is skipped and the merge below runs with an empty fresh
        // list.
        if (onlineDevices.Count > 0)
        {
            var parallelOptions = new ParallelOptions
            {
                MaxDegreeOfParallelism = MaxConcurrency,
                CancellationToken = probeCt
            };

            try
            {
                await Parallel.ForEachAsync(onlineDevices, parallelOptions, async (item, token) =>
                {
                    // Devices already in an upgrade task are not probed; the skip count uses
                    // Interlocked because loop bodies run concurrently.
                    if (UpgradeService.Instance.IsDeviceInUpgradeTask(item.Sn))
                    {
                        Interlocked.Increment(ref skipped);
                        return;
                    }

                    // Awaits the package result that ExecuterGetUpgradePackafeInfo delivers
                    // through its callback argument.
                    var retrieve = await TaskAsyncHelper.RunWithParamSync<ResultData<GetUpgradePackageResult>>(
                        req => ExecuterGetUpgradePackafeInfo(req, item, domainUrl),
                        token);

                    // A result that arrives after cancellation is discarded.
                    if (probeCt.IsCancellationRequested)
                        return;

                    NLogHelper.LogInfo(LogModuleType.Device,
                        $"{item.Sn} 获取升级包信息：{retrieve?.Message}");

                    // Only a successful result with data becomes a fresh entry; failures are
                    // logged and dropped.
                    if (retrieve is not null && retrieve.IsSuccess && retrieve.Data is not null)
                    {
                        fresh.Add(new UpgradeDeviceModel(item, new UpgradePackageInfo(retrieve.Data)));
                    }
                });
            }
            catch (OperationCanceledException)
            {
                // Returns without rebinding or changing the content state.
                NLogHelper.LogInfo(LogModuleType.Device, "OnlineRefresh 探测取消");
                return;
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.Device, "OnlineRefresh 探测异常", ex);
                // Other errors show NotNetwork unless a cancellation happened in the meantime.
                if (!probeCt.IsCancellationRequested)
                {
                    ListVm.BindDevices(UpgradeService.Instance.Online.Devices);
                    ListVm.ContentShowType = UpgradeContentShowType.NotNetwork;
                }
                return;
            }
        }

        // Cancellation can also arrive after the last item finished. The state then depends on the
        // current list, e.g. 3 existing entries give None and 0 give NoData.
        if (probeCt.IsCancellationRequested)
        {
            var n = UpgradeService.Instance.Online.Devices.Count;
            ListVm.ContentShowType = n > 0 ? UpgradeContentShowType.None : UpgradeContentShowType.NoData;
            NLogHelper.LogInfo(LogModuleType.Device, "OnlineRefresh 结束（已取消）");
            return;
        }

        var freshList = fresh.ToList();
        // The shared list is cleared and refilled in place rather than replaced, so every holder
        // of that list instance sees the merged result.
        var merged = UpgradeDeviceMatchMerger.Merge(UpgradeService.Instance.Online.Devices, freshList);

        UpgradeService.Instance.Online.Devices.Clear();
        UpgradeService.Instance.Online.Devices.AddRange(merged);
        ListVm.BindDevices(UpgradeService.Instance.Online.Devices);
        // For example, zero merged entries show NoData; any entries show the list.
        ListVm.ContentShowType = merged.Count > 0
            ? UpgradeContentShowType.None
            : UpgradeContentShowType.NoData;

        NLogHelper.LogInfo(LogModuleType.Device,
            $"OnlineRefresh 结束 online={onlineDevices.Count} skippedInTask={skipped} fresh={freshList.Count} merged={merged.Count}");
    }
    #endregion 刷新

    #region 选中/单个升级

    public void UpgradeSelected(IEnumerable<string> sns)
    {
        // Materialized once, so the log line and the loop see the same sequence.
        var list = sns.ToList();
        NLogHelper.LogInfo(LogModuleType.Device,
            $"Online UpgradeSelected count={list.Count} sns=[{string.Join(",", list)}]");

        foreach (var sn in list)
        {
            this.RecordTrackingAndUpgrade(sn);
        }
    }

    public void UpgradeOne(string sn)
    {
        NLogHelper.LogInfo(LogModuleType.Device, $"Online UpgradeOne sn={sn}");
        this.RecordTrackingAndUpgrade(sn);
    }

    public void ShowUpdateExplanation(string sn)
    {
        // Searches the bound list first, then falls back to the shared service list.
        var d = ListVm.Devices.FirstOrDefault(x => x.DeviceModel.Sn == sn)
              ?? UpgradeService.Instance.Online.Devices.FirstOrDefault(x => x.DeviceModel.Sn == sn);

        if (d is null)
        {
            NLogHelper.LogInfo(LogModuleType.Device, "ShowUpdateExplanation error sn:" + sn);
            return;
        }

        ShowUpdateExplanationDialog(d);
    }
    #endregion 选中/单个升级

    #region 辅助方法

    private void RecordTrackingAndUpgrade(string sn)
    {
        // Set before the upgrade starts, replacing any earlier entry for the same serial number.
        this._upgradeTrackingTypeBySn[sn] = SettingsOperationType.DeviceUpgrade;
        UpgradeService.Instance.Upgrade(sn);
        // Counts are refreshed immediately after each start.
        ListVm.RefreshCounts();
    }

    private void ShowUpdateExplanationDialog(UpgradeDeviceModel upgradeDevice)
    {
        var sn = upgradeDevice.DeviceModel.Sn;
        NLogHelper.LogInfo(LogModuleType.Device, "ShowUpdateExplanation sn=" + sn);

        var app = Application.Current;
        var main = app.MainWindow;
        var dialog = new UpdateExplanationWindow
        {
            Owner = main,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Width = main.Width * 2 / 5,
            Height = main.Height * 3 / 5,
            ConentText = { Text = upgradeDevice.UpgradePackageInfo.GetUpgradePackageResult1.VersionDescription.Zh },
            VersionText = { Text = upgradeDevice.UpgradePackageInfo.GetUpgradePackageResult1.Version },
        };

        var converter = new UI.Common.Converters.ByteToShowConverter();
        // The converter is called directly with null parameter and culture; a null result becomes
        // an empty string.
        dialog.SizeText.Text = converter.Convert(
            upgradeDevice.UpgradePackageInfo.GetUpgradePackageResult1.Size,
            null!, null, null)?.ToString() ?? string.Empty;

        // Confirm is enabled only for the two upgradable states and only while the device is
        // online.
        dialog.ConfirmButton.IsEnabled =
            (upgradeDevice.UpgradeState == UpgradeState.UpgradableNotQualified
             || upgradeDevice.UpgradeState == UpgradeState.AfterTheDeviceStart)
            && upgradeDevice.Status == DeviceStatus.Online;

        // Confirming goes through UpgradeOne, so tracking and count refresh match the list's
        // upgrade path.
        dialog.UpgradeAction = () => this.UpgradeOne(sn);
        dialog.ShowDialog();
    }

    /// <summary>
    /// 查询远端升级包信息。
    /// </summary>
    private static void ExecuterGetUpgradePackafeInfo(Action<ResultData<GetUpgradePackageResult>>? action, DeviceModel item, string node)
    {
        // A new executer is created for each device lookup.
        new UpgradeExecuter(item).GetUpgradePackafeInfo(node, action);
    }

    #endregion 辅助方法
    #region 探测取消

    /// <summary>
    /// Awaitable variant used by RefreshAsync; it does not create a new source, because the caller
    /// assigns one right after.
    /// </summary>
    private async Task CancelProbeAsync()
    {
        try
        {
            // Errors from cancellation callbacks are logged, and disposal still follows.
            await _probeCts.CancelAsync();
        }
        catch (Exception ex)
        {
            NLogHelper.LogError(LogModuleType.Device, "OnlineUpgrade CancelProbeAsync 异常", ex);
        }

        _probeCts.Dispose();
    }

    /// <summary>
    /// With disposeOnly true, as in the finalizer, the field is left holding a disposed source.
    /// </summary>
    private void CancelProbe(bool disposeOnly = false)
    {
        try
        {
            _probeCts.Cancel();
        }
        catch (Exception ex)
        {
            NLogHelper.LogError(LogModuleType.Device, "OnlineUpgrade CancelProbe 异常", ex);
        }

        _probeCts.Dispose();
        if (!disposeOnly)
            _probeCts = new CancellationTokenSource();
    }

    private void ClearRefreshUpgradeCountCallback()
    {
        // Clears the callback only if it is still this instance's, leaving a delegate set by
        // another page untouched.
        if (UpgradeService.Instance.RefreshUpgradeCount == _refreshCountsCallback)
            UpgradeService.Instance.RefreshUpgradeCount = null;
    }
    #endregion 探测取消
    #region 订阅管理

    private void EnsureMessageSubscription()
    {
        if (_isMessageSubscribed)
            return;

        MessageCenter.Instance.Subscribe("DeviceStatusChanged", OnDeviceStatusChanged);
        MessageCenter.Instance.Subscribe("UpgradeDeviceResultChanged", OnUpgradeDeviceResultChanged);
        MessageCenter.Instance.Subscribe("UpgradeStateChanged", OnUpgradeStateChangedMessage);
        CommonAppConfig.AppLanguageChanged += OnAppLanguageChanged;
        _isMessageSubscribed = true;
    }

    private void RemoveMessageSubscription()
    {
        if (!_isMessageSubscribed)
            return;

        MessageCenter.Instance.Unsubscribe("DeviceStatusChanged", OnDeviceStatusChanged);
        MessageCenter.Instance.Unsubscribe("UpgradeDeviceResultChanged", OnUpgradeDeviceResultChanged);
        MessageCenter.Instance.Unsubscribe("UpgradeStateChanged", OnUpgradeStateChangedMessage);
        CommonAppConfig.AppLanguageChanged -= OnAppLanguageChanged;
        _isMessageSubscribed = false;
    }

    private void OnAppLanguageChanged(object? sender, LanguageType e)
    {
        ListVm.UpgradeSuccessText = ResourceDictionaryManager.GetResource(
            nameof(Brireria.UI.Device.Resources.Upgrade.Upgrade_SuccessText));
        NLogHelper.LogInfo(LogModuleType.Device,
            "Online AppLanguageChanged → 刷新 UpgradeSuccessText");
    }

    private void OnDeviceStatusChanged(object data, MessageEventArgs message)
    {
        // Messages without a DeviceModel payload are ignored; a matching entry gets the new model
        // so its status follows the device.
        var device = message.Data as DeviceModel;
        if (device is null)
            return;

        var d = UpgradeService.Instance.Online.Devices.FirstOrDefault(x => x.DeviceModel.Sn == device.Sn);
        if (d is not null)
            d.DeviceModel = device;
    }

    private void OnUpgradeDeviceResultChanged(object? sender, MessageEventArgs e)
    {
        if (e.Data is not string sn)
            return;

        var d = UpgradeService.Instance.Online.Devices.FirstOrDefault(x => x.DeviceModel.Sn == sn);
        if (d is null)
            return;

        // Only a terminal install success sends tracking; for any other state the entry in the
        // tracking dictionary is kept.
        if (d.UpgradeState is not (UpgradeState.TerminalUpgradePackageInstallSuccess /* 终端升级包安装成功 */))
            return;

        // Falls back to DeviceUpgrade when the upgrade was not started from this page.
        var type = _upgradeTrackingTypeBySn.TryGetValue(sn, out var t) ? t : SettingsOperationType.DeviceUpgrade;
        var value = BuildUpgradeTrackValue(d);
        SettingsTrackingHelper.Track(type, value);
        // Removing the entry means each started upgrade is tracked once.
        _upgradeTrackingTypeBySn.Remove(sn);

        NLogHelper.LogInfo(LogModuleType.Device,
            $"OnlineUpgrade 埋点 sn={sn} type={type}");
    }

    private void OnUpgradeStateChangedMessage(object? sender, MessageEventArgs e)
    {
        // The payload must be a bool, but its value is not used; any such message refreshes the
        // counts.
        if (e.Data is not bool)
            return;

        ListVm.RefreshCounts();
    }
    #endregion 订阅管理
    #region TrackingPoint

    private static string BuildUpgradeTrackValue(UpgradeDeviceModel upgradeDevice)
    {
        // Null values become empty strings, so the JSON always contains the three string fields.
        var dict = new
        {
            productName = upgradeDevice.ProductName ?? string.Empty,
            currentVersion = upgradeDevice.TerminalMainVersion ?? string.Empty,
            latestVersion = upgradeDevice.UpgradePackageInfo?.GetUpgradePackageResult1?.Version ?? string.Empty
        };

        return Newtonsoft.Json.JsonConvert.SerializeObject(dict);
    }

    #endregion TrackingPoint

    #region 后台任务

    /// <summary>
    /// 即发即弃的刷新入口，确保异常不会变成未观察任务。
    /// </summary>
    private void FireAndForgetRefresh()
    {
        // The task is discarded on purpose; RunRefreshSafeAsync catches and logs every exception,
        // so nothing goes unobserved.
        _ = this.RunRefreshSafeAsync();
    }

    private async Task RunRefreshSafeAsync()
    {
        try
        {
            await this.RefreshAsync();
        }
        catch (OperationCanceledException)
        {
            NLogHelper.LogInfo(LogModuleType.Device, "OnlineRefresh 已取消");
        }
        catch (Exception ex)
        {
            NLogHelper.LogError(LogModuleType.Device, "OnlineRefresh 未观察异常", ex);
        }
    }
    #endregion 后台任务
}
