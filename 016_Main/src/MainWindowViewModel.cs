/*
 * Runs the main window's startup and toolbar. On load it sets the UI language and theme. It then
 * decides whether a database migration or a playlist column backfill must run before the main page
 * is routed. Next, on a worker thread, it reads the cloud node address, then returns to the UI
 * thread to restore the cloud user, refresh the watermark config, check for software updates and
 * handle any launch link. A link forwarded by a second instance through the single-instance server
 * goes through the same path. Tree selection changes, plus a status subscription keyed by serial
 * number, keep the encryption, public SDK and protocol-switch menu flags current.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Config;
using Config.Models;
using Main.Startup;
using Main.View;
using Microsoft.Practices.Composite.Presentation.Commands;
using Microsoft.Win32;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;
using brireria.Core.Device.Protocol;
using MediaType = Brireria.Core.Program.Models.Enums.MediaTypeEnum;
using NodeResult = brireria.Core.Program.Protocol.NodeResultData<brireria.Core.Program.Protocol.Data>;
using Application = System.Windows.Application;
using Base.MessageCenter;
using BLL.Program;
using Brireria.Base.DB;
using Brireria.Base.FrameRouter.Navigation;
using Brireria.Base.Log;
using Brireria.Base.Threading;
using Brireria.Base.Uitls;
using Brireria.Base.Utils.Helper;
using Brireria.Base.Utils.Models;
using Brireria.Base.TrackingPoint;
using Brireria.Base.TrackingPoint.Helper;
using Brireria.Base.TrackingPoint.Models;
using Brireria.Base.TrackingPoint.Models.Enums;
using Brireria.Bll.Model.CheckUpdate;
using Brireria.Bll.Model.Device;
using Brireria.Bll.OldVersionUpgrade;
using Brireria.Bll.Software.CheckUpdate;
using Brireria.Core.CommonConfig.Config;
using Brireria.Core.CommonConfig.Helper;
using Brireria.Core.Device.Model.TbPublicSdk;
using Brireria.Core.Program.Helper;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.JsonModel;
using Brireria.Core.Program.Models.JsonModel.AnalogClockMedia;
using Brireria.Core.Program.Models.JsonModel.ColorfulText;
using Brireria.Core.Program.Models.JsonModel.DataBase;
using Brireria.Core.Program.Models.JsonModel.DigitalClockMedia;
using Brireria.Core.Program.Models.JsonModel.Office;
using Brireria.Core.Program.Models.JsonModel.RichText;
using Brireria.Core.Program.Models.JsonModel.RSS;
using Brireria.Core.Program.Models.JsonModel.Table;
using Brireria.Core.Program.Models.JsonModel.TimerMedia;
using Brireria.Core.Program.Models.JsonModel.WeatherMedia;
using Brireria.Core.Program.Models.JsonModel.WeatherMedia.RealTimeMedia;
using Brireria.UI.Cloud.Login;
using Brireria.UI.Cloud.Login.Views;
using Brireria.UI.Common.Component;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.Helper;
using Brireria.UI.Common.View;
using Brireria.UI.Common.ViewModel;
using Brireria.UI.Device.View.Configuration;
using Brireria.UI.Device.ViewModel;
using Brireria.UI.Device.ViewModel.Configuration;
using Brireria.UI.Program.Helper;
using Brireria.UI.Resource.Theme;
using Brireria.UI.Toolsmenu.View;
using Brireria.UI.Toolsmenu.View.Help.CheckUpdate;
using Brireria.UI.Toolsmenu.ViewModel;
using SixLabors.ImageSharp.Formats.Gif;
using GifMetadata = Brireria.Core.Program.Models.JsonModel.GifMetadata;

namespace Main
{
    /// <summary>
    /// Several fields carry state between methods. oldDeviceTreeItemModel names the device whose
    /// status subscription is live. _checkUpdateWindow is non-null while an update dialog is open
    /// and so blocks a second one. _nextCheckUpdateTimer holds the single pending update re-check.
    /// </summary>
    public class MainWindowViewModel : UiDeviceSelectedViewModel
    {
        /// <summary>
        /// Raised on the UI thread after a link forwarded by another instance has been stored and
        /// processed. What activation means is left to the subscribers.
        /// </summary>
        public event System.Action OnActivateWindow;
        /// <summary>
        /// Created in StartSingleInstanceServer at the end of OnLoaded, so it stays null until the
        /// window has loaded.
        /// </summary>
        SingleInstanceManager _singleInstanceManager;
        private string _title;
        private Config.Models.CloudUserInfo _currentUser;
        private LoginStatusEnum _loginStatus;
        private bool _toolBarIsEnabled = true;
        private bool _closebtnIsEnabled = true;
        /// <summary>
        /// The last single tree selection. The DeviceStatusChanged subscription is keyed by the
        /// serial number of this model, and OnOpenPublicSDK reads the device from here. It is reset
        /// to null when several terminals are selected at once.
        /// </summary>
        private TreeItemModel oldDeviceTreeItemModel;

        /// <summary>
        /// 云端/本地展示用户名
        /// </summary>
        private string _cloudUserName = string.Empty;

        /// <summary>
        /// These two subscriptions are attached at construction, so high-level-login messages and
        /// cloud user changes are handled even before OnLoaded runs. Title starts as the configured
        /// application name.
        /// </summary>
        public MainWindowViewModel() : base(false)
        {
            _title = CommonAppConfig.AppName;
            MessageCenter.Instance.Subscribe("IsHighLevelLoginMessage", OnIsHighLevelLoginMessage, priority: DispatcherPriority.DataBind);
            CommonAppConfig.CloudUserInfoChanged += CloudUserInfoChanged;
        }

        /// <summary>
        /// 云端用户信息变化：保存并刷新水印配置
        /// </summary>
        private async void CloudUserInfoChanged(object sender, Config.Models.CloudUserInfo e)
        {
            // Setting CurrentUser runs its setter, which recomputes LoginStatus and CloudUserName
            // before the user info is persisted.
            CurrentUser = e;
            CloudConfigSp.GetInstance().SaveUserInfo(e);
            // The watermark config is refreshed in both branches; the branch only changes what is
            // logged. When e is null, the else branch runs and logs an empty user name.
            if (e?.IsUserTokenValid == true)
            {
                NLogHelper.LogDebug(LogModuleType.Main, "【AI水印】用户已登录，刷新水印配置 user=" + e.Username);
                await CloudLoginManager.Instance.RefreshWatermarkConfigAsync();
            }
            else
            {
                NLogHelper.LogDebug(LogModuleType.Main, "【AI水印】用户未登录或Token无效，应用默认显示水印 user=" + e?.Username);
                await CloudLoginManager.Instance.RefreshWatermarkConfigAsync();
            }
        }

        private void OnIsHighLevelLoginMessage(object sender, MessageEventArgs e)
        {
            // Only a bool payload is applied; any other data leaves IsHighLevelLogin unchanged.
            // OnHighLevelLogin publishes this same message, so its own change also comes back
            // through here.
            if (e.Data is bool isHighLevelLogin)
            {
                IsHighLevelLogin = isHighLevelLogin;
            }
        }

        public override void OnLoaded()
        {
            NLogHelper.LogDebug("[StartupTiming] MainWindowViewModel.OnLoaded.Begin");
            base.OnLoaded();
            // Routes must be registered before SetHomeRoute selects one below. If MainWindowRouter
            // is null, every route call in this method is skipped through the null-conditional
            // operator.
            RouterManager.Instance.MainWindowRouter?.RegisterRoute(MainRouterName.MainPage, typeof(MainPage), RouterPageStartType.Singleton);
            RouterManager.Instance.MainWindowRouter?.RegisterRoute(MainRouterName.SelfUpgradePage, typeof(SelfUpgradePage), RouterPageStartType.Singleton);
            RouterManager.Instance.MainWindowRouter?.RegisterRoute(MainRouterName.UpgradeShellPage, typeof(UpgradeShellPage), RouterPageStartType.Singleton);
            // The language resources are merged before any page is routed, so the upgrade page and
            // the main page both load with the chosen language. While this runs, IsOEM is still
            // false, so the OEM help check inside UpdateLanguage returns early; it is repeated
            // after IsOEM is set.
            InitLang();

            // 首次初始化默认跟随系统，否则读取偏好（缺省深色）
            bool isFirstInit = NvDbManager.Instance.IsFirstInit;
            // On a first start the preference becomes FollowingSystem and is persisted. On later
            // starts the stored preference is read, and a missing one falls back to Dark. For
            // example, a stored value of Light yields Light, and no stored value yields Dark.
            AppCurrentThemeType = isFirstInit
                ? AppThemeType.FollowingSystem
                : CommonConfigSp.GetInstance().GetCurAppTheme() ?? AppThemeType.Dark;
            if (isFirstInit)
            {
                CommonConfigSp.GetInstance().UpdateCurAppTheme(AppThemeType.FollowingSystem);
            }

            try
            {
                // FollowingSystem is not a concrete theme. The system's current theme is read and
                // stored in CommonAppConfig, while AppCurrentThemeType here keeps FollowingSystem
                // as the user's preference. The listener is started only in this branch.
                if (AppCurrentThemeType == AppThemeType.FollowingSystem)
                {
                    AppThemeType systemTheme = SystemThemeHelper.GetSystemTheme();
                    CommonAppConfig.UpdateCurrentThemeType(systemTheme);
                    AppThemeManager.ChangeTheme(systemTheme);
                    StartThemeListening();
                }
                else
                {
                    CommonAppConfig.UpdateCurrentThemeType(AppCurrentThemeType);
                    AppThemeManager.ChangeTheme(CommonAppConfig.AppCurrentThemeType);
                }
            }
            catch (Exception ex)
            {
                // A theme failure is logged and startup carries on with whatever theme is already
                // applied.
                NLogHelper.LogError("init ChangeTheme error", ex);
            }

            NLogHelper.LogDebug($"[StartupTiming] MainWindowViewModel.OnLoaded.BaseConfigReady isFirstInit={isFirstInit} theme={CommonAppConfig.AppCurrentThemeType}");
            // A true result means a migration or backfill has started. The upgrade page becomes
            // home instead of the main page, and the theme is applied once more after routing.
            if (TryStartStartupUpgradePipeline())
            {
                NLogHelper.LogDebug($"[StartupTiming] MainWindowViewModel.OnLoaded.SetHomeRoute.Begin route={MainRouterName.SelfUpgradePage}");
                RouterManager.Instance.MainWindowRouter?.SetHomeRoute(MainRouterName.SelfUpgradePage, false);
                AppThemeManager.ChangeTheme(CommonAppConfig.AppCurrentThemeType);
                NLogHelper.LogDebug($"[StartupTiming] MainWindowViewModel.OnLoaded.SetHomeRoute.End route={MainRouterName.SelfUpgradePage}");
            }
            else
            {
                NLogHelper.LogDebug($"[StartupTiming] MainWindowViewModel.OnLoaded.SetHomeRoute.Begin route={MainRouterName.MainPage}");
                RouterManager.Instance.MainWindowRouter?.SetHomeRoute(MainRouterName.MainPage, false);
                NLogHelper.LogDebug($"[StartupTiming] MainWindowViewModel.OnLoaded.SetHomeRoute.End route={MainRouterName.MainPage}");
            }

            // IsOEM must be set before checkOEMUserHelp, which returns at once unless IsOEM is
            // true.
            IsOEM = CommonAppConfig.IsOEM;
            IsCloseAPPStore = CommonAppConfig.IsCloseAppStore;
            checkOEMUserHelp();

            // GetNode makes a blocking HTTPS request, so it runs on a worker thread.
            // ConfigFileHelper.Init needs both a resolved node and a non-empty DomainUrl. The UI
            // callback below is queued whether or not the node was found. When it was not found,
            // TryStartupCheckUpdate skips the update check because DomainUrl is empty.
            TaskAsyncHelper.RunAsync(() =>
            {
                NLogHelper.LogDebug("[StartupTiming] MainWindowViewModel.OnLoaded.AsyncConfig.GetNode.Begin");
                bool hasNode = GetNode();
                NLogHelper.LogDebug($"[StartupTiming] MainWindowViewModel.OnLoaded.AsyncConfig.GetNode.End hasNode={hasNode}");
                if (hasNode && !string.IsNullOrEmpty(CommonUrl.DomainUrl))
                {
                    NLogHelper.LogDebug("[StartupTiming] MainWindowViewModel.OnLoaded.AsyncConfig.ConfigFileInit.Begin");
                    ConfigFileHelper.Init(CommonUrl.DomainUrl);
                    NLogHelper.LogDebug("[StartupTiming] MainWindowViewModel.OnLoaded.AsyncConfig.ConfigFileInit.End");
                }

                TaskAsyncHelper.ToUiDispatcher(async () =>
                {
                    NLogHelper.LogDebug($"[StartupTiming] MainWindowViewModel.OnLoaded.AsyncConfig.UiCallback.Begin isLogined={CommonAppConfig.IsCloudUserLogined}");
                    // The stored user is restored first. Its setter computes a status from the
                    // token, and the next line then overwrites LoginStatus from
                    // CommonAppConfig.IsCloudUserLogined.
                    CurrentUser = CloudConfigSp.GetInstance().GetUserInfo();
                    CommonAppConfig.UpdateCurrentUserInfo(CurrentUser, false);
                    LoginStatus = CommonAppConfig.IsCloudUserLogined ? LoginStatusEnum.Logined : LoginStatusEnum.NotLogin;
                    NLogHelper.LogDebug(LogModuleType.Main, "【AI水印】应用启动刷新水印配置 isLogined=" + CommonAppConfig.IsCloudUserLogined.ToString());
                    // Order inside the callback: refresh the watermark config, refresh the token
                    // and user info, check for updates, then handle any launch link. Each await
                    // resumes here before the next step starts.
                    await CloudLoginManager.Instance.RefreshWatermarkConfigAsync();
                    await CloudLoginManager.Instance.RefreshTokenAndUserInfoIfNeededAsync();
                    TryStartupCheckUpdate();
                    ProcessStartupUrl();
                    NLogHelper.LogDebug($"[StartupTiming] MainWindowViewModel.OnLoaded.AsyncConfig.UiCallback.End isLogined={CommonAppConfig.IsCloudUserLogined}");
                }, false, DispatcherPriority.Normal);

                // Starts loading the time zone list from the worker after the UI callback has been
                // queued; nothing here reads its result.
                UnifiedTimeZoneHelper.GetTimeZoneListAsync();
            }, null, null);

            // These run synchronously on the UI thread while the worker is still resolving the
            // node. The registry write and the single-instance server therefore do not wait for
            // the network.
            RegisterCustomProtocol();
            StartSingleInstanceServer();
            // Removed again in OnUnLoad. It lets other parts of the application ask for an update
            // check through MessageCenter.
            MessageCenter.Instance.Subscribe("SoftwareCheckUpdate", OnSoftwareCheckUpdateHandler, priority: DispatcherPriority.DataBind);
        }

        private void OnSoftwareCheckUpdateHandler(object sender, MessageEventArgs e)
        {
            // OEM builds ignore the request. Unlike TryStartupCheckUpdate, this path does not
            // check whether DomainUrl is set.
            if (!IsOEM)
            {
                CheckUpdate();
            }
        }

        /// <summary>
        /// 获取云端节点地址
        /// </summary>
        private bool GetNode()
        {
            // A missing or blank address file returns false and leaves every CommonUrl field
            // untouched.
            string otaUrl = FileManager.StringFromFile(CommonFolderHelper.OtaUrlPath);
            if (string.IsNullOrWhiteSpace(otaUrl))
            {
                NLogHelper.LogInfo(LogModuleType.Main, "GetNode otaUrl is null");
                return false;
            }

            // The test-node flag is set when the address does not contain the substring "geo.". It
            // is set before the request, so it applies even if the request fails.
            CommonAppConfig.SetIsShowTestNode(!otaUrl.Contains("geo."));
            // This is a synchronous request, which is why OnLoaded calls GetNode only from a
            // worker thread.
            var result = HttpsProtocol.Instance.Get<NodeResult>(otaUrl);
            if (result.IsSuccess && result.Data?.Data?.Calrano != null)
            {
                // The four CommonUrl fields are set together and only when the Calrano block is
                // present. On any failure, the values they held before are kept.
                CommonUrl.DomainUrl = result.Data.Data.Calrano.Domain;
                CommonUrl.ManagerUrl = result.Data.Data.Calrano.Manager;
                CommonUrl.OssUrl = result.Data.Data.Calrano.Oss;
                CommonUrl.NodeKey = result.Data.Data.Calrano.Key;
                return true;
            }

            NLogHelper.LogInfo(LogModuleType.Main,
                "GetNode result.IsSuccess == false || result.Data == null || result.Data.Data == null || result.Data.Data.Calrano == null");
            return false;
        }

        /// <summary>
        /// 启动单实例服务，接收其他实例转发的链接
        /// </summary>
        private void StartSingleInstanceServer()
        {
            // The handler marshals onto the UI thread. It overwrites App.StartupUrl so that
            // ProcessStartupUrl reads the forwarded link, then raises OnActivateWindow.
            _singleInstanceManager = new SingleInstanceManager();
            _singleInstanceManager.OnShortUrlReceived += url =>
            {
                TaskAsyncHelper.ToUiDispatcher(() =>
                {
                    App.StartupUrl = url;
                    ProcessStartupUrl();
                    OnActivateWindow?.Invoke();
                }, true, DispatcherPriority.Normal);
            };
            _singleInstanceManager.StartServer();
        }

        /// <summary>
        /// 注册自定义协议 viplex://
        /// </summary>
        private void RegisterCustomProtocol()
        {
            try
            {
                // Environment.ProcessPath names the running executable, which can differ from the
                // file of the assembly that holds this code. It is used whenever it is available,
                // and the assembly location is only the fallback.
                string exePath = Assembly.GetExecutingAssembly().Location;
                string processPath = Environment.ProcessPath;
                if (!string.IsNullOrEmpty(processPath))
                {
                    exePath = processPath;
                }

                // The shell replaces %1 with the full link. For an executable at C:\App\app.exe,
                // the stored command is "C:\App\app.exe" "%1", with both parts quoted.
                string command = "\"" + exePath + "\" \"%1\"";
                // If the command already stored matches exactly, nothing is rewritten. Keys are
                // therefore written only on the first run, or after the executable has moved and
                // the path changed.
                using (RegistryKey commandKey = Registry.CurrentUser.OpenSubKey("Software\\Classes\\viplex\\shell\\open\\command"))
                {
                    if (commandKey?.GetValue("")?.ToString() == command)
                    {
                        NLogHelper.LogInfo(LogModuleType.CloudPlatformLogin, "自定义协议 viplex:// 已注册");
                        return;
                    }
                }

                // Everything is written under HKEY_CURRENT_USER\Software\Classes. The empty "URL
                // Protocol" value marks the key as a URL scheme handler for the shell, and the
                // ",0" suffix on the icon selects the executable's first icon resource.
                using (RegistryKey protocolKey = Registry.CurrentUser.CreateSubKey("Software\\Classes\\viplex"))
                {
                    if (protocolKey == null)
                    {
                        return;
                    }

                    protocolKey.SetValue("", "URL:viplex Protocol");
                    protocolKey.SetValue("URL Protocol", "");
                    using (RegistryKey iconKey = protocolKey.CreateSubKey("DefaultIcon"))
                    {
                        iconKey?.SetValue("", "\"" + exePath + "\",0");
                    }

                    using (RegistryKey openKey = protocolKey.CreateSubKey("shell\\open\\command"))
                    {
                        openKey?.SetValue("", command);
                    }

                    NLogHelper.LogInfo(LogModuleType.CloudPlatformLogin, "自定义协议 viplex:// 注册成功，路径: " + exePath);
                }
            }
            catch (Exception ex)
            {
                // Any registry error is logged and swallowed, so a failed registration never stops
                // startup.
                NLogHelper.LogError(LogModuleType.CloudPlatformLogin, "注册自定义协议失败", ex);
            }
        }

        /// <summary>
        /// 处理启动链接
        /// </summary>
        private async Task ProcessStartupUrl()
        {
            try
            {
                string url = App.StartupUrl;
                if (string.IsNullOrEmpty(url))
                {
                    return;
                }

                url = url.Replace("/?", "?");
                // Only the part before '?' is logged, so the token and key in the query string
                // never reach the log.
                NLogHelper.LogInfo(LogModuleType.CloudPlatformLogin, "开始处理 URL: " + url.Split('?')[0]);
                if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri))
                {
                    NLogHelper.LogError(LogModuleType.CloudPlatformLogin, "无效的 URL 格式: " + url.Split('?')[0], null);
                    return;
                }

                string action = uri.Host.ToLowerInvariant();
                NameValueCollection queryParams = HttpUtility.ParseQueryString(uri.Query);
                if (action == "login")
                {
                    await ProcessLoginAction(queryParams);
                    return;
                }

                NLogHelper.LogWarn(LogModuleType.CloudPlatformLogin, "未知的 action: " + action);
            }
            catch (Exception ex)
            {
                // Any error while parsing or logging in is logged and swallowed, so neither the
                // startup callback nor the forwarded-link handler sees an exception.
                NLogHelper.LogError(LogModuleType.CloudPlatformLogin, "处理启动 URL 失败", ex);
            }
        }

        /// <summary>
        /// OEM 时检查帮助文档是否存在
        /// </summary>
        private void checkOEMUserHelp()
        {
            if (!IsOEM)
            {
                return;
            }

            string langStr = CommonAppConfig.AppCurrentLanguage.ToString();
            // ZH and TW map to zh-cn, JP maps to jp, and every other language maps to en.
            // OnUserHelp uses the same folders, so this flag and the file that OnUserHelp opens
            // stay consistent.
            string helpFolder = langStr == "ZH" || langStr == "TW" ? "zh-cn" : langStr == "JP" ? "jp" : "en";
            if (!File.Exists(System.Windows.Forms.Application.StartupPath + "help\\" + helpFolder + "\\UserManual.pdf"))
            {
                // IsCloseUserHelp is recomputed after each language change, because UpdateLanguage
                // calls this method.
                IsCloseUserHelp = true;
                NLogHelper.LogInfo("没有找到帮助文档" + langStr);
                return;
            }

            IsCloseUserHelp = false;
        }

        public override void OnUnLoad()
        {
            // Both system listeners are stopped here, and the subscriptions keyed by the selected
            // device's serial number and the update-check subscription are removed.
            base.OnUnLoad();
            StopThemeListening();
            StopLanguageListening();
            MessageCenter.Instance.Unsubscribe("DeviceStatusChanged" + SelectedTreeItemModel?.SN, OnDeviceStatusChanged);
            MessageCenter.Instance.Unsubscribe("DeviceStatusChanged" + SelectedTreeItemModel?.SN, OnDeviceStatusChanged);
            MessageCenter.Instance.Unsubscribe("SoftwareCheckUpdate", OnSoftwareCheckUpdateHandler);
        }

        /// <summary>
        /// 窗口标题
        /// </summary>
        public string Title
        {
            get => _title;
            set => SetProperty(ref _title, value, true, "Title");
        }

        /// <summary>
        /// 当前登录的云端用户信息
        /// </summary>
        public Config.Models.CloudUserInfo CurrentUser
        {
            get => _currentUser;
            set
            {
                // A valid token means Logined. Without one, the status drops to NotLogin unless a
                // login is in progress. For example, while ProcessLoginAction has set Logining, a
                // user change without a valid token leaves Logining in place. CloudUserName
                // becomes "" when there is no user.
                SetProperty(ref _currentUser, value);
                if (CurrentUser?.IsUserTokenValid == true)
                {
                    LoginStatus = LoginStatusEnum.Logined;
                }
                else if (LoginStatus != LoginStatusEnum.Logining)
                {
                    LoginStatus = LoginStatusEnum.NotLogin;
                }
                CloudUserName = CurrentUser?.Username ?? "";
            }
        }

        public string CloudUserName
        {
            get => _cloudUserName;
            set => SetProperty(ref _cloudUserName, value, true, "CloudUserName");
        }

        /// <summary>
        /// 云端登录状态
        /// </summary>
        public LoginStatusEnum LoginStatus
        {
            get => _loginStatus;
            set
            {
                SetProperty(ref _loginStatus, value);
            }
        }


        /// <summary>
        /// 工具栏正常点击
        /// </summary>
        public bool ToolBarIsEnabled
        {
            // Set to false together with ClosebtnIsEnabled while a migration or backfill runs, and
            // set back to true in FinishStartupUpgradeAndEnterMain.
            get { return _toolBarIsEnabled; }
            set { SetProperty(ref _toolBarIsEnabled, value, true, nameof(ToolBarIsEnabled)); }
        }

        /// <summary>
        /// 主窗口关闭按钮
        /// </summary>
        public bool ClosebtnIsEnabled
        {
            get { return _closebtnIsEnabled; }
            set { SetProperty(ref _closebtnIsEnabled, value, true, nameof(ClosebtnIsEnabled)); }
        }

        /// <summary>
        /// Chooses one of three outcomes. On a first initialisation, the legacy database migration
        /// runs (and may be followed by a backfill), and the result is true. On a new database
        /// whose backfill can start without counting rows, the backfill runs and the result is
        /// true. Otherwise the result is false, the main page becomes home, and a repair check is
        /// queued in the background.
        /// </summary>
        private bool TryStartStartupUpgradePipeline()
        {
            NLogHelper.LogInfo(LogModuleType.Main, $"TryStartStartupUpgradePipeline IsFirstInit={NvDbManager.Instance.IsFirstInit}");
            if (NvDbManager.Instance.IsFirstInit)
            {
                // 升级场景：先旧库迁移，再回填节目列
                StartupUpgradeCoordinator.SetMode(StartupUpgradeMode.LegacyDbMigration);
                // The mode is set before work starts, so the coordinator reflects the pipeline
                // before the upgrade page is routed.
                BeginLegacyDbMigration();
                return true;
            }

            // 已是新库：按需回填节目列
            if (PlaylistColumnBackfillService.ShouldStartBackfillWithoutDbCount())
            {
                StartupUpgradeCoordinator.SetMode(StartupUpgradeMode.PlaylistColumnBackfill);
                BeginPlaylistColumnBackfill();
                return true;
            }

            // This runs only when no pipeline was started. The main page is already home, so a
            // later positive result switches the home route back to the upgrade page.
            ScheduleRepairBackfillCheckIfNeeded();
            NLogHelper.LogInfo(LogModuleType.Default, "启动升级：无需旧库迁移或节目列回填");
            return false;
        }

        /// <summary>
        /// 后台检查是否仍有待回填的数据，有则补跑回填。
        /// </summary>
        private void ScheduleRepairBackfillCheckIfNeeded()
        {
            // NeedBackfill runs on a worker thread. When it reports pending rows, the continuation
            // disables the toolbar and close button, routes to the upgrade page with true (unlike
            // the false used at startup), and starts the backfill.
            TaskAsyncHelper.Run(() => PlaylistColumnBackfillService.NeedBackfill(), need =>
            {
                if (!need)
                {
                    return;
                }
                NLogHelper.LogInfo(LogModuleType.Main,
                    "Playlist column repair backfill: pending rows after BackfillDone flag");
                StartupUpgradeCoordinator.SetMode(StartupUpgradeMode.PlaylistColumnBackfill);
                ToolBarIsEnabled = false;
                ClosebtnIsEnabled = false;
                RouterManager.Instance.MainWindowRouter?.SetHomeRoute(MainRouterName.SelfUpgradePage, true);
                BeginPlaylistColumnBackfill();
            });
        }

        private void BeginLegacyDbMigration()
        {
            // The toolbar and close button stay disabled until FinishStartupUpgradeAndEnterMain
            // runs at the end of the pipeline.
            ToolBarIsEnabled = false;
            ClosebtnIsEnabled = false;
            TaskAsyncHelper.RunWithParam<object, object>(
                _ =>
                {
                    // DbUpgrade receives the three static helpers below as callbacks:
                    // CheckIsNetworkPath, SetMetadata and ImportMedia. The work runs off the UI
                    // thread, and its null result is discarded.
                    DataMigrationService.Instance.DbUpgrade(CheckIsNetworkPath, SetMetadata, ImportMedia);
                    return null;
                },
                null,
                _ => OnLegacyMigrationCompleted());
        }

        /// <summary>
        /// After migration, the backfill starts at once when a row count is not needed. Otherwise
        /// NeedBackfill decides on a worker thread. Every branch ends in
        /// FinishStartupUpgradeAndEnterMain, either directly or after the backfill.
        /// </summary>
        private void OnLegacyMigrationCompleted()
        {
            // 未探测库条数时直接进入回填
            if (PlaylistColumnBackfillService.ShouldStartBackfillWithoutDbCount())
            {
                StartupUpgradeCoordinator.SetMode(StartupUpgradeMode.PlaylistColumnBackfill);
                BeginPlaylistColumnBackfill();
                return;
            }

            TaskAsyncHelper.Run(
                () => PlaylistColumnBackfillService.NeedBackfill(),
                need =>
                {
                    if (need)
                    {
                        StartupUpgradeCoordinator.SetMode(StartupUpgradeMode.PlaylistColumnBackfill);
                        BeginPlaylistColumnBackfill();
                    }
                    else
                    {
                        FinishStartupUpgradeAndEnterMain();
                    }
                });
        }

        private void BeginPlaylistColumnBackfill()
        {
            // Disabling again has no effect after a migration has already disabled these, but is
            // needed when the backfill is entered directly.
            ToolBarIsEnabled = false;
            ClosebtnIsEnabled = false;
            // FinishStartupUpgradeAndEnterMain runs after Run completes and ignores its result.
            TaskAsyncHelper.Run(
                () => PlaylistColumnBackfillService.Run(),
                _ => FinishStartupUpgradeAndEnterMain());
        }

        private void FinishStartupUpgradeAndEnterMain()
        {
            // Undoes what the pipeline set: the buttons are re-enabled, the mode returns to None
            // and the main page becomes home.
            ToolBarIsEnabled = true;
            ClosebtnIsEnabled = true;
            StartupUpgradeCoordinator.SetMode(StartupUpgradeMode.None);
            RouterManager.Instance.MainWindowRouter?.SetHomeRoute(MainRouterName.MainPage, true);
        }

        private static void SetMetadata(WidgetData oldDbWidgetData, string databaseVersion)
        {
            // A Type string that does not parse as a MediaType returns at once, and the widget is
            // left completely untouched, including ShowPic.
            if (!Enum.TryParse<MediaType>(oldDbWidgetData.Type, out MediaType mediaType))
                return;
            // ShowPic defaults to IconSource. The 图片, 视频 and 动图 cases replace it with a thumbnail
            // path built from the DataSource file name. For example, a DataSource of D:\m\clip.mp4
            // gives the name clip and the thumbnail file clip.jpg. The Office and 倒计时 cases
            // replace it with their own preview image.
            oldDbWidgetData.ShowPic = oldDbWidgetData.IconSource;
            switch (mediaType)
            {
                case MediaType.图片:
                case MediaType.视频:
                case MediaType.动图:
                    var name = Path.GetFileNameWithoutExtension(oldDbWidgetData.DataSource);
                    oldDbWidgetData.ShowPic = CommonFolderHelper.GetMediasThumbnailPath(name + ".jpg", "");
                    break;
                case MediaType.实时媒体:
                    // The GetMetadata<T> calls in this switch fill Metadata with the type each
                    // case expects. The Office and 倒计时 cases read Metadata straight after their
                    // call.
                    oldDbWidgetData.GetMetadata<RealTimeMediaInfo>();
                    break;
                case MediaType.天气:
                    oldDbWidgetData.GetMetadata<WeatherMediaInfo>();
                    break;
                case MediaType.富文本:
                    RichTextInfo? richTextInfo = oldDbWidgetData.GetMetadata<RichTextInfo>();
                    if (richTextInfo != null)
                    {
                        // For rich text, Content is created if missing, the structure is
                        // normalised, and the converter then fills the info from its RichText.
                        // Only in page-switch mode is RemainDuration normalised against
                        // databaseVersion and the total widget duration filled in.
                        richTextInfo.Content ??= new RichTextContent();
                        OldDbDurationMigrationPolicy.EnsureLegacyPageSwitchRichTextStructure(richTextInfo);
                        RichTextInfoAndFlowDocConverter converter = new RichTextInfoAndFlowDocConverter();
                        converter.ConvertToRichTextInfo(richTextInfo.RichText, richTextInfo);
                        if (OldDbDurationMigrationPolicy.IsRichTextPageSwitchMode(richTextInfo))
                        {
                            var pageSwitchAttr = richTextInfo.Content?.DisplayStyle?.PageSwitchAttributes;
                            if (pageSwitchAttr != null)
                            {
                                pageSwitchAttr.RemainDuration =
                                    OldDbDurationMigrationPolicy.NormalizeArchTextPageSwitchRemainDurationMillis(
                                        pageSwitchAttr.RemainDuration, databaseVersion);
                                // 旧库无 widget.duration 时补齐总时长
                                OldDbDurationMigrationPolicy.FillWidgetTotalDurationIfZero(
                                    oldDbWidgetData, richTextInfo);
                            }
                        }
                    }

                    break;
                case MediaType.Office:
                    oldDbWidgetData.GetMetadata<OfficeData>();
                    OfficeData? officeData = oldDbWidgetData.Metadata as OfficeData;
                    if (officeData != null)
                    {
                        // The stored per-page duration is multiplied by 1000. For example, 5
                        // becomes 5000 before the preview picture is taken.
                        officeData.OnePageDuration *= 1000L;
                        oldDbWidgetData.ShowPic = officeData.GetShowPic();
                    }

                    break;
                case MediaType.多彩文本:
                    oldDbWidgetData.GetMetadata<ColorfulTextMediaInfo>();
                    break;
                case MediaType.指针时钟:
                    // 指针时钟 and 石英时钟 both parse their metadata as AnalogClock.
                    oldDbWidgetData.GetMetadata<AnalogClock>();
                    break;
                case MediaType.翻页时钟:
                    oldDbWidgetData.GetMetadata<SteamMediaData>();
                    break;
                case MediaType.RSS:
                    oldDbWidgetData.GetMetadata<RssMediaInfo>();
                    break;
                case MediaType.表格:
                    oldDbWidgetData.GetMetadata<TableInfo>();
                    break;
                case MediaType.数据表:
                    oldDbWidgetData.GetMetadata<DataBaseInfos>();
                    break;
                case MediaType.石英时钟:
                    oldDbWidgetData.GetMetadata<AnalogClock>();
                    break;
                case MediaType.电子时钟:
                    oldDbWidgetData.GetMetadata<DigitalClock>();
                    break;
                case MediaType.倒计时:
                    oldDbWidgetData.GetMetadata<TimerMedia>();
                    TimerMedia? timerMedia = oldDbWidgetData.Metadata as TimerMedia;
                    if (timerMedia != null)
                    {
                        oldDbWidgetData.ShowPic = timerMedia.GetShowPic();
                    }

                    break;
            }

            // This check runs for every recognised type, so a metadata object that prints as the
            // literal text "null" is cleared whichever case produced it.
            if (oldDbWidgetData.Metadata?.ToString() == "null")
            {
                // 直接赋值为空，避免逐个判断族类
                oldDbWidgetData.Metadata = null;
            }
        }

        private static void ImportMedia(string url, string dataSource)
        {
            // A blank url is skipped. Otherwise a DesUnit is imported with dataSource as its Md5
            // and a Type fixed to 视频, whatever the widget's own type is.
            if (string.IsNullOrWhiteSpace(url))
            {
                return;
            }

            ProgramMediaHelper.ImportMediumFileInfo(new DesUnit()
                { Url = url, Md5 = dataSource, Type = MediaType.视频.ToString() });
        }

        private static bool CheckIsNetworkPath(WidgetData oldDbWidgetData)
        {
            // The result is false for a Type that does not parse, and for 图片, 视频 or 动图 widgets
            // whose OriginalDataSource is a network path. It is true for everything else. For
            // local 视频 and 动图 widgets the call also parses their metadata as a side effect.
            if (!Enum.TryParse<MediaType>(oldDbWidgetData.Type, out MediaType mediaType))
                return false;
            switch (mediaType)
            {
                case MediaType.图片:
                    if (FileHelper.IsNetworkPath(oldDbWidgetData.OriginalDataSource))
                        return false;
                    break;
                case MediaType.视频:
                    if (FileHelper.IsNetworkPath(oldDbWidgetData.OriginalDataSource))
                        return false;
                    oldDbWidgetData.GetMetadata<VideoMediaData>();
                    break;
                case MediaType.动图:
                    if (FileHelper.IsNetworkPath(oldDbWidgetData.OriginalDataSource))
                        return false;
                    oldDbWidgetData.GetMetadata<GifMetadata>();
                    break;
            }

            return true;
        }


        #region 调试菜单
        /// <summary>
        /// 打开调试页
        /// </summary>
        public ICommand OpenDebugCommand
        {
            get
            {
                // Each get creates a new DelegateCommand whose can-execute check always returns
                // true. The other commands in this class follow the same pattern.
                return new DelegateCommand<object>(OnOpenDebug, arg =>
                {
                    return true;
                });
            }
        }

        public void OnOpenDebug(object obj)
        {
            ShowDebugWindow();
        }

        public void ShowDebugWindow()
        {
            // The tracking event is sent before navigation. Navigation is skipped when
            // MainBasePageRouter is null.
            TrackDeveloperOptionsEntryClick();
            NLogHelper.LogDebug("调试窗口打开");
            // 打开调试菜单
            if (Brireria.UI.Common.Component.RouterManager.Instance.MainBasePageRouter != null)
                Brireria.UI.Common.Component.RouterManager.Instance.MainBasePageRouter?.NavigateTo(Brireria.UI.Common.Component.MainBasePageRouterName.DeveloperOptionsPage);
        }

        /// <summary>
        /// 埋点：开发者选项入口被点击，sn 取当前选中设备树节点上的 SN。
        /// </summary>
        private void TrackDeveloperOptionsEntryClick()
        {
            // With no device selected, the serial number, terminal type and model ID are all empty
            // strings. A Cloud device maps to CloudEndpoint, and any other device type maps to
            // LocalEndpoint. The properties are built lazily inside the lambda given to
            // TryTrackTerminalControl.
            DeviceModel? dm = SelectedTreeItemModel?.DeviceModel;
            string sn = dm?.Sn ?? string.Empty;
            string terminalType = dm == null
                ? string.Empty
                : dm.DeviceType == DeviceType.Cloud
                    ? OperationTypeConverter.ToTerminalTypeString(TerminalType.CloudEndpoint)
                    : OperationTypeConverter.ToTerminalTypeString(TerminalType.LocalEndpoint);
            string modelId = dm?.ModelId.ToString() ?? string.Empty;
            TrackingPointManager.Instance.TryTrackTerminalControl(
                TerminalControlOperationType.DeveloperDebugLoadClick,
                () => TrackingPointBuilder.BuildTerminalControlProperties(
                    TerminalControlOperationType.DeveloperDebugLoadClick,
                    ControlPageName.TerminalDeviceDetail,
                    terminalType,
                    sn,
                    true,
                    string.Empty,
                    string.Empty,
                    modelId));
        }
        #endregion

        #region 数据加密

        private bool _isSupportEncryption = false;

        /// <summary>
        /// 是否支持加密
        /// </summary>
        public bool IsSupportEncryption
        {
            get => _isSupportEncryption;
            set => SetProperty(ref _isSupportEncryption, value);
        }

        /// <summary>
        /// 数据加密窗口
        /// </summary>
        public Brireria.UI.Toolsmenu.View.Encryption Encryption { get; set; }

        /// <summary>
        /// 设置数据加密命令
        /// </summary>
        public ICommand OpenEncryptionCommand
        {
            get
            {
                return new DelegateCommand<object>(OnOpenEncryption, arg =>
                {
                    return true;
                });
            }
        }

        /// <summary>
        /// 打开数据加密
        /// </summary>
        /// <param name="obj"></param>
        public void OnOpenEncryption(object obj)
        {
            // A new window is created on every click. A visible one is hidden first. ShowDialog
            // blocks until the new window is closed.
            if (Encryption == null || !Encryption.IsVisible)
            {
                Encryption = new Encryption();
            }
            else
            {
                Encryption.Hide();
                Encryption = new Encryption();
            }

            Encryption.Owner = Application.Current.MainWindow;
            Encryption.ShowDialog();
        }
        #endregion

        #region 公共SDK
        private bool _isSupportPublicSDK = false;

        /// <summary>
        /// 是否支持公版SDK
        /// </summary>
        public bool IsSupportPublicSDK
        {
            get => _isSupportPublicSDK;
            set => SetProperty(ref _isSupportPublicSDK, value);
        }

        /// <summary>
        /// 工具栏「公版 SDK」可见性判定：
        /// 终端已连接且有配置时判定；交通设备要求允许实时监控。
        /// </summary>
        private static bool IsPublicSdkMenuSupported(DeviceModel deviceModel)
        {
            // A device qualifies only if it is a Terminal, is Connected and has a non-null
            // SFConfig. When IsJtDevice is true, the Monitoring_Control flag decides; otherwise
            // TbPublicSdkSupport decides. For example, a connected terminal with IsJtDevice true
            // and Monitoring_Control false gets no menu.
            if (deviceModel == null
                || deviceModel.DeviceType != DeviceType.Terminal
                || deviceModel.Status != DeviceStatus.Connected
                || deviceModel.SFConfig == null)
            {
                return false;
            }

            return deviceModel.IsJtDevice()
                ? deviceModel.SFConfig.ConfigInfo.Traffic.Monitoring_Control
                : TbPublicSdkSupport.IsTbPublicSdkSupported(deviceModel);
        }

        /// <summary>
        /// 「数据加密」与「切换协议」菜单共用的交通策略开关。
        /// </summary>
        private static bool IsJtTrafficMenuSupported(DeviceModel deviceModel)
        {
            // This requires a connected terminal with IsJtDevice true. A missing SFConfig yields
            // false through the ?. operator and the == true comparison. The result drives the
            // encryption and protocol-switch flags together.
            if (deviceModel == null
                || deviceModel.DeviceType != DeviceType.Terminal
                || deviceModel.Status != DeviceStatus.Connected
                || !deviceModel.IsJtDevice())
            {
                return false;
            }

            return deviceModel.SFConfig?.ConfigInfo.Traffic.Monitoring_Control == true;
        }

        /// <summary>
        /// 公共SDK窗口
        /// </summary>
        public PublicSDK PublicSDK { get; set; }

        /// <summary>
        /// 设置公共SDK命令
        /// </summary>
        public ICommand OpenPublicSDKCommand
        {
            get
            {
                return new DelegateCommand<object>(OnOpenPublicSDK, arg =>
                {
                    return true;
                });
            }
        }

        /// <summary>
        /// 打开公共SDK
        /// </summary>
        /// <param name="obj"></param>
        public void OnOpenPublicSDK(object obj)
        {
            // The device comes from oldDeviceTreeItemModel, not SelectedTreeItemModel. After a
            // multi-select, that field is null and nothing opens. Support is checked again at
            // click time because the device status may have changed since the menu flags were set.
            if (oldDeviceTreeItemModel is not TreeDeviceItemModel treeModel)
            {
                return;
            }

            if (!IsPublicSdkMenuSupported(treeModel.DeviceModel))
            {
                return;
            }

            // When IsJtDevice is false, a new TbPublicSDK dialog is shown each time and the
            // PublicSDK property is not used.
            if (!treeModel.DeviceModel.IsJtDevice())
            {
                Window window = new TbPublicSDK();
                window.Owner = Application.Current.MainWindow;
                window.ShowDialog();
                return;
            }

            if (PublicSDK == null || !PublicSDK.IsVisible)
            {
                PublicSDK = new PublicSDK();
            }
            else
            {
                PublicSDK.Hide();
                PublicSDK = new PublicSDK();
            }

            PublicSDK.Owner = Application.Current.MainWindow;
            PublicSDK.ShowDialog();
        }
        #endregion

        #region 切换协议
        private bool _isSupportSwitchingProtocol = false;

        /// <summary>
        /// 是否支持切换协议
        /// </summary>
        public bool IsSupportSwitchingProtocol
        {
            get => _isSupportSwitchingProtocol;
            set => SetProperty(ref _isSupportSwitchingProtocol, value);
        }

        /// <summary>
        /// 切换协议窗口
        /// </summary>
        public SwitchingProtocol SwitchingProtocol { get; set; }

        /// <summary>
        /// 设置切换协议命令
        /// </summary>
        public ICommand OpenSwitchingProtocolCommand
        {
            get
            {
                return new DelegateCommand<object>(OnOpenSwitchingProtocol, arg =>
                {
                    return true;
                });
            }
        }

        /// <summary>
        /// 打开切换协议
        /// </summary>
        /// <param name="obj"></param>
        public void OnOpenSwitchingProtocol(object obj)
        {
            // Nothing opens without a selected device. The device is passed to the dialog's view
            // model before ShowDialog, which blocks, so the dialog shows that device from the
            // start.
            DeviceModel? deviceModel = SelectedTreeItemModel?.DeviceModel;
            if (deviceModel == null)
            {
                NLogHelper.LogWarn("打开切换协议取消：当前未选中设备节点");
                return;
            }

            if (SwitchingProtocol == null || !SwitchingProtocol.IsVisible)
            {
                SwitchingProtocol = new SwitchingProtocol();
            }
            else
            {
                SwitchingProtocol.Hide();
                SwitchingProtocol = new SwitchingProtocol();
            }

            SwitchingProtocol.Owner = Application.Current.MainWindow;
            if (SwitchingProtocol.DataContext is SwitchingProtocolViewModel switchingProtocolViewModel)
            {
                switchingProtocolViewModel.ApplySelectedDevice(deviceModel);
            }
            SwitchingProtocol.ShowDialog();
        }
        #endregion

        #region 高级登录
        private bool _isHighLevelLogin = false;
        /// <summary>
        /// 是否高级登录
        /// </summary>
        public bool IsHighLevelLogin
        {
            get => _isHighLevelLogin;
            set => SetProperty(ref _isHighLevelLogin, value);
        }

        /// <summary>
        /// 高级登录命令
        /// </summary>
        public ICommand HighLevelLoginCommand
        {
            get
            {
                return new DelegateCommand<object>(OnHighLevelLogin, arg =>
                {
                    return true;
                });
            }
        }
        private void OnHighLevelLogin(object obj)
        {
            // The parameter text is parsed with bool.TryParse, so "true" or "False" work in any
            // letter case. Any other text does nothing, and no tracking event is sent.
            if (bool.TryParse(obj.ToString(), out bool isLogin))
            {
                if (isLogin)
                {
                    // High-level login applies only when the dialog returns true. The local flag,
                    // the global flag and the published message are all set, and the message comes
                    // back through OnIsHighLevelLoginMessage.
                    if (new HighLevelLoginView(new HighLoginAuthAction()).ShowDialog() == true)
                    {
                        IsHighLevelLogin = true;
                        CommonAppConfig.IsHighLevelLogin = true;
                        MessageCenter.Instance.Publish("IsHighLevelLoginMessage",
                            new MessageEventArgs("IsHighLevelLoginMessage", true), DispatcherPriority.DataBind);
                    }
                }
                else
                {
                    // With active quick-config tasks, logging out needs confirmation. Confirming
                    // cancels all tasks and lets the logout go on. Cancelling leaves canExit false
                    // and returns early, skipping the tracking below. If the dialog's DataContext
                    // is not a DialogBoxViewModel, no dialog is shown and the logout is also
                    // abandoned.
                    if (Brireria.UI.MonitorControl.ViewModel.QuickConfig.QuickConfigViewModel.HasAnyActiveTask())
                    {
                        DialogWindow dialogWindow = new DialogWindow(true);
                        var canExit = false;
                        if (dialogWindow.DataContext is DialogBoxViewModel dialogBoxViewModel)
                        {
                            dialogBoxViewModel.SetDialogType(DialogType.Tips, "");
                            dialogBoxViewModel.TipsVisibility = Visibility.Visible;
                            dialogBoxViewModel.Content =
                                ResourceDictionaryManager.GetResource("Device_RightItemLoginOutTipTitle");
                            dialogBoxViewModel.ContentTip =
                                ResourceDictionaryManager.GetResource("QuickConfig_ExitTaskStopNote");
                            dialogBoxViewModel.ConfirmCallback = () =>
                            {
                                Brireria.UI.MonitorControl.ViewModel.QuickConfig.QuickConfigViewModel.CancelAllActiveTasks();
                                canExit = true;
                            };
                            dialogBoxViewModel.CancelCallback = () => { canExit = false; };
                            dialogWindow.ShowDialog();
                        }

                        if (!canExit)
                        {
                            return;
                        }
                    }

                    IsHighLevelLogin = false;
                    CommonAppConfig.IsHighLevelLogin = false;
                    MessageCenter.Instance.Publish("IsHighLevelLoginMessage",
                        new MessageEventArgs("IsHighLevelLoginMessage", false), DispatcherPriority.DataBind);
                }

                // This event is sent after a successful login or logout and also after a login
                // dialog that was cancelled. The early return above is the only path that skips
                // it.
                TrackingPointManager.Instance.TryTrackSettings(
                    SettingsOperationType.SwitchAdvancedUser,
                    () => TrackingPointBuilder.BuildAdvancedLoginProperties());
            }
        }
        #endregion

        #region 工作模式
        /// <summary>
        /// Seeded from the shared config when the view model is constructed.
        /// </summary>
        private AppWorkModel _appCurrentWorkModel = Config.CommonAppConfig.AppCurrentWorkModel;

        /// <summary>
        /// 工作模式
        /// </summary>
        public AppWorkModel AppCurrentWorkModel
        {
            get => _appCurrentWorkModel;
            set => SetProperty(ref _appCurrentWorkModel, value);
        }

        /// <summary>
        /// 工作模式命令
        /// </summary>
        public ICommand WorkModelCommand
        {
            get
            {
                return new DelegateCommand<object>(OnWorkModelAction, arg =>
                {
                    return true;
                });
            }
        }

        private void OnWorkModelAction(object obj)
        {
            if (obj is string str)
            {
                // The string must be an AppWorkModel name. The tracking event is built from the
                // new mode's display name before the property changes, and the choice is then
                // persisted.
                if (Enum.TryParse(str, out AppWorkModel workModel))
                {
                    TrackingPointManager.Instance.TryTrackSettings(
                        SettingsOperationType.SwitchWorkMode,
                        () => TrackingPointBuilder.BuildWorkModeSwitchProperties(AppWorkModelExtension.GetAppWorkModelName(workModel)));
                    AppCurrentWorkModel = workModel;

                    // 保存设置
                    Config.CommonAppConfig.UpdateCurrentWorkModel(workModel);
                }
            }
        }
        #endregion

        /// <summary>
        /// 升级命令
        /// </summary>
        public ICommand UpgradeCommand
        {
            get
            {
                return new DelegateCommand<object>(OnUpgrade, arg =>
                {
                    return true;
                });
            }
        }

        private async void OnUpgrade(object obj)
        {
            TrackingPointManager.Instance.TryTrackSettings(
                SettingsOperationType.PerformFirmwareUpdate,
                () => TrackingPointBuilder.BuildFirmwareUpdateProperties());
            // Tracking is sent before navigation. A failure is only logged when the navigation
            // result is not an UpgradeShellPage with an UpgradeShellViewModel.
            if (RouterManager.Instance.MainWindowRouter != null)
            {
                if (!(await RouterManager.Instance.MainWindowRouter.NavigateTo(MainRouterName.UpgradeShellPage) is UpgradeShellPage upgradeShellPage &&
                    upgradeShellPage.DataContext is UpgradeShellViewModel))
                {
                    NLogHelper.LogInfo(LogModuleType.Main, "配置页面加载失败");
                }
            }
            else
            {
                NLogHelper.LogInfo("MainRouter is null");
            }
        }

        #region 设备状态
        /// <summary>
        /// 设备状态改变时进行按钮可见状态的切换
        /// </summary>
        /// <param name="model"></param>
        protected override void OnTreeItemSelectChanged(TreeItemModel model)
        {
            // 取消订阅上一个模型状态变化
            if (oldDeviceTreeItemModel is TreeDeviceItemModel treeModelOld)
            {
                // The subscription of the previous device is removed before the field is
                // overwritten. Otherwise a status change on a device that is no longer selected
                // would still update the menu flags.
                MessageCenter.Instance.Unsubscribe("DeviceStatusChanged" + treeModelOld.DeviceModel.Sn, OnDeviceStatusChanged);
            }

            oldDeviceTreeItemModel = model;
            if (model is TreeDeviceItemModel treeModel)
            {
                // Unsubscribing before subscribing means that selecting the same device again does
                // not register the handler twice.
                MessageCenter.Instance.Unsubscribe("DeviceStatusChanged" + treeModel.DeviceModel.Sn, OnDeviceStatusChanged);
                MessageCenter.Instance.Subscribe("DeviceStatusChanged" + treeModel.DeviceModel.Sn, OnDeviceStatusChanged, priority: DispatcherPriority.DataBind);
                // For example, a connected terminal with IsJtDevice true and Monitoring_Control
                // true enables all three menus. A connected terminal with IsJtDevice false that
                // passes TbPublicSdkSupport enables only the SDK menu. A tree item that is not a
                // device disables all three.
                if (IsJtTrafficMenuSupported(treeModel.DeviceModel))
                {
                    IsSupportEncryption = true;
                    IsSupportPublicSDK = IsPublicSdkMenuSupported(treeModel.DeviceModel);
                    IsSupportSwitchingProtocol = true;
                }
                else
                {
                    IsSupportEncryption = false;
                    IsSupportPublicSDK = IsPublicSdkMenuSupported(treeModel.DeviceModel);
                    IsSupportSwitchingProtocol = false;
                }
            }
            else
            {
                IsSupportEncryption = false;
                IsSupportPublicSDK = false;
                IsSupportSwitchingProtocol = false;
            }
        }

        /// <summary>
        /// 批量选中终端时取消订阅，并禁用加密、SDK、切换协议菜单。
        /// </summary>
        protected override void OnTreeDeviceItemListSelectChanged(List<TreeDeviceItemModel> treeDeviceModelList)
        {
            base.OnTreeDeviceItemListSelectChanged(treeDeviceModelList);
            // 取消对上一设备的订阅防泄漏
            if (oldDeviceTreeItemModel is TreeDeviceItemModel treeModelOld)
            {
                MessageCenter.Instance.Unsubscribe("DeviceStatusChanged" + treeModelOld.DeviceModel.Sn, OnDeviceStatusChanged);
            }
            // With the field cleared, OnDeviceStatusChanged changes nothing and OnOpenPublicSDK
            // returns at once until a single item is selected again.
            oldDeviceTreeItemModel = null;

            IsSupportEncryption = false;
            IsSupportPublicSDK = false;
            IsSupportSwitchingProtocol = false;
        }

        /// <summary>
        /// 设备状态改变
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnDeviceStatusChanged(object? sender, MessageEventArgs e)
        {
            // The flags are recomputed from the remembered device model, so the message payload is
            // never read. The same rules as in OnTreeItemSelectChanged apply.
            if (oldDeviceTreeItemModel is TreeDeviceItemModel treeModelOld)
            {
                NLogHelper.LogDebug("设备状态改变,设置加密、SDK、切换协议菜单可见性");
                if (IsJtTrafficMenuSupported(treeModelOld.DeviceModel))
                {
                    IsSupportEncryption = true;
                    IsSupportPublicSDK = IsPublicSdkMenuSupported(treeModelOld.DeviceModel);
                    IsSupportSwitchingProtocol = true;
                }
                else
                {
                    IsSupportEncryption = false;
                    IsSupportPublicSDK = IsPublicSdkMenuSupported(treeModelOld.DeviceModel);
                    IsSupportSwitchingProtocol = false;
                }
            }
        }
        #endregion

        #region OEM
        private bool _isOEM = false;
        public bool IsOEM
        {
            get => _isOEM;
            set => SetProperty(ref _isOEM, value);
        }

        private bool _isShowHelpBad = false;
        /// <summary>
        /// The help badge is set together with the update badge when a newer version is found, and
        /// is cleared by OnHelpAction.
        /// </summary>
        public bool IsShowHelpBad
        {
            get => _isShowHelpBad;
            set => SetProperty(ref _isShowHelpBad, value);
        }

        private bool _isShowCheckUpdateBad = false;
        public bool IsShowCheckUpdateBad
        {
            get => _isShowCheckUpdateBad;
            set => SetProperty(ref _isShowCheckUpdateBad, value);
        }

        // 下一次检查升级的定时器
        private Timer? _nextCheckUpdateTimer;
        /// <summary>
        /// Non-null only while an update dialog opened from this class is showing. ShowUpdateDialog
        /// and OnCheckUpdate both check it, so the two cannot stack.
        /// </summary>
        private Brireria.UI.Toolsmenu.View.Help.CheckUpdate.CheckUpdateWindow? _checkUpdateWindow;

        /// <summary>
        /// 启动时检测升级，要否提示
        /// </summary>
        private void TryStartupCheckUpdate()
        {
            // The startup check is skipped in OEM builds and when GetNode has not filled
            // DomainUrl.
            if (IsOEM)
            {
                return;
            }

            // 云端节点未就绪时跳过启动检测
            if (string.IsNullOrWhiteSpace(Config.CommonUrl.DomainUrl))
            {
                NLogHelper.LogInfo(LogModuleType.SelfUpgrade, "上位机自升级 跳过启动检测：云端节点未就绪");
                return;
            }

            CheckUpdate();
        }

        /// <summary>
        /// 检查升级
        /// </summary>
        private void CheckUpdate()
        {
            // The service's callback sets both badges and posts the dialog only for a successful
            // result whose data reports a version newer than VersionCode. The service returns the
            // number of minutes until the next check, and a value of 0 or less schedules nothing.
            TaskAsyncHelper.ToUiDispatcher(async () =>
                {
                    try
                    {
                        // 检查升级
                        // 下一次检查的时间
                        // 0.不在提示
                        int nextMinutes = await NormalSingleton<CheckUpdateService>.Instance.CheckUpdate(result =>
                        {
                            if (result.IsSuccess == true && result.Data is not null && result.Data.HasNewVersion(Config.CommonAppConfig.VersionCode))
                            {
                                // 检查到新版本就显示提示
                                IsShowCheckUpdateBad = IsShowHelpBad = true;
                                UiDispatcherProvider.Post(
                                    () => ShowUpdateDialog(result), UiDispatchPriority.Normal);
                            }
                        });

                        // The previous timer is disposed first, so at most one re-check is ever
                        // pending.
                        if (_nextCheckUpdateTimer != null)
                        {
                            await _nextCheckUpdateTimer.DisposeAsync();
                            _nextCheckUpdateTimer = null;
                        }

                        if (nextMinutes > 0)
                        {
                            // A period of InfiniteTimeSpan makes the timer fire only once. It
                            // fires on a thread-pool thread, and CheckUpdate dispatches back to
                            // the UI thread. For example, a result of 60 runs one more check about
                            // 60 minutes later, and that check schedules the next one.
                            _nextCheckUpdateTimer = new Timer(_ => CheckUpdate(), null,
                                TimeSpan.FromMinutes(nextMinutes),
                                Timeout.InfiniteTimeSpan);
                        }
                    }
                    catch (Exception e)
                    {
                        NLogHelper.LogError(LogModuleType.Main, "CheckUpdate exception", e);
                    }
                }, false,
                DispatcherPriority.Normal);
        }

        /// <summary>
        /// 展示软件升级页面
        /// </summary>
        /// <param name="result"></param>
        private void ShowUpdateDialog(ResultData<CheckUpdateResult> result)
        {
            // Skipped while another update window is open. ShowDialog blocks, and the field is
            // cleared only after the window closes.
            if (_checkUpdateWindow == null)
            {
                _checkUpdateWindow = new CheckUpdateWindow(result.Data);
                _checkUpdateWindow.ShowDialog();
                _checkUpdateWindow = null;
            }
        }
        #endregion

        #region 检查升级
        /// <summary>
        /// 检查升级命令
        /// </summary>
        public ICommand CheckUpdateCommand
        {
            get
            {
                return new DelegateCommand<object>(OnCheckUpdate, arg =>
                {
                    return true;
                });
            }
        }

        /// <summary>
        /// 检查升级
        /// </summary>
        /// <param name="obj"></param>
        private void OnCheckUpdate(object obj)
        {
            // A second click while any update window is open does nothing. This window is given
            // null instead of a result object.
            if (_checkUpdateWindow != null)
            {
                return;
            }

            TrackingPointManager.Instance.TryTrackSettings(
                SettingsOperationType.CheckForUpdates,
                () => TrackingPointBuilder.BuildCheckUpdateProperties());
            _checkUpdateWindow = new CheckUpdateWindow(null);
            _checkUpdateWindow.ShowDialog();
            _checkUpdateWindow = null;
        }
        #endregion

        #region 帮助菜单
        public void OnHelpAction()
        {
            // Only the help badge is cleared here.
            IsShowHelpBad = false;
        }

        /// <summary>
        /// 用户帮助
        /// </summary>
        private bool _isCloseUserHelp = false;

        public bool IsCloseUserHelp
        {
            get => _isCloseUserHelp;
            set => SetProperty(ref _isCloseUserHelp, value);
        }

        public ICommand UserHelpCommand
        {
            get
            {
                return new DelegateCommand<object>(OnUserHelp, arg =>
                {
                    return true;
                });
            }
        }

        /// <summary>
        /// 打开用户手册
        /// </summary>
        /// <param name="obj"></param>
        private void OnUserHelp(object obj)
        {
            TrackingPointManager.Instance.TryTrackSettings(
                SettingsOperationType.ViewUserManual,
                () => TrackingPointBuilder.BuildUserManualProperties());
            // The folder choice matches checkOEMUserHelp. UseShellExecute must be true so that the
            // PDF opens with its associated application rather than being started as an
            // executable.
            string langStr = Config.CommonAppConfig.AppCurrentLanguage.ToString();
            if (langStr == "ZH" || langStr == "TW")
            {
                if (!File.Exists(System.Windows.Forms.Application.StartupPath + "help\\zh-cn\\UserManual.pdf"))
                {
                    NLogHelper.LogInfo("没有找到帮助文档" + langStr);
                    return;
                }
                System.Diagnostics.Process.Start(new ProcessStartInfo(System.Windows.Forms.Application.StartupPath + "help\\zh-cn\\UserManual.pdf") { UseShellExecute = true });
            }
            else if (langStr == "JP")
            {
                if (!File.Exists(System.Windows.Forms.Application.StartupPath + "help\\jp\\UserManual.pdf"))
                {
                    NLogHelper.LogInfo("没有找到帮助文档" + langStr);
                    return;
                }
                System.Diagnostics.Process.Start(new ProcessStartInfo(System.Windows.Forms.Application.StartupPath + "help\\jp\\UserManual.pdf") { UseShellExecute = true });
            }
            else
            {
                if (!File.Exists(System.Windows.Forms.Application.StartupPath + "help\\en\\UserManual.pdf"))
                {
                    NLogHelper.LogInfo("没有找到帮助文档" + langStr);
                    return;
                }
                System.Diagnostics.Process.Start(new ProcessStartInfo(System.Windows.Forms.Application.StartupPath + "help\\en\\UserManual.pdf") { UseShellExecute = true });
            }
        }

        /// <summary>
        /// 是否OEM关闭应用商店
        /// </summary>
        private bool _isCloseAPPStore = false;

        public bool IsCloseAPPStore
        {
            get => _isCloseAPPStore;
            set => SetProperty(ref _isCloseAPPStore, value);
        }

        /// <summary>
        /// 关于
        /// </summary>
        public ICommand ShowAboutWnd
        {
            get
            {
                return new DelegateCommand<object>(OnShowAboutWnd, arg =>
                {
                    return true;
                });
            }
        }

        public void OnShowAboutWnd(object obj)
        {
            TrackingPointManager.Instance.TryTrackSettings(
                SettingsOperationType.ViewAboutSoftware,
                () => TrackingPointBuilder.BuildAboutUsProperties());
            Window AboutWnd = new Window();
            AboutWnd.Owner = System.Windows.Application.Current.MainWindow;
            AboutWnd.ShowDialog();
        }
        #endregion

        #region 应用样式设置（换肤）
        /// <summary>
        /// Seeded from the shared config at construction, then overwritten in OnLoaded with the
        /// stored preference.
        /// </summary>
        private AppThemeType _appCurrentThemeType = CommonAppConfig.AppCurrentThemeType;

        /// <summary>
        /// 应用风格
        /// </summary>
        public AppThemeType AppCurrentThemeType
        {
            get => _appCurrentThemeType;
            set => SetProperty(ref _appCurrentThemeType, value, true, "AppCurrentThemeType");
        }

        /// <summary>
        /// 应用风格的命令
        /// </summary>
        public ICommand AppThemeChangeCommand
        {
            get
            {
                return new DelegateCommand<object>(OnAppThemeChangeAction, arg =>
                {
                    return true;
                });
            }
        }

        private void OnAppThemeChangeAction(object obj)
        {
            if (obj is string str && Enum.TryParse(str, out AppThemeType appThemeType))
            {
                try
                {
                    // Following the system stores the preference, applies the current system theme
                    // and starts the listener. A concrete theme stops the listener first, so a
                    // later system change cannot override the user's choice. Any error is logged
                    // and the previous theme stays.
                    if (appThemeType == AppThemeType.FollowingSystem)
                    {
                        TrackingPointManager.Instance.TryTrackSettings(
                            SettingsOperationType.SwitchAppearance,
                            () => TrackingPointBuilder.BuildAppearanceSwitchProperties("跟随系统"));
                        // 选择"跟随系统"：设置偏好，获取当前系统主题并应用
                        AppCurrentThemeType = AppThemeType.FollowingSystem;
                        CommonConfigSp.GetInstance().UpdateCurAppTheme(AppThemeType.FollowingSystem);

                        // 获取当前系统主题并应用
                        var actualTheme = Brireria.UI.Common.Helper.SystemThemeHelper.GetSystemTheme();
                        ApplyActualTheme(actualTheme);

                        // 开始监听系统主题变化
                        StartThemeListening();
                    }
                    else
                    {
                        // 选择"浅色/深色"：取消监听后切换主题
                        StopThemeListening();

                        string appearance = appThemeType == AppThemeType.Light ? "浅色模式" : "深色模式";
                        TrackingPointManager.Instance.TryTrackSettings(
                            SettingsOperationType.SwitchAppearance,
                            () => TrackingPointBuilder.BuildAppearanceSwitchProperties(appearance));
                        AppCurrentThemeType = appThemeType;
                        ApplyActualTheme(appThemeType);
                        CommonConfigSp.GetInstance().UpdateCurAppTheme(appThemeType);
                    }
                }
                catch (Exception ex)
                {
                    NLogHelper.LogError("OnAppThemeChangeAction error", ex);
                }
            }
        }

        /// <summary>
        /// 应用实际主题（Light或Dark）
        /// </summary>
        /// <param name="actualTheme">实际主题</param>
        private void ApplyActualTheme(AppThemeType actualTheme)
        {
            // 切换前通知
            Config.CommonAppConfig.BeforeChanged(actualTheme);

            // 切换主题
            Brireria.UI.Resource.Theme.AppThemeManager.ChangeTheme(actualTheme);
            // The shared config is updated before the appThemeChanged message is published, so
            // handlers that read CommonAppConfig.AppCurrentThemeType see the new value.
            // BeforeChanged and AfterChanged bracket the whole switch.
            Config.CommonAppConfig.UpdateCurrentThemeType(actualTheme);

            // 发布主题变更消息
            MessageCenter.Instance.Publish(this,
                new MessageEventArgs("appThemeChanged", actualTheme), DispatcherPriority.DataBind);

            // 切换后通知
            Config.CommonAppConfig.AfterChanged(actualTheme);
        }

        /// <summary>
        /// 开始监听系统主题变化
        /// </summary>
        private void StartThemeListening()
        {
            // A system change is applied only while the preference is FollowingSystem. It is
            // ignored when it equals the theme already stored in the shared config. For example,
            // Dark followed by Dark is ignored, while Dark followed by Light is applied.
            Brireria.UI.Common.Helper.SystemThemeHelper.StartListening(newTheme =>
            {
                // 只有在跟随系统模式下才应用系统主题变化
                if (AppCurrentThemeType == AppThemeType.FollowingSystem)
                {
                    // 防止重复应用相同主题（去抖动）
                    if (Config.CommonAppConfig.AppCurrentThemeType == newTheme)
                    {
                        NLogHelper.LogInfo("系统主题未变化，忽略重复应用");
                        return;
                    }

                    ApplyActualTheme(newTheme);
                }
            });
        }

        /// <summary>
        /// 停止监听系统主题变化
        /// </summary>
        private void StopThemeListening()
        {
            Brireria.UI.Common.Helper.SystemThemeHelper.StopListening();
        }
        #endregion

        #region 中/英文切换
        private LanguageType _currentLang = CommonAppConfig.AppCurrentLanguage;
        /// <summary>
        /// 当前语言（用于显示）
        /// </summary>
        public LanguageType CurrentLang
        {
            get => _currentLang;
            set
            {
                // There is no equality check, so every assignment raises notifications for both
                // CurrentLang and the derived CurrentLangForCheck.
                _currentLang = value;
                RaisePropertyChanged("CurrentLang");
                RaisePropertyChanged("CurrentLangForCheck");
            }
        }

        private bool _isLanguageFollowSystem = false;
        /// <summary>
        /// 是否跟随系统语言
        /// </summary>
        public bool IsLanguageFollowSystem
        {
            get => _isLanguageFollowSystem;
            set
            {
                // The setter also raises CurrentLangForCheck, whose value depends on this flag.
                _isLanguageFollowSystem = value;
                RaisePropertyChanged("IsLanguageFollowSystem");
                RaisePropertyChanged("CurrentLangForCheck");
            }
        }

        /// <summary>
        /// 用于 QSButton.Tag 绑定的选中值（"FollowSystem" 或具体语言）
        /// </summary>
        public string CurrentLangForCheck
        {
            // For example, it returns "FollowSystem" while following the system, and the enum name
            // such as "JP" otherwise.
            get => IsLanguageFollowSystem ? "FollowSystem" : _currentLang.ToString();
        }

        /// <summary>
        /// 切换语言的命令
        /// </summary>
        public ICommand LangCommand
        {
            get { return new DelegateCommand<object>(SetLang, arg => { return true; }); }
        }
        /// <summary>
        /// 语言切换方法
        /// </summary>
        /// <param name="obj"></param>
        public void SetLang(object obj)
        {
            try
            {
                // A null argument becomes "", which is not "FollowSystem". It then fails to parse
                // and the language falls back to EN, as does any unknown name.
                string value = obj?.ToString() ?? "";
                if (value == "FollowSystem")
                {
                    TrackingPointManager.Instance.TryTrackSettings(
                        SettingsOperationType.SwitchLanguage,
                        () => TrackingPointBuilder.BuildLanguageSwitchProperties("跟随系统"));
                    // 选择"跟随系统"：设置偏好，尝试获取系统语言并应用
                    IsLanguageFollowSystem = true;
                    Brireria.Core.CommonConfig.Config.CommonConfigSp.GetInstance().UpdateIsLanguageFollowSystem(true);

                    // 获取系统语言并应用
                    var systemLang = Brireria.UI.Common.Helper.SystemLanguageHelper.GetSystemLanguage();
                    // An unsupported system language gives no value, and the current language
                    // stays.
                    if (systemLang.HasValue)
                    {
                        UpdateLanguage(systemLang.Value);
                    }
                    // 如果系统语言不支持，保持当前语言（不改变）

                    // 开始监听系统语言变化
                    StartLanguageListening();
                }
                else
                {
                    // 选择具体语言：取消监听，确保偏好标记为 false
                    StopLanguageListening();
                    IsLanguageFollowSystem = false;
                    Brireria.Core.CommonConfig.Config.CommonConfigSp.GetInstance().UpdateIsLanguageFollowSystem(false);

                    // 解析语言类型
                    if (!Enum.TryParse(value, out LanguageType changelangType))
                    {
                        changelangType = LanguageType.EN; // 默认英文
                    }

                    UpdateLanguage(changelangType);
                }
            }
            catch (Exception ex)
            {
                NLogHelper.LogError($"切换语言出现异常", ex);
            }
        }

        /// <summary>
        /// 开始监听系统语言变化
        /// </summary>
        private void StartLanguageListening()
        {
            // The callback acts only while IsLanguageFollowSystem is true. A change to an
            // unsupported language gives no value and is ignored.
            Brireria.UI.Common.Helper.SystemLanguageHelper.StartListening(newLang =>
            {
                // 只有在跟随系统模式下才应用系统语言变化
                if (IsLanguageFollowSystem)
                {
                    if (newLang.HasValue)
                    {
                        UpdateLanguage(newLang.Value);
                    }
                    // 如果系统语言变为不支持的语言，保持当前语言不变
                }
            });
        }

        /// <summary>
        /// 停止监听系统语言变化
        /// </summary>
        private void StopLanguageListening()
        {
            Brireria.UI.Common.Helper.SystemLanguageHelper.StopListening();
        }

        /// <summary>
        /// 切换语言
        /// </summary>
        /// <param name="changelangType"></param>
        private void UpdateLanguage(LanguageType changelangType)
        {
            try
            {
                // This label is used only in the tracking event, and enum values not listed use
                // their own names. Every call is tracked, including the calls from InitLang at
                // startup and from the system listener.
                string language = changelangType switch
                {
                    LanguageType.ZH => "中文",
                    LanguageType.TW => "繁体中文",
                    LanguageType.EN => "英文",
                    LanguageType.FR => "法语",
                    LanguageType.ES => "西班牙语",
                    LanguageType.JP => "日本语",
                    LanguageType.KR => "韩语",
                    LanguageType.AR => "阿拉伯语",
                    LanguageType.IT => "意大利语",
                    LanguageType.PT => "葡萄牙语",
                    LanguageType.DE => "德语",
                    LanguageType.TR => "土耳其语",
                    _ => changelangType.ToString()
                };
                TrackingPointManager.Instance.TryTrackSettings(
                    SettingsOperationType.SwitchLanguage,
                    () => TrackingPointBuilder.BuildLanguageSwitchProperties(language));

                CurrentLang = changelangType;
                // The dictionary URI is built from the enum name. For example, JP gives
                // .../Language/JP.xaml.
                ResourceDictionary langRd = new ResourceDictionary()
                {
                    Source = new Uri($"pack://application:,,,/UI.Resource;component/Language/{changelangType}.xaml")
                };
                // Any merged dictionary with the same Source is removed, scanning from the end so
                // that RemoveAt does not shift indices still to be checked. Adding the new one
                // last makes its keys take precedence over earlier dictionaries. For example,
                // after ZH, EN, ZH, the old ZH entry is gone and the new ZH sits after EN.
                for (int i = Application.Current.Resources.MergedDictionaries.Count - 1; i >= 0; i--)
                {
                    if (langRd.Source == Application.Current.Resources.MergedDictionaries[i].Source)
                    {
                        Application.Current.Resources.MergedDictionaries.RemoveAt(i);
                    }
                }

                System.Windows.ResourceDictionary rd = langRd;
                Application.Current.Resources.MergedDictionaries.Add(rd);
                // The language is saved to both the shared runtime config and the persisted
                // config. The OEM help availability is refreshed and LangUsedToView is updated so
                // that views can follow.
                Config.CommonAppConfig.UpdateCurrentLanguage(changelangType);
                checkOEMUserHelp();
                CommonConfigSp.GetInstance().UpdateCurLanguage(changelangType);
                LangUsedToView.Instance.CurrentLang = changelangType;
                NLogHelper.LogInfo("change language to " + changelangType.ToString());
            }
            catch (Exception ex)
            {
                // On an error the new dictionary may already be merged while later steps have not
                // run; the exception is only logged.
                NLogHelper.LogError("UpdateLanguage异常", ex);
            }
        }

        /// <summary>
        /// 初始化语言，优先级：安装引导路径 > 「跟随系统」偏好 > 本地记忆 > 本机语言 > 默认(英文)
        /// </summary>
        private void InitLang()
        {
            try
            {
                // The installer's language file has the highest priority. Its text must be an enum
                // name such as JP; otherwise the machine's language is used, then EN. The file is
                // deleted afterwards, so it applies only once. This path does not set
                // IsLanguageFollowSystem.
                if (File.Exists(CommonFolderHelper.InstallLanConfigFile))
                {
                    NLogHelper.LogInfo("InstallLanConfigFile exsit " + CommonFolderHelper.InstallLanConfigFile);
                    var lanStr = File.ReadAllText(CommonFolderHelper.InstallLanConfigFile);
                    NLogHelper.LogInfo("InstallLanConfigFile exsit ,language is " + lanStr + " ");
                    if (Enum.TryParse(lanStr, out LanguageType lanType))
                    {
                        UpdateLanguage(lanType);
                    }
                    else
                    {
                        var currentLanguageType = LocalCurrentLanguageHelper.GetLocalLanguageType();
                        if (currentLanguageType.HasValue)
                        {
                            LanguageType type = currentLanguageType.GetValueOrDefault();
                            UpdateLanguage(type);
                        }
                        else
                        {
                            UpdateLanguage(LanguageType.EN);
                        }
                    }

                    FileHelper.TryDeleteFile(CommonFolderHelper.InstallLanConfigFile);
                    return;
                }

                // 跟随系统偏好
                if (CommonConfigSp.GetInstance().GetIsLanguageFollowSystem())
                {
                    // Following the system falls back to the stored language and then to EN when
                    // the system language is unsupported. The listener starts in either case.
                    IsLanguageFollowSystem = true;
                    var systemLang = SystemLanguageHelper.GetSystemLanguage();
                    if (systemLang.HasValue)
                    {
                        UpdateLanguage(systemLang.Value);
                    }
                    else
                    {
                        var lang = CommonConfigSp.GetInstance().GetCurLanguage();
                        UpdateLanguage(lang ?? LanguageType.EN);
                    }

                    StartLanguageListening();
                    return;
                }

                NLogHelper.LogInfo("InstallLanConfigFile not exsit ");

                // With no stored language, the machine's language is used and then EN.
                LanguageType? lan = CommonConfigSp.GetInstance().GetCurLanguage();
                NLogHelper.LogInfo("InstallLanConfigFile exsit ,language is " + lan.ToString() + " ");
                if (lan != null)
                {
                    UpdateLanguage(lan.Value);
                    return;
                }

                var currentLang = LocalCurrentLanguageHelper.GetLocalLanguageType();
                if (currentLang.HasValue)
                {
                    LanguageType type = currentLang.GetValueOrDefault();
                    UpdateLanguage(type);
                }
                else
                {
                    UpdateLanguage(LanguageType.EN);
                }
            }
            catch (Exception ex)
            {
                NLogHelper.LogError("init language error ", ex);
            }
        }
        #endregion

        #region 云端登录
        /// <summary>
        /// 云端登录命令
        /// </summary>
        public ICommand UserLoginCommand
        {
            get
            {
                return new DelegateCommand<object>(OnLoginCommandAction, arg =>
                {
                    return true;
                });
            }
        }

        private async void OnLoginCommandAction(object obj)
        {
            try
            {
                // Only a UIElement parameter is accepted. An existing login only updates the
                // status. Otherwise the login window is shown, and LoginStatus is set to NotLogin
                // only when something throws.
                if (obj is not UIElement)
                    return;


                // 如果已登录，直接更新登录状态
                if (CloudLoginManager.Instance.IsLoggedIn())
                {
                    LoginStatus = LoginStatusEnum.Logined;
                    return;
                }

                // 显示登录窗口（不修改任何登录状态）
                await CloudLoginManager.Instance.ShowLoginWindowAsync();
            }
            catch (Exception)
            {
                LoginStatus = LoginStatusEnum.NotLogin;
            }
        }

        /// <summary>
        /// 通过启动链接中的 key 与 token 登录
        /// </summary>
        /// <param name="queryParams"></param>
        private async Task ProcessLoginAction(NameValueCollection queryParams)
        {
            try
            {
                // Both values are trimmed. The key may be null and is passed on as it is.
                var token = queryParams["token"]?.Trim();
                var key = queryParams["key"]?.Trim();

                // 切换到登录中状态
                LoginStatus = LoginStatusEnum.Logining;

                // 验证 token
                if (string.IsNullOrEmpty(token))
                {
                    NLogHelper.LogWarn(LogModuleType.CloudPlatformLogin, "登录 token 为空");
                    ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Cloud_login_error_def"),
                        ResultType.Error,
                        3);
                    return;
                }

                // 使用 token 登录
                var ok = await CloudLoginManager.Instance.LoginByKeyAndTokenAsync(key, token);
                // On success the status becomes Logined and a login-success event is tracked with
                // the DistinctId of the current cloud user. On failure the status becomes NotLogin
                // and an error box is shown.
                if (ok)
                {
                    LoginStatus = LoginStatusEnum.Logined;
                    NLogHelper.LogInfo(LogModuleType.CloudPlatformLogin, "Token 登录成功");

                    // 跟踪登录成功埋点
                    TrackingPointManager.Instance.TrackCloudLoginSuccessAsync(
                        CloudLoginServiceType.Normal,
                        new BaseTrackingProperties { DistinctId = CommonAppConfig.CloudUserInfo?.DistinctId });
                }
                else
                {
                    LoginStatus = LoginStatusEnum.NotLogin;
                    NLogHelper.LogWarn(LogModuleType.CloudPlatformLogin, "Token 登录失败");
                    ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Cloud_login_error_def"),
                        ResultType.Error,
                        3);
                }
            }
            catch (Exception ex)
            {
                // Any exception during the token login leaves the status at NotLogin.
                LoginStatus = LoginStatusEnum.NotLogin;
                NLogHelper.LogError(LogModuleType.CloudPlatformLogin, "Token 登录,处理登录 action 失败", ex);
            }
        }

        /// <summary>
        /// 云端用户退出命令
        /// </summary>
        public ICommand UserLogoutCommand
        {
            get
            {
                return new DelegateCommand<object>(OnLogoutCommandAction, arg =>
                {
                    return true;
                });
            }
        }

        /// <summary>
        /// 展示用户详情弹出框
        /// </summary>
        public ICommand ShowUserPopCommand
        {
            get
            {
                return new DelegateCommand<object>(OnShowUserPopCommandAction, arg => true);
            }
        }

        /// <summary>
        /// 检查登录状态并展示用户详情弹出框，弹窗定位到触发按钮下方
        /// </summary>
        private async void OnShowUserPopCommandAction(object obj)
        {
            try
            {
                // The popup opens only for a logged-in session that has a current user. With
                // StaysOpen false, a click outside closes it. It is placed below the button that
                // raised the command. Any exception is swallowed.
                if (obj is not UIElement placementTarget)
                    return;

                // 检查登录状态
                if (CloudLoginManager.Instance.IsLoggedIn() && CloudLoginManager.Instance.GetCurrentUser() != null)
                {
                    var pop = new CloudLoginPopView();
                    pop.PlacementTarget = placementTarget;
                    pop.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
                    pop.IsOpen = true;
                    pop.StaysOpen = false;
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// 退出登录
        /// </summary>
        /// <param name="obj"></param>
        private void OnLogoutCommandAction(object obj)
        {
            // The status is set to NotLogin before the logout call runs.
            LoginStatus = LoginStatusEnum.NotLogin;
            CloudLoginManager.Instance.Logout();
        }
        #endregion
    }
}
