/*
 * Starts the WPF application and keeps it running through rendering faults. Startup sets up
 * logging, the UI dispatcher and model mapping. A custom-protocol URL is handed to a running
 * instance, which ends this process; otherwise startup goes on to start background services, read
 * version and OEM files off the main path, and register global exception handlers. The config
 * callback then upgrades the database, starts UI freeze monitoring and schedules tracking.
 * Render-thread failures from the dispatcher feed a static burst counter that arms a delayed
 * restart check, and OnExit tears services down in a fixed order.
 */
using Application = System.Windows.Application;
using Config.Upgrade;
using Brireria.Bll.Device;
using Brireria.Core.CommonConfig.Config;
using brireria.Core.Device;
using brireria.Core.Device.Model.Device;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using Base.MessageCenter;
using System.Diagnostics;
using System.Linq;
using System.IO;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Config;
using Brireria.Base.DB;
using Brireria.Base.DB.DAL.Upgrade;
using Brireria.Base.Log;
using Brireria.Base.Threading;
using Brireria.Base.Utils.Helper;
using Brireria.Bll;
using Brireria.Core.Program;
using Brireria.UI.Common;
using Brireria.UI.Common.Helper;
using Brireria.UI.Program.Helper;
using Brireria.UI.Program.qt;
using Brireria.UI.ModelMapping.Mapping;
using Brireria.Main.Generated;
using Brireria.Base.TrackingPoint;
using Brireria.Base.TrackingPoint.Helper;
using Brireria.Base.TrackingPoint.Models.Enums;
using Brireria.UI.Cloud.AIAgent;
using Brireria.Core.TaskCenter;
using Brireria.UI.Toolsmenu.Download;
using Main.Infrastructure;
using Main.UiMonitor;

