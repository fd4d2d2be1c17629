/*
 * Runs device upgrades from one shared instance, holding local package sessions (one per browsed
 * package, each tagged upgrade or downgrade), an online session, and a flat task list,
 * UpgradeDeviceList, that every started device joins. Upgrade finds a device in the online or a
 * local session, marks it Waiting and passes it to UpgradeSingle, which keeps concurrent transfers
 * under MAX_UPGRADE_COUNT and chooses a degrade, upgrade or online executor. Executor callbacks
 * come back through UpdateView on the UI thread, which sets state and progress, fills in failure
 * text, starts the next waiting device and publishes messages through MessageCenter. Local
 * executors are given a background MD5 computation that is cached per file and cleared whenever
 * PkgVersionInfoModel is set. RecordClosingState and ApplyReenterCleanup carry state across
 * closing and reopening the window and decide which sessions survive.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using brireria.Core.Device.Model.Device;
using Config;
using Base.MessageCenter;
using Brireria.Base.Log;
using Brireria.Base.Utils.Helper;
using Brireria.Bll.Model.Upgrade;
using Brireria.Core.Device.Model.Upgrade;
using DeviceModel = brireria.Core.Device.Model.Device.DeviceModel;

namespace Brireria.Bll.Device.Maintenance;

/// <summary>
/// Apart from the MD5 cache fields, the lists here have no lock, so executor callbacks must go
/// through UpdateView, which moves them onto the UI thread before reading or writing device models.
/// </summary>
public class UpgradeService
{
    #region 单例

    private static readonly object _syncRoot = new();
    /// <summary>
    /// UpgradeSingle returns without doing anything once UpgradingCout reaches this value, so the
    /// device stays Waiting until GetWaitingStartUpgradeDevice picks it up when a slot frees.
    /// </summary>
    private const int MAX_UPGRADE_COUNT = 5; //最大升级单台数量
    public const int SETTING_OTHER_LOGINED = 10001;
    private static UpgradeService? _instance;

    /// <summary>
    /// Double-checked locking: the outer null test skips the lock after the first creation, and the
    /// inner test under _syncRoot stops two threads that both saw null from each building an
    /// instance.
    /// </summary>
    public static UpgradeService Instance
    {
        get
        {
            if (_instance == null)
            {
                lock (_syncRoot)
                {
                    if (_instance == null)
                    {
                        _instance = new UpgradeService();
                    }
                }
            }

            return _instance;
        }
    }

    /// <summary>
    /// Private, so Instance is the only way to get the service and all sessions are shared
    /// process-wide.
    /// </summary>
    private UpgradeService()
    {
    }

    // 升级期间禁止系统睡眠（锁屏/熄屏/休眠），结束后立即恢复
    private readonly Brireria.Base.Utils.Helper.SleepPreventer _sleepPreventer = new();

    // 本地升级会话（每个由"浏览"产生的升级包一个）
    private readonly List<UpgradePackageSession> _localPackages = new();

    // 在线升级会话
    public OnlineUpgradeSession Online { get; } = new();


    /// <summary>
    /// SingleUpgrade falls back to this name only when its caller passes no file name.
    /// </summary>
    private string _upgradePackageFileName = string.Empty; //升级包名

    /// <summary>
    /// 所有本地升级会话
    /// </summary>
    public IReadOnlyList<UpgradePackageSession> LocalPackages => _localPackages;


    /// <summary>
    /// Within this class it is kept either null or a member of _localPackages; every removal path
    /// resets it to the first remaining session or to null.
    /// </summary>
    public UpgradePackageSession? SelectedPackage { get; private set; }
    #endregion 单例

    #region 变量

    // 升级任务列表
    private List<UpgradeDeviceModel>? _upgradeDeviceList;
    public List<UpgradeDeviceModel> UpgradeDeviceList
    {
        // Creates an empty list on first read, so callers never see null; assigning null through
        // the setter just makes the next read create a new empty list.
        get => _upgradeDeviceList ?? (_upgradeDeviceList = []);
        set => _upgradeDeviceList = value;
    }

    /// <summary>
    /// 升级包版本属性
    /// </summary>
    private PkgVersionInfoModel? _pkgVersionInfoModel;
    public PkgVersionInfoModel? PkgVersionInfoModel
    {
        get => _pkgVersionInfoModel;
        // Setting the package info clears the MD5 cache under the same lock GetMd5Task takes, so
        // the next MD5 request always recomputes, even for an unchanged path.
        set
        {
            _pkgVersionInfoModel = value;
            lock (_md5TaskLock)
            {
                _upgradeFileMd5 = string.Empty;
                _cachedFilePath = string.Empty;
                _cachedFileSize = 0;
                _cachedFileTime = DateTime.MinValue;
            }
        }
    }

    /// <summary>
    /// 升级包名
    /// </summary>
    public string UpgradePackageFileName
    {
        get => _upgradePackageFileName;
        set => _upgradePackageFileName = value;
    }

    /// <summary>
    /// 刷新升级权限
    /// </summary>
    public Action? RefreshUpgradeCount { get; set; }

    /// <summary>
    /// 升级方式
    /// </summary>
    private UpgradeMethodType _upgradeMethodType = UpgradeMethodType.OnLine;

    /// <summary>
    /// Fallback method used by ResolveUpgradeMethod when a device has no PackageId or its session
    /// no longer exists; it starts as OnLine.
    /// </summary>
    public UpgradeMethodType UpgradeMethodType
    {
        get => _upgradeMethodType;
        set => _upgradeMethodType = value;
    }

    /// <summary>
    /// 关闭窗口时是否仍存在升级中设备（用于重进时正确判断升级会话是否保留）
    /// </summary>
    private bool? _hasUpgradingDevicesWhenClosed;

    /// <summary>
    /// True if any local session, the online session or the flat task list holds a device in an
    /// upgrading state; NotifyUpgradeStateChanged uses it to toggle sleep prevention.
    /// </summary>
    public bool HasUpgradingDevices =>
        _localPackages.Any(p => p.HasUpgradingDevices) ||
        Online.HasUpgradingDevices ||
        UpgradeDeviceList.Any(x => x.UpgradeState.IsUpgrading());

    /// <summary>
    /// 关闭窗口时是否仍存在升级中设备
    /// </summary>
    public bool HasUpgradingDevicesWhenClosed => _hasUpgradingDevicesWhenClosed ?? false;

    /// <summary>
    /// Takes a snapshot at close time; ApplyReenterCleanup later reads it to decide whether
    /// sessions with finished or failed devices survive.
    /// </summary>
    public void RecordClosingState()
    {
        _hasUpgradingDevicesWhenClosed = HasUpgradingDevices;
        NLogHelper.LogInfo(LogModuleType.AppUpgrade, $"记录关闭窗口时的升级状态：HasUpgradingDevicesWhenClosed = {_hasUpgradingDevicesWhenClosed.Value}");
    }

    /// <summary>
    /// Returns the snapshot to the unrecorded state, which HasUpgradingDevicesWhenClosed reads as
    /// false.
    /// </summary>
    public void ClearClosingState()
    {
        _hasUpgradingDevicesWhenClosed = null;
    }
    #endregion


    #region 基础变量


    /// <summary>
    /// 升级包MD5缓存
    /// </summary>
    private string _upgradeFileMd5 = string.Empty;

    // 文件变更检测缓存
    private string _cachedFilePath = string.Empty;
    private long _cachedFileSize;
    private DateTime _cachedFileTime = DateTime.MinValue;

    /// <summary>
    /// Guards _upgradeFileMd5 and the three change-detection fields, which the thread-pool MD5 task
    /// and the PkgVersionInfoModel setter both write.
    /// </summary>
    private readonly object _md5TaskLock = new();

    #endregion

    #region 测试入口（单测专用）

    /// <summary>
    /// 清空本地/在线升级会话（单元测试专用，不触发设备状态通知）
    /// </summary>
    public void ClearSessionsForTest()
    {
        // Leaves the MD5 cache and the sleep preventer untouched; only session and task-list state
        // is reset.
        _localPackages.Clear();
        Online.Devices.Clear();
        SelectedPackage = null;
        _upgradeDeviceList = [];
        _hasUpgradingDevicesWhenClosed = null;
    }
    #endregion

    #region 本地会话操作

    /// <summary>
    /// 当前所有 tab 是否存在任一升级任务
    /// </summary>
    public bool IsDeviceInUpgradeTask(string sn)
    {
        // Checks local and online sessions only, unlike IsDeviceUpgrading, which also checks the
        // flat task list and requires an upgrading state.
        return _localPackages.Any(p => p.IsDeviceInUpgradeTask(sn))
            || Online.IsDeviceInUpgradeTask(sn);
    }

    /// <summary>
    /// 清空指定 tab 的选择及会话。<paramref name="method"/> 已清场时正在升级的设备会被移除（设备恢复在线消息做不回去，
    /// 避免在升级/降级 tab 看到一条假的升级中卡片）。
    /// </summary>
    public void ClearTabSelectionAndIdleLists(UpgradeMethodType method)
    {
        // The online tab drops every device whatever its state, while the local branch below drops
        // every session of that method, including sessions whose devices are mid-upgrade.
        if (method == UpgradeMethodType.OnLine)
        {
            int removed = Online.Devices.Count;
            Online.Devices.Clear();
            NLogHelper.LogInfo(LogModuleType.AppUpgrade,
                $"ClearTabSelectionAndIdleLists Online cleared count={removed}");
            return;
        }

        // The ids are collected before RemoveAll, using the same filter, only so the log can list
        // what was removed.
        var removedPackageIds = _localPackages
            .Where(p => p.Method == method)
            .Select(p => p.PackageId)
            .ToList();
        _localPackages.RemoveAll(p => p.Method == method);

        if (SelectedPackage != null && SelectedPackage.Method == method)
        {
            SelectedPackage = null;
        }

        NLogHelper.LogInfo(LogModuleType.AppUpgrade,
            $"ClearTabSelectionAndIdleLists local method={method} removed=[{string.Join(",", removedPackageIds)}] remain={_localPackages.Count}");
    }

    /// <summary>
    /// 重进窗口时：清理本地会话界面，避免首次点击升级时解压弹窗被覆盖
    /// 本地升级：关闭窗口时无升级会话则全部移除；仅移除无设备会话（如浏览后未选设备）
    /// 在线升级：关闭窗口时有升级会话则保留会话列表，仅移除未开始的设备（如取消选中）
    /// </summary>
    public void ApplyReenterCleanup()
    {
        // Counts are taken before any removal so the log shows before and after sizes for both
        // local and online lists.
        var localCountBefore = _localPackages.Count;
        var onlineCountBefore = Online.Devices.Count;
        var keepByClosing = HasUpgradingDevicesWhenClosed;

        var removedPackageIds = _localPackages
            .Where(p => !ShouldKeepLocalPackageOnReenter(p, keepByClosing))
            .Select(p => p.PackageId)
            .ToList();

        _localPackages.RemoveAll(p => !ShouldKeepLocalPackageOnReenter(p, keepByClosing));

        // Online devices survive only if something is upgrading now or was upgrading at close;
        // even then, devices still NotStart are dropped.
        if (Online.HasUpgradingDevices || keepByClosing)
        {
            Online.Devices.RemoveAll(d => d.UpgradeState == UpgradeState.NotStart);
        }
        else
        {
            Online.Devices.Clear();
        }

        // If the selected session was removed, selection moves to the first surviving session, or
        // to null when none remain.
        if (SelectedPackage != null && !_localPackages.Contains(SelectedPackage))
        {
            SelectedPackage = _localPackages.FirstOrDefault();
        }

        NLogHelper.LogInfo(LogModuleType.AppUpgrade,
            $"ApplyReenterCleanup beforeLocal={localCountBefore} removed=[{string.Join(",", removedPackageIds)}] " +
            $"afterLocal={_localPackages.Count} beforeOnline={onlineCountBefore} afterOnline={Online.Devices.Count} " +
            $"keepByClosing={keepByClosing} selected={SelectedPackage?.PackageId}");
    }

    /// <summary>
    /// Example: with keepByClosing false, a session whose devices all finished is removed; with
    /// keepByClosing true it is kept, while a session holding only NotStart devices is removed in
    /// both cases.
    /// </summary>
    private static bool ShouldKeepLocalPackageOnReenter(UpgradePackageSession package, bool keepByClosing)
    {
        if (package.HasUpgradingDevices)
            return true;

        // 无升级：关窗时本来就没有升级，清探；关窗时有升级：只保留已开始的设备（完成/失败等）
        return keepByClosing && package.Devices.Any(d => d.UpgradeState != UpgradeState.NotStart);
    }

    /// <summary>
    /// 新建并选中一个本地升级会话
    /// </summary>
    public UpgradePackageSession AddLocalPackage(string filePath, string displayName, PkgVersionInfoModel info, UpgradeMethodType method)
    {
        var movedDevices = new List<UpgradeDeviceModel>();
        var insertIndex = -1;

        // Two sessions count as the same package only when DisplayName matches with ordinal
        // (case-sensitive) comparison and the method matches too, so the same name under upgrade
        // and under downgrade gives two sessions.
        var existing = _localPackages.FirstOrDefault(p =>
            string.Equals(p.DisplayName, displayName, StringComparison.Ordinal) && p.Method == method);

        if (existing != null)
        {
            insertIndex = _localPackages.IndexOf(existing);
            // Only devices that have already started, whatever their outcome, move into the
            // replacement session; untouched NotStart devices are dropped with the old session.
            movedDevices = existing.Devices
                .Where(d => d.UpgradeState != UpgradeState.NotStart)
                .ToList();

            NLogHelper.LogInfo(LogModuleType.AppUpgrade,
                $"AddLocalPackage 同名覆盖 removeId={existing.PackageId} name={displayName} index={insertIndex} keepInTask={movedDevices.Count}");

            _localPackages.RemoveAt(insertIndex);
            // Cleared here so the new session can be selected below; the old instance must not
            // stay selected once it is out of the list.
            if (SelectedPackage?.PackageId == existing.PackageId)
            {
                SelectedPackage = null;
            }
        }

        var package = new UpgradePackageSession
        {
            Method = method,
            FilePath = filePath,
            DisplayName = displayName,
            PkgInfo = info
        };

        foreach (var d in movedDevices)
        {
            package.Devices.Add(d);
        }

        // Inserting at the old index keeps the tab order when a package is browsed again under the
        // same name; a new name is appended, which the log reports as index Count - 1.
        if (insertIndex >= 0)
        {
            _localPackages.Insert(insertIndex, package);
        }
        else
        {
            _localPackages.Add(package);
        }

        SelectedPackage = package;
        NLogHelper.LogInfo(LogModuleType.AppUpgrade,
            $"AddLocalPackage id={package.PackageId} name={displayName} method={method} file={Path.GetFileName(filePath)} overwritten={existing != null} index={(insertIndex >= 0 ? insertIndex : _localPackages.Count - 1)}");

        return package;
    }

    /// <summary>
    /// 删除本地会话（仅当会话内无升级中设备时可删除）
    /// </summary>
    public void RemoveLocalPackage(string packageId)
    {
        // An unknown id or a session whose CanDelete is false only logs a warning; nothing is
        // thrown and the selection is not changed.
        var session = _localPackages.FirstOrDefault(x => x.PackageId == packageId);
        if (session == null)
        {
            NLogHelper.LogWarn(LogModuleType.AppUpgrade, $"RemoveLocalPackage 未找到 id={packageId}");
            return;
        }

        if (!session.CanDelete)
        {
            NLogHelper.LogWarn(LogModuleType.AppUpgrade, $"RemoveLocalPackage 拒绝 id={packageId} HasUpgrading={session.HasUpgradingDevices} deviceCount={session.Devices.Count}");
            return;
        }

        _localPackages.Remove(session);
        // Deleting the selected session moves selection to the first remaining one, or null when
        // the list is now empty.
        if (SelectedPackage?.PackageId == packageId)
        {
            SelectedPackage = _localPackages.FirstOrDefault();
        }

        NLogHelper.LogInfo(LogModuleType.AppUpgrade, $"RemoveLocalPackage 成功 id={packageId}");
    }

    /// <summary>
    /// 切换当前选中的本地会话
    /// </summary>
    public void SelectPackage(string packageId)
    {
        // An id that matches no session clears the selection instead of leaving the previous one
        // selected.
        SelectedPackage = _localPackages.FirstOrDefault(x => x.PackageId == packageId);
        NLogHelper.LogInfo(LogModuleType.AppUpgrade, $"SelectPackage id={packageId} hit={SelectedPackage != null} deviceCount={SelectedPackage?.Devices.Count ?? 0}");
    }

    #endregion

    #region 升级

    /// <summary>
    /// A null packageId means the online session; otherwise the device is looked up inside that
    /// local session by serial number.
    /// </summary>
    public void Upgrade(string sn, string? packageId = null)
    {
        NLogHelper.LogInfo(LogModuleType.AppUpgrade, "Upgrade 请求 sn=" + sn + " packageId=" + packageId);

        UpgradeDeviceModel? upgradeDevice = null;
        if (packageId == null)
        {
            upgradeDevice = Online.Devices.FirstOrDefault(d => d.DeviceModel.Sn == sn);
        }
        else
        {
            var session = _localPackages.FirstOrDefault(p => p.PackageId == packageId);
            upgradeDevice = session?.Devices.FirstOrDefault(d => d.DeviceModel.Sn == sn);
            if (upgradeDevice != null && session != null)
            {
                upgradeDevice.PackageId = session.PackageId;
                // A device that has not started, or that failed and is being retried, takes the
                // session's current package; a device in any other state keeps its existing
                // snapshot and only gets one if it had none.
                if (upgradeDevice.UpgradeState == UpgradeState.NotStart || upgradeDevice.UpgradeState == UpgradeState.UpgradeFailed)
                {
                    upgradeDevice.ExecutingPkgInfo = session.PkgInfo;
                }
                else
                {
                    upgradeDevice.ExecutingPkgInfo ??= session.PkgInfo;
                }
            }
        }

        // Covers an unknown session, an unknown serial number, and a serial number that is not in
        // the chosen list.
        if (upgradeDevice == null)
        {
            NLogHelper.LogWarn(LogModuleType.AppUpgrade, "Upgrade 未找到设备 sn=" + sn + " packageId=" + packageId);
            return;
        }

        // 仅处理在线已登录设备
        if (upgradeDevice.Status != brireria.Core.Device.Model.Device.DeviceStatus.Online)
        {
            NLogHelper.LogWarn(LogModuleType.AppUpgrade,
                $"Upgrade 跳过非在线已登录设备 sn={sn} status={upgradeDevice.Status}");
            return;
        }

        // Marked Waiting before UpgradeSingle so that, if the concurrency limit blocks it,
        // GetWaitingStartUpgradeDevice can find it later.
        upgradeDevice.UpgradeState = UpgradeState.Waiting;

        // Removing any earlier entry with the same serial number keeps at most one task per device
        // in the flat list, so a retry replaces the old record.
        UpgradeDeviceList.RemoveAll(x => x.DeviceModel.Sn == sn);
        UpgradeDeviceList.Add(upgradeDevice);

        UpgradeSingle(upgradeDevice);
    }


    #endregion

    #region 已有升级设备判断
    // 是否存在已完成升级任务
    public bool HasCompletedUpgradeDevices => UpgradeDeviceList.Any(x => x.UpgradeState.IsUpgradeComplete());

    // 是否存在升级任务
    public bool HasUpgradeRecords => UpgradeDeviceList.Any();

    // 指定设备是否存在升级中任务（跨会话检测）
    public bool IsDeviceUpgrading(string deviceSn)
    {
        // Blank serial numbers return false before any list is searched.
        if (string.IsNullOrWhiteSpace(deviceSn)) return false;

        // 局域网会话
        if (_localPackages.SelectMany(p => p.Devices).Any(d => d.DeviceModel.Sn == deviceSn && d.UpgradeState.IsUpgrading()))
            return true;

        // 在线会话
        if (Online.Devices.Any(d => d.DeviceModel.Sn == deviceSn && d.UpgradeState.IsUpgrading()))
            return true;

        // 其余会话
        var device = UpgradeDeviceList.FirstOrDefault(x => x.DeviceModel.Sn == deviceSn);
        return device != null && device.UpgradeState.IsUpgrading();
    }
    #endregion

    #region 获取待开始升级设备
    private void GetWaitingStartUpgradeDevice()
    {
        // Starts at most one device per call, the first Waiting and Online entry in list order;
        // UpdateView calls this each time a slot may have freed.
        var upgradeDevice = UpgradeDeviceList.FirstOrDefault(x => x.UpgradeState == UpgradeState.Waiting && x.Status == brireria.Core.Device.Model.Device.DeviceStatus.Online);
        if (upgradeDevice != null) UpgradeSingle(upgradeDevice);
    }
    #endregion

    /// <summary>
    /// The URL is validated again here because UpdateView is also a route in, and the local file
    /// name is taken from the URL's last path segment inside the shared upgrade package folder.
    /// </summary>
    private void SingleOnlineUpgrade(UpgradeDeviceModel upgradeDevice)
    {
        var onlineUrl = upgradeDevice.UpgradePackageInfo.GetUpgradePackageResult1.Url;
        if (!TryGetOnlineUpgradeFileName(onlineUrl, out var fileName))
        {
            FailInvalidOnlinePackage(upgradeDevice);
            return;
        }

        upgradeDevice.UpgradeState = UpgradeState.DownLoading;
        NotifyUpgradeStateChanged();
        var upgradeExecuter = new UpgradeExecuter(upgradeDevice.DeviceModel);
        var task = new OnlineUpgradeRequest
        {
            LocalPath = Path.Combine(CommonFolderHelper.UpgradePackageFolder, fileName),
            UpgradeFileName = fileName,
            MD5 = upgradeDevice.UpgradePackageInfo.GetUpgradePackageResult1.Checksum.Md5,
            Version = upgradeDevice.UpgradePackageInfo.GetUpgradePackageResult1.Version,
            Size = upgradeDevice.UpgradePackageInfo.GetUpgradePackageResult1.Size,
            Url = onlineUrl,
            IsSystemPackage = upgradeDevice.UpgradePackageInfo.GetUpgradePackageResult1.IsSystemPackage
        };
        NLogHelper.LogInfo(LogModuleType.AppUpgrade, upgradeDevice.DeviceModel.Sn + " SingleOnlineUpgrade url: " + task.Url);
        // Every executor progress or result report goes through UpdateView, which moves it onto
        // the UI thread.
        upgradeExecuter.OnlineUpgrade(task, (state, result) => { UpdateView(upgradeDevice, state, result); });
    }

    private void FailInvalidOnlinePackage(UpgradeDeviceModel upgradeDevice)
    {
        NLogHelper.LogInfo(LogModuleType.AppUpgrade, upgradeDevice.DeviceModel.Sn + " SingleOnlineUpgrade error");
        // Setting the text first means AnalysisUpgradeFailed keeps this message instead of
        // overwriting it with a generic one.
        upgradeDevice.UpgradeFailedText = ResourceDictionaryManager.GetResource("Upgrade_Error1008");
        UpdateView(upgradeDevice, UpgradeState.UpgradeFailed);
    }

    /// <summary>
    /// Example: "a/b/pkg.bin?x=1" is cut at '?' to "a/b/pkg.bin", then the text after the last '/'
    /// gives "pkg.bin"; a URL ending in '/' yields an empty name and returns false, and one with no
    /// '/' is used whole.
    /// </summary>
    private static bool TryGetOnlineUpgradeFileName(string? url, out string fileName)
    {
        fileName = string.Empty;
        if (string.IsNullOrWhiteSpace(url))
        {
            return false;
        }

        try
        {
            var urlWithoutQuery = url.Contains('?') ? url.Split('?')[0] : url;
            fileName = urlWithoutQuery[(urlWithoutQuery.LastIndexOf('/') + 1)..];
            return !string.IsNullOrWhiteSpace(fileName);
        }
        catch (Exception ex)
        {
            NLogHelper.LogInfo(LogModuleType.AppUpgrade, "TryGetOnlineUpgradeFileName ex:" + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Only Transferring counts toward the limit; an online device moves on to DownLoading right
    /// after UpgradeSingle, so it does not hold a slot while downloading.
    /// </summary>
    private static List<UpgradeState> Upgradings => [UpgradeState.Transferring];

    private int UpgradingCout => UpgradeDeviceList.Count(x => Upgradings.Contains(x.UpgradeState));

    public void UpgradeSingle(UpgradeDeviceModel upgradeDevice)
    {
        // At the limit the device is left as it is, normally Waiting from Upgrade, with no
        // notification sent.
        if (UpgradingCout >= MAX_UPGRADE_COUNT) return;

        var method = ResolveUpgradeMethod(upgradeDevice);

        // Online devices with an unusable URL fail here, before being marked Transferring, so they
        // never take a slot.
        if (method == UpgradeMethodType.OnLine &&
            !TryGetOnlineUpgradeFileName(upgradeDevice.UpgradePackageInfo.GetUpgradePackageResult1.Url, out _))
        {
            FailInvalidOnlinePackage(upgradeDevice);
            return;
        }

        // Marked Transferring and announced before the executor starts, so the sleep preventer and
        // listeners react right away.
        upgradeDevice.UpgradeState = UpgradeState.Transferring;
        NotifyUpgradeStateChanged();
        // The executor follows the method of the local session the device came from. Devices
        // without a known session use the service-wide UpgradeMethodType.
        if (method == UpgradeMethodType.LocalUpgrade || method == UpgradeMethodType.LocalDegrade)
        {
            // A null package info, possible when neither a snapshot, a session nor
            // PkgVersionInfoModel supplies one, fails the device instead of starting an executor.
            var pkgInfoModel = ResolveLocalPkgInfo(upgradeDevice);
            if (pkgInfoModel == null)
            {
                NLogHelper.LogError(LogModuleType.AppUpgrade,
                    upgradeDevice.DeviceModel.Sn + " 本地升级包信息为空 packageId=" + upgradeDevice.PackageId);
                UpdateView(upgradeDevice, UpgradeState.UpgradeFailed);
                return;
            }

            // The MD5 task starts now on the thread pool and runs alongside the executor, which
            // receives it as a task rather than a finished value.
            AbsUpgradeExecuter upgradeExecuter;
            if (method == UpgradeMethodType.LocalDegrade)
            {
                upgradeExecuter = new DegradeExecuter(upgradeDevice.DeviceModel, GetMd5Task(pkgInfoModel.Path));
            }else
            {
                upgradeExecuter = new UpgradeExecuter(upgradeDevice.DeviceModel, GetMd5Task(pkgInfoModel.Path));
            }

            // The session's DisplayName is the preferred transfer name; if the session is gone,
            // the package file's own name is used.
            var upgradeFileName = _localPackages
                .FirstOrDefault(p => p.PackageId == upgradeDevice.PackageId)
                ?.DisplayName ?? Path.GetFileName(pkgInfoModel.Path);

            SingleUpgrade(upgradeDevice, pkgInfoModel, upgradeExecuter, upgradeFileName);
        }
        else if (method == UpgradeMethodType.OnLine)
        {
            SingleOnlineUpgrade(upgradeDevice);
        }
        else
        {
            NLogHelper.LogInfo(LogModuleType.AppUpgrade,
                $"{upgradeDevice.DeviceModel.Sn} UpgradeCommand error _upgradeMethodType:{UpgradeMethodType}");
            UpdateView(upgradeDevice, UpgradeState.UpgradeFailed);
        }
    }

    /// <summary>
    /// A device's own session method beats the service-wide UpgradeMethodType, so one device can
    /// downgrade while another in a different session upgrades.
    /// </summary>
    private UpgradeMethodType ResolveUpgradeMethod(UpgradeDeviceModel upgradeDevice)
    {
        if (!string.IsNullOrEmpty(upgradeDevice.PackageId))
        {
            var session = _localPackages.FirstOrDefault(p => p.PackageId == upgradeDevice.PackageId);
            if (session != null) return session.Method;
        }

        return UpgradeMethodType;
    }

    /// <summary>
    /// 解析本地升级包信息（优先 executing 快照，避免会话切换后仍用旧包升级）
    /// </summary>
    private PkgVersionInfoModel? ResolveLocalPkgInfo(UpgradeDeviceModel upgradeDevice)
    {
        // The snapshot set in Upgrade comes first, so re-browsing or switching sessions does not
        // change the package a device is already running.
        if (upgradeDevice.ExecutingPkgInfo != null)
        {
            return upgradeDevice.ExecutingPkgInfo;
        }

        if (!string.IsNullOrEmpty(upgradeDevice.PackageId))
        {
            var session = _localPackages.FirstOrDefault(p => p.PackageId == upgradeDevice.PackageId);
            if (session?.PkgInfo != null)
            {
                NLogHelper.LogInfo(LogModuleType.AppUpgrade,
                    $"{upgradeDevice.DeviceModel.Sn} ResolveLocalPkgInfo from session id={upgradeDevice.PackageId}");
                return session.PkgInfo;
            }
        }

        // 兜底：沿用当前设置的升级包
        return PkgVersionInfoModel;
    }

    /// <summary>
    /// Version, size and the system-package flag all come from the resolved package info, not from
    /// the session.
    /// </summary>
    private void SingleUpgrade(UpgradeDeviceModel upgradeDevice, PkgVersionInfoModel pkgVersionInfoModel, AbsUpgradeExecuter upgradeExecuter, string? upgradeFileName = null)
    {
        var upgradeTask = new LocalUpgradeRequest
        {
            LocalPath = pkgVersionInfoModel.Path,
            UpgradeFileName = upgradeFileName ?? UpgradePackageFileName,
            Version = pkgVersionInfoModel.PkgVersion,
            Size = pkgVersionInfoModel.Size,
            IsSystemPackage = pkgVersionInfoModel.IsSystemPackage
        };
        upgradeExecuter.OnUpgrade(upgradeTask, (state, result) => { UpdateView(upgradeDevice, state, result); });
    }

    /// <summary>
    /// Runs on the thread pool, and the lock makes MD5 requests take turns, so several devices
    /// starting at once hash a file only once when it is unchanged.
    /// </summary>
    private Task<string?> GetMd5Task(string filePath)
    {
        return Task.Run(() =>
        {
            lock (_md5TaskLock)
            {
                try
                {
                    // ✅ 检查文件是否变化（而非仅检查路径）
                    var fileInfo = new FileInfo(filePath);
                    // The cache holds one file; recomputing is needed when nothing is cached, or
                    // the path, length or last write time differs, so alternating between two
                    // packages rehashes every time.
                    bool needRecalculate =
                        string.IsNullOrWhiteSpace(_upgradeFileMd5) ||
                        _cachedFilePath != filePath ||
                        _cachedFileSize != fileInfo.Length ||
                        _cachedFileTime != fileInfo.LastWriteTime;

                    if (needRecalculate)
                    {
                        _upgradeFileMd5 = FileManager.GetMD5WithFilePath(filePath);
                        _cachedFilePath = filePath;
                        _cachedFileSize = fileInfo.Length;
                        _cachedFileTime = fileInfo.LastWriteTime;
                        NLogHelper.LogInfo(LogModuleType.AppUpgrade, $"重新计算MD5，文件：{filePath}，大小：{fileInfo.Length}，修改时间：{fileInfo.LastWriteTime}");
                    }
                    else
                    {
                        NLogHelper.LogDebug(LogModuleType.AppUpgrade, "使用缓存的MD5，文件：" + filePath);
                    }
                    return _upgradeFileMd5;
                }
                catch (Exception ex)
                {
                    // FileInfo.Length throws FileNotFoundException for a missing file, so a
                    // missing package ends here and the executor gets a null MD5.
                    NLogHelper.LogError(LogModuleType.AppUpgrade, "GetMd5Task 计算MD5失败：" + filePath, ex);
                    return null;
                }
            }
        });
    }

    /// <summary>
    /// A null result is allowed; progress states then only log that no progress value came with
    /// them.
    /// </summary>
    private void UpdateView(UpgradeDeviceModel upgradeDeviceModel, UpgradeState upgradeState, BaseUpgradeResult? baseUpgradeResult = null)
    {
        // 升级状态回调可能来自后台设备管理器线程；必须切到 UI 线程再读写 UpgradeDeviceModel
        // 以及触发 NotifyUpgradeStateChanged（会写 _sleepPreventer，非线程安全）。
        TaskAsyncHelper.ToUiDispatcher(() =>
        {
            try
            {
                // The raw state is written first, and failure states are then collapsed into
                // UpgradeFailed below, so listeners only ever see one failed state.
                upgradeDeviceModel.UpgradeState = upgradeState;
                switch (upgradeState)
                {
                    case UpgradeState.DownLoadFailed:
                    case UpgradeState.DeviceDownloadFailed:
                    case UpgradeState.TransferFailed:
                    case UpgradeState.SendUpgradeCommandFailed:
                    case UpgradeState.SendOtaUpgradeCommandFailed:
                    case UpgradeState.GetOTAUpgradeStateFailed:
                    case UpgradeState.UpgradeFailed:
                    case UpgradeState.UnknownFailed:
                    case UpgradeState.FailUpgrading:
                        NLogHelper.LogInfo(LogModuleType.AppUpgrade, $"{upgradeDeviceModel.DeviceModel.Sn} 升级失败 {upgradeState}");
                        AnalysisUpgradeFailed(upgradeDeviceModel, upgradeState, baseUpgradeResult);
                        // After the failure text is chosen from the specific state, the state
                        // becomes UpgradeFailed, progress resets, and a waiting device may take
                        // the freed slot before notifications go out.
                        upgradeDeviceModel.UpgradeState = UpgradeState.UpgradeFailed;
                        upgradeDeviceModel.Progress = 0;
                        RefreshUpgradeCount?.Invoke();
                        GetWaitingStartUpgradeDevice();
                        NotifyUpgradeStateChanged();
                        NotifyUpgradeDeviceResultChanged(upgradeDeviceModel.DeviceModel.Sn);
                        break;
                    case UpgradeState.DownLoading:
                    case UpgradeState.DeviceDownloading:
                    case UpgradeState.Transferring:
                    case UpgradeState.Upgrading:
                    case UpgradeState.OtaUpgrading:
                        // Progress changes only when the result carries an UpgradeProgress; other
                        // results leave the last value in place.
                        if (baseUpgradeResult is UpgradeProgress upgradeProgress)
                            upgradeDeviceModel.Progress = upgradeProgress.Progress;
                        else
                            NLogHelper.LogInfo(LogModuleType.AppUpgrade, $"{upgradeDeviceModel.DeviceModel.Sn} {upgradeDeviceModel.UpgradeState} not upgradeProgress");
                        break;
                    // The device leaves Transferring here, which frees a slot: for example, with
                    // five transferring and a sixth Waiting, this report drops the count to four
                    // and starts the sixth.
                    case UpgradeState.TransferCompleted:
                        GetWaitingStartUpgradeDevice();
                        break;
                    // Progress resets so the restart phase does not show the transfer's final
                    // percentage.
                    case UpgradeState.Restarting:
                        upgradeDeviceModel.Progress = 0;
                        break;
                    case UpgradeState.UpgradeSuccessed:
                        RefreshUpgradeCount?.Invoke();
                        GetWaitingStartUpgradeDevice();
                        NotifyUpgradeStateChanged();
                        NotifyUpgradeDeviceResultChanged(upgradeDeviceModel.DeviceModel.Sn);
                        break;
                    // Waiting and any state not listed return without side effects; the state has
                    // still been written above.
                    case UpgradeState.Waiting:
                    default: return;
                }
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.AppUpgrade, $"{upgradeDeviceModel.DeviceModel.Sn} 升级异常 {upgradeState} ", ex);
            }
        });
    }

    /// <summary>
    /// Sleep is blocked while any session or the task list has an upgrading device and allowed
    /// again once none does; the published flag carries the same value.
    /// </summary>
    private void NotifyUpgradeStateChanged()
    {
        var hasUpgrading = HasUpgradingDevices;
        if (hasUpgrading)
            _sleepPreventer.PreventSleep();
        else
            _sleepPreventer.RecoverSleep();

        MessageCenter.Instance.Publish(this, new MessageEventArgs("UpgradeStateChanged", hasUpgrading));
    }

    private void NotifyUpgradeDeviceResultChanged(string deviceSn)
    {
        MessageCenter.Instance.Publish(this, new MessageEventArgs("UpgradeDeviceResultChanged", deviceSn));
    }

    private static void AnalysisUpgradeFailed(UpgradeDeviceModel upgradeDeviceModel, UpgradeState upgradeState, BaseUpgradeResult? baseUpgradeResult)
    {
        // Text already set, for example by FailInvalidOnlinePackage, is kept, so the first failure
        // reason wins.
        if (!string.IsNullOrWhiteSpace(upgradeDeviceModel.UpgradeFailedText)) return;
        switch (upgradeState)
        {
            case UpgradeState.DownLoadFailed:
            case UpgradeState.DeviceDownloadFailed:
            case UpgradeState.TransferFailed:
                // Download and transfer failures try the result's ErrorCode first and then its
                // Description parsed as an integer; for example, an unmapped ErrorCode with
                // Description "1005" still maps through the 1005 entry.
                if (baseUpgradeResult is UpgradeFailedResult upgradeFailedResult)
                {
                    // 按枚举绑定错误码（与设备侧 Description 数值一致）
                    if (AnalysisUpgradeErrorCode(upgradeFailedResult.ErrorCode, out var errorMsgByEnum))
                    {
                        upgradeDeviceModel.UpgradeFailedText = errorMsgByEnum;
                        return;
                    }

                    // 未识别的错误码：按 Description 数值解析兜底
                    if (!string.IsNullOrWhiteSpace(upgradeFailedResult.Description)
                        && int.TryParse(upgradeFailedResult.Description, out var descriptionErrorCode)
                        && AnalysisUpgradeErrorCode(descriptionErrorCode, out var errorMsg))
                    {
                        upgradeDeviceModel.UpgradeFailedText = errorMsg;
                        return;
                    }
                }
                break;
            case UpgradeState.FailUpgrading:
                upgradeDeviceModel.UpgradeFailedText = ResourceDictionaryManager.GetResource("Upgrade_FailUpgradingMsg");
                return;
            default:
                break;
        }

        // Every failure that gets no specific text, including plain UpgradeFailed and unparseable
        // codes, ends with this generic message.
        upgradeDeviceModel.UpgradeFailedText = ResourceDictionaryManager.GetResource("Common_NetWorkTimeOut");
    }

    /// <summary>
    /// Maps a code to a resource message and returns true; an unlisted code returns false with an
    /// empty message, so callers can try another source.
    /// </summary>
    private static bool AnalysisUpgradeErrorCode(int errorCode, out string errorMsg)
    {
        errorMsg = string.Empty;
        var flag = true;
        switch (errorCode)
        {
            case 1001:
                errorMsg = ResourceDictionaryManager.GetResource("Upgrade_Error1001");
                return flag;
            case 1002:
                errorMsg = ResourceDictionaryManager.GetResource("Upgrade_Error1002");
                return flag;
            case 1003:
                errorMsg = ResourceDictionaryManager.GetResource("Upgrade_Error1003");
                return flag;
            case 1004:
                errorMsg = ResourceDictionaryManager.GetResource("Upgrade_Error1004");
                return flag;
            case 1005:
                errorMsg = ResourceDictionaryManager.GetResource("Upgrade_Error1005");
                return flag;
            case 1006:
                errorMsg = ResourceDictionaryManager.GetResource("Upgrade_Error1006");
                return flag;
            case 1007:
                errorMsg = ResourceDictionaryManager.GetResource("Upgrade_Error1007");
                return flag;
            case 1008:
                errorMsg = ResourceDictionaryManager.GetResource("Upgrade_Error1008");
                return flag;
            case 1009:
                errorMsg = ResourceDictionaryManager.GetResource("Upgrade_Error1009");
                return flag;
            case 1010:
                errorMsg = ResourceDictionaryManager.GetResource("Upgrade_Error1010");
                return flag;
            case 1012:
                errorMsg = ResourceDictionaryManager.GetResource("Upgrade_Error1012");
                return flag;
            case 1013:
                errorMsg = ResourceDictionaryManager.GetResource("Upgrade_Error1013");
                return flag;
            case 1014:
                errorMsg = ResourceDictionaryManager.GetResource("Upgrade_Error1014");
                return flag;
            case 1015:
                errorMsg = ResourceDictionaryManager.GetResource("Upgrade_Error1015");
                return flag;
            case 1016:
                errorMsg = ResourceDictionaryManager.GetResource("Upgrade_Error1016");
                return flag;
            case 1017:
                errorMsg = ResourceDictionaryManager.GetResource("Upgrade_Error1017");
                return flag;
            case 1018:
                errorMsg = ResourceDictionaryManager.GetResource("Upgrade_Error1018");
                return flag;
            case 1019:
                errorMsg = ResourceDictionaryManager.GetResource("Upgrade_Error1019");
                return flag;
            case 1020:
                errorMsg = ResourceDictionaryManager.GetResource("Upgrade_Error1020");
                return flag;
            case 1023:
                errorMsg = ResourceDictionaryManager.GetResource("Upgrade_Error1023");
                return flag;
            // All of these codes share a single message resource.
            case 1:
            case 4:
            case 5:
            case 6:
            case 7:
            case 8:
            case 9:
            case 10:
            case 11:
            case 12:
            case 51:
            case 52:
            case 60:
            case 61:
            case 2001:
            case 2004:
            case 2005:
            case 2006:
            case 2007:
            case 2008:
            case 2009:
            case 2010:
            case 2011:
            case 2012:
            case 2051:
            case 2052:
            case 2060:
            case 2061:
                errorMsg = ResourceDictionaryManager.GetResource("Upgrade_Error20XX");
                return flag;
            case 10001:
                errorMsg = ResourceDictionaryManager.GetResource("Sys_port_occupied");
                return flag;
            default:
                flag = false;
                return flag;
        }
    }

    /// <summary>
    /// A missing file calls back false at once; otherwise the callback fires only on the states
    /// handled below.
    /// </summary>
    public void UpgradeApk(DeviceModel deviceModel, string file, bool isAutoRun, bool isAutoStart, Action<bool> callback)
    {
        if (!File.Exists(file))
        {
            NLogHelper.LogWarn(LogModuleType.AppUpgrade, "APK文件不存在: " + file);
            callback.Invoke(false);
            return;
        }

        var fileInfo = new FileInfo(file);
        // The null-forgiving operator only silences the compiler; GetMd5Task can still produce
        // null if hashing fails.
        var upgradeExecuter = new ApkInstallExecuter(deviceModel, GetMd5Task(file)!);

        // An empty version and a non-system flag are passed because the package is marked as an
        // app install, with the launch-after-install and launch-on-boot choices carried as request
        // fields.
        var task = new LocalUpgradeRequest
        {
            LocalPath = file,
            UpgradeFileName = Path.GetFileName(file),
            Version = "",
            Size = fileInfo.Length,
            IsSystemPackage = false,
            PackageType = PackageType.App,
            StartupAfterInstalled = isAutoRun,
            StartupAfterBoot = isAutoStart
        };

        // The callback runs only on success or SendUpgradeCommandFailed. Any other state is only
        // logged, and a missing file calls back with false at the check above.
        upgradeExecuter.OnUpgrade(task, (state, result) =>
        {
            NLogHelper.LogInfo(LogModuleType.AppUpgrade, $"{deviceModel.Sn} APK安装状态: {state}");
            if (state == UpgradeState.UpgradeSuccessed)
            {
                callback.Invoke(true);
            }
            else if (state == UpgradeState.SendUpgradeCommandFailed)
            {
                callback.Invoke(false);
            }
        });
    }
}