namespace Main
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App
    {
        /// <summary>
        /// Win32 query used by the restart timer tick as one source of hang evidence for the main
        /// window's handle.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool IsHungAppWindow(IntPtr hWnd);

        /// <summary>
        /// HRESULT that marks a render-thread failure; exception matching and payload naming both
        /// compare against it, and unchecked lets the hex literal be stored as an int.
        /// </summary>
        private const int HResultUceRenderThreadFailure = unchecked((int)0x8899000A);
        /// <summary>
        /// Error name put into the payload when the HRESULT matches; any other code is written as
        /// hex instead.
        /// </summary>
        private const string UceRenderThreadFailureName = "UCEERR_RENDERTHREADFAILURE";
        /// <summary>
        /// Restarts are refused until this long after ProcessStartUtc, so a hang found soon after
        /// launch clears the pending restart instead of relaunching.
        /// </summary>
        private static readonly TimeSpan UceRenderThreadFailureAutoRestartBlockAfterStartup = TimeSpan.FromMinutes(10);
        /// <summary>
        /// Debounce delay the timer waits before checking whether the main window is still in the
        /// foreground and hung.
        /// </summary>
        private static readonly TimeSpan UceRenderThreadFailureForegroundCheckDelay = TimeSpan.FromMilliseconds(1500);
        /// <summary>
        /// A UI freeze reported within this span before the timer tick counts as hang evidence even
        /// when IsHungAppWindow returns false.
        /// </summary>
        private static readonly TimeSpan UceRenderThreadFailureFreezeEvidenceWindow = TimeSpan.FromSeconds(10);
        /// <summary>
        /// Taken when the class's static fields are initialized; it marks the start of the startup
        /// block.
        /// </summary>
        private static readonly DateTime ProcessStartUtc = DateTime.UtcNow;
        /// <summary>
        /// Burst state: failures counted since the window start, and whether recovery already ran
        /// in this window; LogUceRenderThreadFailure resets all three when 60 seconds have passed.
        /// </summary>
        private static int _uceRenderFailureBurstCount;
        private static bool _uceRecoveryTriggeredInBurst;
        private static DateTime _uceRenderFailureBurstWindowStartUtc = DateTime.MinValue;
        /// <summary>
        /// Created on the first schedule and reused; the tick stops it, so each start fires once.
        /// </summary>
        private static DispatcherTimer _uceRenderThreadFailureRestartTimer;
        /// <summary>
        /// Set with the payload by ArmRenderThreadFailureRestart and cleared when the tick
        /// declines; _restartInProgress blocks re-entry, and the triggered flag allows one restart
        /// per process unless the attempt fails.
        /// </summary>
        private static bool _pendingRestartAfterRenderThreadFailure;
        private static bool _restartInProgress;
        private static bool _autoRestartTriggeredInCurrentProcess;
        private static UceRenderFailurePayload _pendingRenderThreadFailurePayload;
        /// <summary>
        /// Set by OnUiFreezeDetected; MinValue means no freeze has been seen yet.
        /// </summary>
        private static DateTime _lastUiFreezeDetectedUtc = DateTime.MinValue;

        /// <summary>
        /// Created and started in InitializeUiMonitoring, disposed in OnExit.
        /// </summary>
        private UiMonitor.UiResponsivenessMonitor _uiMonitor;
        /// <summary>
        /// Only created when a protocol URL is present at startup.
        /// </summary>
        private static SingleInstanceManager _singleInstanceManager;

        // 全局变量用于存储URL参数
        public static string StartupUrl { get; set; } = null;

        /// <summary>
        /// Registers font and focus-visual handling before any window exists, hooks Startup and
        /// subscribes the static restart handler; unsubscribing first keeps a single registration
        /// if App is constructed more than once.
        /// </summary>
        public App()
        {
            WpfFontFamilyFactory.Register();
            FocusVisualStyleRemover.Initialize();
            Startup += Application_Startup;
            MessageCenter.Instance.Unsubscribe(
                "MainWindowActivatedStable",
                OnMainWindowActivatedStableForRenderThreadFailureRestart);
            MessageCenter.Instance.Subscribe(
                "MainWindowActivatedStable",
                OnMainWindowActivatedStableForRenderThreadFailureRestart);
        }

        /// <summary>
        /// Runs in order: logging first so later steps can log, then the dispatcher provider and
        /// model mapping, single-instance handling, background services, config reading and the
        /// global exception handlers.
        /// </summary>
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            System.Threading.Thread.CurrentThread.Name = "Main";//设置线程名称
            NLogHelper.Init(CommonFolderHelper.LogFilesFolder);//日志初始化必须最前
            UiDispatcherProvider.SetDispatcher(new WpfUiDispatcher(Dispatcher));
            NLogHelper.LogDebug("[StartupTiming] Application_Startup.Begin");

            // Generated mappings fill a fresh registry before ModelMapping is initialized with it,
            // so lookups work before any window or service needs them.
            var modelAdapterRegistry = new ModelAdapterRegistry();
            ModelMappingGenerated.Register(modelAdapterRegistry);
            ModelMapping.Initialize(modelAdapterRegistry);

            // This executable's own process name, passed to ProcessHelper.KillAllProcess on the
            // path without a URL.
            var processName = Process.GetCurrentProcess().ProcessName;

            // 检查是否有命令行参数（URL）
            string startupUrl = null;
            // Only the first argument is examined; it becomes the URL only when it starts with the
            // custom protocol prefix, compared case-insensitively, so any other argument leaves
            // startupUrl null.
            if (e.Args.Length > 0)
            {
                string firstArg = e.Args[0];
                // 检查是否是自定义协议URL（viplex://）
                if (!string.IsNullOrEmpty(firstArg) &&
                    firstArg.StartsWith("viplex://", StringComparison.OrdinalIgnoreCase))
                {
                    startupUrl = firstArg;
                    // Kept static so code running after startup can read the URL this instance was
                    // launched with.
                    StartupUrl = firstArg;  // 存储到全局变量
                    NLogHelper.LogInfo(LogModuleType.Start, $"收到自定义协议 URL: {firstArg}");
                }
            }

            // 若有URL参数，先尝试通过 Named Pipe 发给已运行实例；成功则退出，不杀进程
            if (!string.IsNullOrEmpty(startupUrl))
            {
                NLogHelper.LogDebug("[StartupTiming] Application_Startup.SingleInstance.Check.Begin");
                _singleInstanceManager = new SingleInstanceManager();
                // True only when a running instance received the URL; then this process exits with
                // code 0 before any service starts.
                var sent = _singleInstanceManager.HasRunningInstanceAndSendUrl(startupUrl);
                NLogHelper.LogDebug($"[StartupTiming] Application_Startup.SingleInstance.Check.End sentToRunningInstance={sent}");
                if (sent)
                {
                    NLogHelper.LogInfo(LogModuleType.Start, "短链已发送给已运行实例，退出当前实例");
                    Environment.Exit(0);
                    return;
                }
                // 未检测到已运行实例时不杀进程，直接继续启动
            }
            else
            {
                // 非自定义协议启动，保持原有逻辑（杀掉同名进程）
                NLogHelper.LogDebug("[StartupTiming] Application_Startup.KillExistingProcess.Begin");
                // Reached only on the path without a URL, with this process's own name.
                ProcessHelper.KillAllProcess(processName);
                NLogHelper.LogDebug("[StartupTiming] Application_Startup.KillExistingProcess.End");
            }

            // Started before the config read and stopped again in OnExit step 2.
            BackgroundTaskQueue.StartDefault();
            NLogHelper.LogDebug("[StartupTiming] Application_Startup.WebSocketChannelBootstrap.Initialize.Begin");
            WebSocketChannelBootstrap.Initialize();
            NLogHelper.LogDebug("[StartupTiming] Application_Startup.WebSocketChannelBootstrap.Initialize.End");
            // Returns after queueing the version and OEM read; the database upgrade, monitoring
            // and tracking happen later in its callback.
            ReadConfigInfo();
            // Domain-level and unobserved task exceptions are only logged, while dispatcher
            // exceptions are marked handled so the UI loop keeps running.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            DispatcherUnhandledException += Application_DispatcherUnhandledException;
            TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;
            // Win32 call that marks the process DPI aware; its bool result is ignored.
            SetProcessDPIAware();
            // Queued at ApplicationIdle so the warmup waits until pending startup work on the
            // dispatcher is done; the returned operation is discarded.
            _ = Dispatcher.InvokeAsync(async () => await AiAgentWebViewWarmupService.TryStart(), DispatcherPriority.ApplicationIdle);
        }

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern bool SetProcessDPIAware();

        /// <summary>
        /// 初始化UI卡顿监控
        /// </summary>
        private void InitializeUiMonitoring()
        {
            // Release builds allow a 3000 ms stall before reporting a freeze, other builds 2000
            // ms; any failure here is logged and the app runs without a monitor.
            try
            {
                // 根据构建配置调整阈值
                int uiThresholdMs = CommonAppConfig.IsReleaseVersion ? 3000 : 2000;

                // The monitor checks every 100 ms; the handler is attached before Start so the
                // first detected freeze already reaches it.
                _uiMonitor = new UiResponsivenessMonitor(uiThresholdMs, 100); // 100ms检查间隔

                // 订阅UI卡顿事件
                _uiMonitor.UiFreezeDetected += OnUiFreezeDetected;

                _uiMonitor.Start();
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.ProxyError, "UI Monitoring Initialization Error:", ex);
            }
        }

        /// <summary>
        /// 处理UI卡顿事件
        /// </summary>
        private void OnUiFreezeDetected(object sender, UiFreezeEventArgs e)
        {
            // The timestamp is stored first, before any window inspection that could throw,
            // because the restart tick reads it as freeze evidence.
            _lastUiFreezeDetectedUtc = DateTime.UtcNow;
            NLogHelper.LogError(LogModuleType.UI, e.ToString());

            try
            {
                if (System.Windows.Application.Current == null)
                    return;

                // Only the first active window is described; with no application or no active
                // window only the freeze itself is logged.
                var active = System.Windows.Application.Current.Windows
                    .OfType<System.Windows.Window>()
                    .FirstOrDefault(w => w.IsActive);

                if (active == null)
                    return;

                // FullName can be null for some types, so the short name is the fallback.
                var windowType = active.GetType().FullName ?? active.GetType().Name;
                var owner = active.Owner;
                var ownerType = owner != null
                    ? owner.GetType().FullName ?? owner.GetType().Name
                    : "(none)";

                NLogHelper.LogError(
                    LogModuleType.UI,
                    $"[UI FREEZE] ActiveWindow: {windowType} | Title: {active.Title} | Owner: {ownerType}");
            }
            catch
            {
                // swallow — logging must never crash the freeze path
            }
        }

        /// <summary>
        /// Returns the run of digits at the start of input: "123456789CTM42" gives "123456789",
        /// "V2" gives an empty string, and null or empty input gives "0".
        /// </summary>
        private static string ExtractLeadingNumberString(string input)
        {
            if (string.IsNullOrEmpty(input))
            {
                return "0";
            }

            var sb = new StringBuilder();
            foreach (var ch in input)
            {
                if (!char.IsDigit(ch))
                {
                    break;
                }

                sb.Append(ch);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Reads startup configuration: the node-list address right away, then the version and OEM
        /// files in a background delegate whose tuple result is applied by a second delegate.
        /// </summary>
        private void ReadConfigInfo()
        {
            // The node-list address, read like OtaUrl.json, before anything asks for the node list;
            // with no file the built-in addresses stay.
            var serverNodesUrl = FileManager.StringFromFile(CommonFolderHelper.GetStartupPath("ServerNodesUrl.json", "Config")).Trim();
            // Trimmed content that is empty becomes null rather than an empty address.
            CommonRequestUrl.ServerNodesUrlSetting = serverNodesUrl.Length > 0 ? serverNodesUrl : null;

            // Each file is read in its own try, so a failure in one yields null for that item
            // only; the tuple always carries both slots.
            TaskAsyncHelper.Run<Tuple<SoftVersion, OEMInfo>>(() =>
            {
                SoftVersion softVersion = null;
                OEMInfo oemInfo = null;
                try
                {
                    var versionPath = CommonFolderHelper.GetStartupPath("AboutConfig.ini", "Config");
                    NLogHelper.LogInfo("ReadVersionInfo " + versionPath);
                    // A null result throws on VersionCode below and lands in the catch, leaving
                    // softVersion null.
                    softVersion = FileManager.ObjectFromFile<SoftVersion>(versionPath);
                    var leadingNumber = ExtractLeadingNumberString(softVersion.VersionCode);
                    // Fewer than 9 leading digits only logs an error and parsing continues:
                    // "12345" is logged, then VersionCodeInt becomes 12345.
                    if (string.IsNullOrEmpty(softVersion.VersionCode) || leadingNumber.Length < 9)
                    {
                        NLogHelper.LogError("App Version Code is error " + softVersion.VersionCode);
                    }

                    // With no leading digit the string is empty, TryParse fails and VersionCodeInt
                    // keeps whatever value it had.
                    if (long.TryParse(leadingNumber, out var versionCode))
                    {
                        softVersion.VersionCodeInt = versionCode;
                    }

                    // The text after the first "CTM" must be all digits: "123456789CTM42" splits
                    // into "123456789" and "42", giving CTMCodeInt 42, while "CTM42x" or no marker
                    // leaves CTMCodeInt unchanged.
                    var codeParts = softVersion.VersionCode?.Split("CTM", StringSplitOptions.None) ?? Array.Empty<string>();
                    if (codeParts.Length > 1 && long.TryParse(codeParts[1], out var ctmCode))
                    {
                        softVersion.CTMCodeInt = ctmCode;
                    }
                }
                catch (Exception ex)
                {
                    NLogHelper.LogError("ReadVersionInfo Exception", ex);
                    softVersion = null;
                }

                try
                {
                    var oemPath = CommonFolderHelper.GetStartupPath("OEMConfig.ini", "Config");
                    NLogHelper.LogInfo("OEMInfo " + oemPath);
                    oemInfo = FileManager.ObjectFromFile<OEMInfo>(oemPath);
                }
                catch (Exception ex)
                {
                    NLogHelper.LogError("ReadOEMInfo Exception", ex);
                    oemInfo = null;
                }

                NLogHelper.LogDebug($"[StartupTiming] ReadConfigInfo.Background.End hasVersion={softVersion != null} hasOem={oemInfo != null}");
                return Tuple.Create(softVersion, oemInfo);
            }, tuple =>
            {
                // With a null tuple the callback returns at once, so the download executor,
                // monitoring and tracking are not started either.
                if (tuple == null)
                {
                    NLogHelper.LogDebug("[StartupTiming] ReadConfigInfo.UiCallback.End outcome=nullTuple");
                    return;
                }

                var softVersion = tuple.Item1;
                var oemInfo = tuple.Item2;
                NLogHelper.LogDebug($"[StartupTiming] ReadConfigInfo.UiCallback.Begin hasVersion={softVersion != null} hasOem={oemInfo != null}");

                // OEM settings are applied first and regardless of whether the version file
                // loaded.
                if (oemInfo != null)
                {
                    CommonAppConfig.UpdateOEM(oemInfo.IsOEM, oemInfo.IsCloseAPPStore, oemInfo.DataFolderName);
                    NLogHelper.LogInfo(LogModuleType.Program, $"IsOEM: {CommonAppConfig.IsOEM}, IsCloseAppStore:{CommonAppConfig.IsCloseAppStore}");
                }

                if (softVersion != null)
                {
                    // Everything in this block needs a readable version file: without it the host
                    // cache, log path update, database upgrade, client-version trace and the
                    // stored settings below are skipped.
                    CommonAppConfig.UpdateVersion(softVersion.VersionName, softVersion.VersionCodeInt, softVersion.CTMCodeInt);
                    NLogHelper.LogInfo(LogModuleType.Upgrade, "开始初始化宿主环境缓存");
                    DesktopHostEnvironmentCache.Initialize();
                    NLogHelper.LogInfo(LogModuleType.Upgrade, "宿主环境缓存初始化调用完成");
                    NLogHelper.UpdateLogPath(CommonFolderHelper.LogFilesFolder);
                    NLogHelper.LogInfo(LogModuleType.Program, $"App Version: {CommonAppConfig.VersionName}, Code:{CommonAppConfig.VersionCode}, CTM:{CommonAppConfig.CtmCode}");

                    NLogHelper.LogDebug("[StartupTiming] ReadConfigInfo.DbUpgrade.Begin");
                    // The upgrade runs before UpdateOnLaunch records this launch's version code
                    // and before the stored settings are read.
                    NvDbManager.Instance.Upgrade();
                    NLogHelper.LogDebug("[StartupTiming] ReadConfigInfo.DbUpgrade.End");

                    // Records this launch's version code and reports whether the previous session
                    // ran a lower one; that case is only logged.
                    var traceResult = DbClientVersionTrace.UpdateOnLaunch(CommonAppConfig.VersionCode, null);
                    if (traceResult.LowerVersionSessionDetected)
                    {
                        NLogHelper.LogWarn(
                            LogModuleType.Upgrade,
                            "检测到上一会话运行过低版本客户端 " +
                            $"lastRun={traceResult.PreviousLastRunClientVersionCode} " +
                            $"maxEver={traceResult.PreviousMaxEverClientVersionCode} " +
                            $"current={CommonAppConfig.VersionCode}");
                    }

                    CommonAppConfig.UpdateAutoScreenShot(CommonConfigSp.GetInstance().IsAutoScreenShot());
                    // Removing before adding keeps a single handler, and it is attached before
                    // UpdateDistinctId runs so an id change raised by that call is saved.
                    CommonAppConfig.UserDistinctIdChanged -= UserDistinctIdChanged;
                    CommonAppConfig.UserDistinctIdChanged += UserDistinctIdChanged;
                    CommonAppConfig.UpdateDistinctId(CommonConfigSp.GetInstance().GetDistinctId());
                    CommonAppConfig.UpdateIsStartArp(CommonConfigSp.GetInstance().IsStartArp());
                }

                // 下载中心的执行器在启动时注册：未打开调试页时也能执行（重试）已存的下载任务
                DownloadTaskManager.GetInstance().AddTaskExecutor(TaskType.Download, new LogDownloadTaskExecutor());
                // Monitoring starts here, after the version and OEM settings have been applied,
                // not in Application_Startup.
                InitializeUiMonitoring();
                TrackingPointManager.Instance.TryTrackStart(() =>
                    TrackingPointBuilder.BuildExpressStartProperties("", "", "", "", "", null));

                // One minute later the device list is split by status and sent once as a startup
                // connect-list event.
                Task.Delay(60000).ContinueWith(t =>
                {
                    var allDevices = DeviceManager.Instance.QueryDeviceModels(d => true)?.ToList() ?? new List<DeviceModel>();
                    // Connected and Online both count as online and only Offline as offline;
                    // devices in any other status appear in neither list.
                    var onlineDevices = allDevices
                        .Where(d => d.Status == DeviceStatus.Connected || d.Status == DeviceStatus.Online)
                        .ToList();
                    var offlineDevices = allDevices
                        .Where(d => d.Status == DeviceStatus.Offline)
                        .ToList();

                    // Only product name and serial number are serialized, with nulls turned into
                    // empty strings, e.g. [{"ProductName":"","Sn":""}] for a device that has
                    // neither.
                    var onlineDeviceListJson = JsonConvert.SerializeObject(onlineDevices
                        .Select(d => new { ProductName = d.ProductName ?? "", Sn = d.Sn ?? "" })
                        .ToList());
                    var offlineDeviceListJson = JsonConvert.SerializeObject(offlineDevices
                        .Select(d => new { ProductName = d.ProductName ?? "", Sn = d.Sn ?? "" })
                        .ToList());

                    TrackingPointManager.Instance.TryTrackConnectList(
                        ConnectListOperationType.Startup,
                        () => TrackingPointBuilder.BuildConnectListProperties(onlineDeviceListJson, offlineDeviceListJson));
                });

                NLogHelper.LogDebug($"[StartupTiming] ReadConfigInfo.UiCallback.End hasVersion={softVersion != null} hasOem={oemInfo != null}");
            }, false, DispatcherPriority.Normal, null);
        }

        /// <summary>
        /// Persists each new distinct id reported by CommonAppConfig.
        /// </summary>
        private void UserDistinctIdChanged(object sender, string e)
        {
            CommonConfigSp.GetInstance().SaveDistinctId(e);
        }

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            NLogHelper.LogError(LogModuleType.ProxyError, "异常崩溃：", e.ExceptionObject as Exception);
        }

        /// <summary>
        /// Every dispatcher exception is marked handled so the dispatcher keeps running;
        /// render-thread failures take a separate path into the burst counter and recovery.
        /// </summary>
        private static void Application_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            if (IsUceRenderThreadFailure(e.Exception))
            {
                LogUceRenderThreadFailure(e.Exception);
                NLogHelper.LogError(LogModuleType.ProxyError, "Application_DispatcherUnhandledException:UCEERR", e.Exception);
                e.Handled = true;
                return;
            }

            // Missing resource keys are logged with the key so the absent resource can be found.
            if (e.Exception is ResourceReferenceKeyNotFoundException exception)
            {
                NLogHelper.LogError(LogModuleType.ProxyError, $"Application_DispatcherUnhandledException: kye == {exception.Key}", e.Exception);
            }
            else
            {
                NLogHelper.LogError(LogModuleType.ProxyError, "Application_DispatcherUnhandledException:", e.Exception);
            }

            e.Handled = true;
        }

        /// <summary>
        /// Matches by HRESULT alone, whatever the exception type; a null exception returns false.
        /// </summary>
        private static bool IsUceRenderThreadFailure(Exception exception)
        {
            if (exception is System.Runtime.InteropServices.COMException comException &&
                comException.HResult == HResultUceRenderThreadFailure)
            {
                return true;
            }

            return exception?.HResult == HResultUceRenderThreadFailure;
        }

        /// <summary>
        /// Counts failures in a 60-second window opened by the first failure after the last window
        /// ran out. Recovery runs on the first failure of each window, and detailed logs are
        /// written at counts 1, 10 and each multiple of 50. Example: 120 failures in 40 s trigger
        /// recovery once and log at 1, 10, 50 and 100; a failure 61 s after the window start opens
        /// a new window and triggers recovery again.
        /// </summary>
        private static void LogUceRenderThreadFailure(Exception exception)
        {
            var now = DateTime.UtcNow;
            if (_uceRenderFailureBurstWindowStartUtc == DateTime.MinValue ||
                (now - _uceRenderFailureBurstWindowStartUtc).TotalSeconds > 60)
            {
                _uceRenderFailureBurstWindowStartUtc = now;
                _uceRenderFailureBurstCount = 0;
                _uceRecoveryTriggeredInBurst = false;
                NLogHelper.LogInfo(LogModuleType.Program, "[UceRecover] burst window reset");
            }

            _uceRenderFailureBurstCount++;

            // The flag is set before TriggerUceRecovery runs, so a failure raised during recovery
            // does not start it again within the same window.
            if (!_uceRecoveryTriggeredInBurst)
            {
                _uceRecoveryTriggeredInBurst = true;
                TriggerUceRecovery(_uceRenderFailureBurstCount, exception);
            }

            if (_uceRenderFailureBurstCount != 1 &&
                _uceRenderFailureBurstCount != 10 &&
                _uceRenderFailureBurstCount % 50 != 0)
            {
                return;
            }

            var windowSummary = TryGetActiveWindowSummary();
            var message = $"[UI RENDER] UCEERR_RENDERTHREADFAILURE burstCount={_uceRenderFailureBurstCount} " +
                          $"windowStartUtc={_uceRenderFailureBurstWindowStartUtc:O} ActiveWindow={windowSummary}";

            NLogHelper.LogError(LogModuleType.UI, message, exception);
            NLogHelper.LogError(LogModuleType.Program, message, exception);
        }

        /// <summary>
        /// Uses the named error for the known HRESULT, otherwise the code as eight uppercase hex
        /// digits.
        /// </summary>
        private static UceRenderFailurePayload CreateUceRenderFailurePayload(int burstCount, Exception exception)
        {
            var hResult = exception.HResult;
            var errorName = hResult == HResultUceRenderThreadFailure
                ? UceRenderThreadFailureName
                : $"0x{hResult:X8}";
            return new UceRenderFailurePayload(burstCount, hResult, errorName);
        }

        /// <summary>
        /// When a restart is pending and none is under way, the main window's stable activation
        /// restarts the foreground check, with the message data added to the reason.
        /// </summary>
        private static void OnMainWindowActivatedStableForRenderThreadFailureRestart(object sender, MessageEventArgs e)
        {
            if (!_pendingRestartAfterRenderThreadFailure || _restartInProgress)
            {
                return;
            }

            var reason = e.Data as string ?? "unknown";
            ScheduleRenderThreadFailureRestartCheck($"MainWindowActivatedStable:{reason}");
        }

        /// <summary>
        /// Records the pending restart and starts the check at once only if the main window is
        /// visible, not minimized and active; otherwise the check waits for the activation message.
        /// </summary>
        private static void ArmRenderThreadFailureRestart(UceRenderFailurePayload payload)
        {
            _pendingRestartAfterRenderThreadFailure = true;
            _pendingRenderThreadFailurePayload = payload;

            var window = System.Windows.Application.Current?.MainWindow;
            var foreground = window != null &&
                             window.IsVisible &&
                             window.WindowState != WindowState.Minimized &&
                             window.IsActive;

            NLogHelper.LogWarn(
                LogModuleType.Program,
                $"[UceRestart] armed burst={payload.BurstCount} hResult=0x{payload.HResult:X8} error={payload.ErrorName} foreground={foreground}");

            if (foreground)
            {
                ScheduleRenderThreadFailureRestartCheck("armWhileForeground");
            }
        }

        /// <summary>
        /// Does nothing unless a restart is pending and none is already under way.
        /// </summary>
        private static void ScheduleRenderThreadFailureRestartCheck(string reason)
        {
            if (!_pendingRestartAfterRenderThreadFailure || _restartInProgress)
            {
                return;
            }

            if (_uceRenderThreadFailureRestartTimer == null)
            {
                // Background priority lets pending higher-priority dispatcher work run before the
                // tick.
                _uceRenderThreadFailureRestartTimer = new DispatcherTimer(DispatcherPriority.Background)
                {
                    Interval = UceRenderThreadFailureForegroundCheckDelay
                };
                _uceRenderThreadFailureRestartTimer.Tick += OnUceRenderThreadFailureRestartTimerTick;
            }

            // Stop then Start restarts the countdown, so repeated calls within 1500 ms collapse
            // into one tick 1500 ms after the last call.
            _uceRenderThreadFailureRestartTimer.Stop();
            _uceRenderThreadFailureRestartTimer.Start();
            NLogHelper.LogInfo(
                LogModuleType.Program,
                $"[UceRestart] schedule reason={reason} delayMs={UceRenderThreadFailureForegroundCheckDelay.TotalMilliseconds:0}");
        }

        /// <summary>
        /// Restarts only when the main window is still in the foreground with a valid handle, hang
        /// evidence exists, the startup block has passed and no restart has been triggered yet. A
        /// window that is not in the foreground or has no handle keeps the restart pending for the
        /// next activation; every other refusal clears it.
        /// </summary>
        private static void OnUceRenderThreadFailureRestartTimerTick(object sender, EventArgs e)
        {
            // Stopping first makes the timer fire once per schedule.
            _uceRenderThreadFailureRestartTimer?.Stop();

            if (!_pendingRestartAfterRenderThreadFailure || _restartInProgress)
            {
                return;
            }

            var payload = _pendingRenderThreadFailurePayload;
            var window = System.Windows.Application.Current?.MainWindow;
            if (payload == null || window == null ||
                !window.IsVisible ||
                window.WindowState == WindowState.Minimized ||
                !window.IsActive)
            {
                NLogHelper.LogInfo(
                    LogModuleType.Program,
                    $"[UceRestart] skip reason=windowNotForeground payloadNull={payload == null} hasWindow={window != null} active={window?.IsActive}");
                return;
            }

            // The handle comes from the window's HwndSource; a window without one gives zero.
            var hwnd = window == null ? IntPtr.Zero : (PresentationSource.FromVisual(window) as System.Windows.Interop.HwndSource)?.Handle ?? IntPtr.Zero;
            if (hwnd == IntPtr.Zero)
            {
                NLogHelper.LogWarn(LogModuleType.Program, "[UceRestart] skip reason=invalidMainWindowHandle");
                return;
            }

            var now = DateTime.UtcNow;
            // Evidence is either a monitor freeze within the last 10 seconds or Windows reporting
            // the handle as hung; a failed IsHungAppWindow call counts as not hung.
            var hasRecentFreezeEvidence = _lastUiFreezeDetectedUtc != DateTime.MinValue &&
                                          (now - _lastUiFreezeDetectedUtc) < UceRenderThreadFailureFreezeEvidenceWindow;
            var isHung = false;
            try
            {
                isHung = IsHungAppWindow(hwnd);
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.Program, "[UceRestart] IsHungAppWindow failed", ex);
            }

            if (!isHung && !hasRecentFreezeEvidence)
            {
                _pendingRestartAfterRenderThreadFailure = false;
                _pendingRenderThreadFailurePayload = null;
                NLogHelper.LogInfo(
                    LogModuleType.Program,
                    $"[UceRestart] clearPending reason=noHangEvidence hwnd=0x{hwnd.ToInt64():X}");
                return;
            }

            // Example: a hung window 4 minutes after start is inside the 10-minute block, so the
            // restart is dropped rather than deferred.
            if (now - ProcessStartUtc < UceRenderThreadFailureAutoRestartBlockAfterStartup)
            {
                _pendingRestartAfterRenderThreadFailure = false;
                _pendingRenderThreadFailurePayload = null;
                NLogHelper.LogWarn(
                    LogModuleType.Program,
                    $"[UceRestart] startupBlock skip hwnd=0x{hwnd.ToInt64():X} blockMinutes={UceRenderThreadFailureAutoRestartBlockAfterStartup.TotalMinutes:0}");
                return;
            }

            if (_autoRestartTriggeredInCurrentProcess)
            {
                _pendingRestartAfterRenderThreadFailure = false;
                _pendingRenderThreadFailurePayload = null;
                NLogHelper.LogWarn(
                    LogModuleType.Program,
                    $"[UceRestart] singleProcessLimit skip hwnd=0x{hwnd.ToInt64():X}");
                return;
            }

            RestartCurrentProcessAfterRenderThreadFailure(payload, hwnd);
        }

        /// <summary>
        /// Both flags are set before launching so re-entry returns early; an empty path or a launch
        /// exception resets both so a later failure can try again.
        /// </summary>
        private static void RestartCurrentProcessAfterRenderThreadFailure(UceRenderFailurePayload payload, IntPtr hwnd)
        {
            if (_restartInProgress)
            {
                return;
            }

            _restartInProgress = true;
            _autoRestartTriggeredInCurrentProcess = true;
            try
            {
                // Falls back to the main module's file name when ProcessPath is null.
                var processPath = Environment.ProcessPath ?? Process.GetCurrentProcess().MainModule?.FileName ?? string.Empty;
                if (string.IsNullOrWhiteSpace(processPath))
                {
                    NLogHelper.LogError(LogModuleType.Program, "[UceRestart] restart failed: empty executable path");
                    _restartInProgress = false;
                    _autoRestartTriggeredInCurrentProcess = false;
                    return;
                }

                // Shell execute starts the executable in its own folder with no arguments, so the
                // new instance takes the startup branch without a URL.
                var startInfo = new ProcessStartInfo(processPath)
                {
                    UseShellExecute = true,
                    WorkingDirectory = Path.GetDirectoryName(processPath) ?? string.Empty
                };
                Process.Start(startInfo);

                NLogHelper.LogError(
                    LogModuleType.ProxyError,
                    $"[UceRestart] auto restart burst={payload.BurstCount} hResult=0x{payload.HResult:X8} error={payload.ErrorName} hwnd=0x{hwnd.ToInt64():X}");
                // Exit follows the shutdown request so this process ends right after the new one
                // is launched.
                System.Windows.Application.Current?.Shutdown();
                Environment.Exit(0);
            }
            catch (Exception ex)
            {
                _restartInProgress = false;
                _autoRestartTriggeredInCurrentProcess = false;
                NLogHelper.LogError(LogModuleType.Program, "[UceRestart] auto restart failed", ex);
            }
        }

        /// <summary>
        /// Logs the main window's rendering context, arms the restart check when the payload
        /// reports a render-thread failure, then publishes the payload as UceRenderFailureDetected
        /// at Send priority. The context log and the publish each catch their own failures, so one
        /// cannot stop the other.
        /// </summary>
        private static void TriggerUceRecovery(int burstCount, Exception exception)
        {
            NLogHelper.LogInfo(LogModuleType.Program, $"[UceRecover] trigger burst={burstCount} mainWnd={System.Windows.Application.Current?.MainWindow?.GetType().Name ?? "null"}");
            try
            {
                var mainWindow = System.Windows.Application.Current?.MainWindow;
                var mainSource = mainWindow == null ? null : PresentationSource.FromVisual(mainWindow) as System.Windows.Interop.HwndSource;
                NLogHelper.LogInfo(
                    LogModuleType.Program,
                    $"[UceRecover] ctx burst={burstCount} " +
                    $"hwnd={(mainSource?.Handle ?? IntPtr.Zero):X} " +
                    $"isDisposed={mainSource?.IsDisposed} " +
                    $"compositionTarget={mainSource?.CompositionTarget?.GetType().Name ?? "null"} " +
                    $"primaryScreen={SystemParameters.PrimaryScreenWidth:0}x{SystemParameters.PrimaryScreenHeight:0} " +
                    $"monitorCount={System.Windows.Forms.SystemInformation.MonitorCount} " +
                    $"mainWindowState={mainWindow?.WindowState.ToString() ?? "null"} " +
                    $"mainWindowVis={mainWindow?.Visibility.ToString() ?? "null"} " +
                    $"renderMode={System.Windows.Media.RenderOptions.ProcessRenderMode}");
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.Program, "[UceRecover] ctx log failed", ex);
            }

            var payload = CreateUceRenderFailurePayload(burstCount, exception);
            if (payload.IsRenderThreadFailure)
            {
                ArmRenderThreadFailureRestart(payload);
            }

            try
            {
                MessageCenter.Instance.Publish(
                    null,
                    new MessageEventArgs("UceRenderFailureDetected", payload, null, null, null),
                    DispatcherPriority.Send);
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.Program, "[UceRecover] publish UceRenderFailureDetected failed", ex);
            }
        }

        /// <summary>
        /// Builds the window text for burst logs; the values in parentheses stand for no
        /// application, no active window or an exception while reading.
        /// </summary>
        private static string TryGetActiveWindowSummary()
        {
            try
            {
                if (System.Windows.Application.Current == null)
                    return "(no app)";

                var active = System.Windows.Application.Current.Windows
                    .OfType<System.Windows.Window>()
                    .FirstOrDefault(w => w.IsActive);

                if (active == null)
                    return "(none)";

                var windowType = active.GetType().FullName ?? active.GetType().Name;
                var owner = active.Owner;
                var ownerType = owner != null
                    ? owner.GetType().FullName ?? owner.GetType().Name
                    : "(none)";

                return $"{windowType} | Title: {active.Title} | Owner: {ownerType}";
            }
            catch
            {
                return "(summary failed)";
            }
        }

        /// <summary>
        /// Only logged; the exception is not marked observed here.
        /// </summary>
        static void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            NLogHelper.LogError(LogModuleType.ProxyError, "异常崩溃：", e.Exception);
        }

        /// <summary>
        /// Each step has its own try, so a failure is logged and the next step still runs; the
        /// async stops are waited on synchronously.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            // 1) Stop the UI freeze monitor thread.
            try { _uiMonitor?.Dispose(); }
            catch (Exception ex) { NLogHelper.LogError(LogModuleType.ProxyError, "OnExit dispose Ui Monitor Exception", ex); }

            // 2) Stop the background task queue.
            try { BackgroundTaskQueue.StopDefaultAsync().GetAwaiter().GetResult(); }
            catch (Exception ex) { NLogHelper.LogError(LogModuleType.ProxyError, "OnExit stop BackgroundTaskQueue Exception", ex); }

            // 3) Stop device search and flush pending device persistence.
            try
            {
                DeviceListService.StopSearchDevices();
                // The flush is given an 800 ms limit.
                DeviceListService.Instance.FlushPendingDevicePersistAsync(TimeSpan.FromMilliseconds(800)).GetAwaiter().GetResult();
            }
            catch (Exception ex) { NLogHelper.LogError(LogModuleType.ProxyError, "OnExit flush pending device persist exception", ex); }

            // 4) Tear down the preview SDK last.
            try
            {
                // Quit and UnInit run only when the preview runtime reports that it was
                // initialized.
                if (RtPreviewDll.HasInitialized)
                {
                    RtPreviewDll.Quit();
                    RtPreviewDll.UnInit();
                }
            }
            catch (Exception ex) { NLogHelper.LogError(LogModuleType.ProxyError, "OnExit quit/unInit preview runtime exception", ex); }

            // Base OnExit runs after all teardown steps.
            base.OnExit(e);
        }
    }
}
