/*
 * Holds process-wide application state in static fields: name and version, OEM flags, work mode,
 * theme, language, cloud user, device search and AI watermark settings. The Update and Set methods
 * overwrite these fields, and change handlers are invoked with a null sender.
 * DefaultAppDataFolderName is recomputed from the OEM and CTM fields on every read, so
 * CommonFolderHelper paths follow whatever UpdateOEM and UpdateVersion last stored. Only the AI
 * watermark values are guarded by a lock.
 */
using Config.Models;

namespace Config
{
    /// <summary>
    /// 应用程序配置
    /// </summary>
    public static class CommonAppConfig
    {
        /// <summary>
        /// 截止到9999的时间都用这样的表示
        /// </summary>
        public const string DataTimeMax = "4012-01-01T00:00:00Z+08:00";

        public const int MiddleMaxWindowWidth = 1600;

        /// <summary>
        /// 演示模式用到的虚拟设备ip
        /// </summary>
        public const string DemoVirtualDeviceIpAddress = "192.168.0.10";

        /// <summary>
        /// AI水印开关（默认关闭）
        /// </summary>
        private static bool _aiWatermarkEnabled = false;

        /// <summary>
        /// AI水印位置
        /// </summary>
        private static int _aiWatermarkPosition;

        #region 基本信息

        private const string _defaultAppDataFolderName = "ViPlexExpress";

        /// <summary>
        /// Computed on every read rather than cached, so after UpdateOEM or UpdateVersion every
        /// later read returns the new name, while folders already created keep the old one.
        /// </summary>
        public static string DefaultAppDataFolderName => GetDefaultAppDataFolderName();

        private static string _appName = "ViPlex Express";
        private static string _versionName = "V4.0.0";
        private static long _versionCode = 4000000101;
        private static long _ctmCode = 0;

        public static bool IsAutoLogin { get; } = true;

        /// <summary>
        ///     12.0版本 增加高阶账户,在自动登录的情况可以使用高阶启动账户权限
        /// </summary>
        public static bool IsHighLevelLogin { get; set; } = false;

        /// <summary>
        /// Start-up defaults; UpdateCurrentWorkModel and UpdateCurrentThemeType compare against the
        /// stored value, so passing Async or Dark before any change raises no handler.
        /// </summary>
        private static AppWorkModel _appCurrentWorkModel = AppWorkModel.Async;
        private static AppThemeType _appCurrentThemeType = AppThemeType.Dark;
        private static LanguageType _appCurrentLanguage = LanguageType.ZH;
        private static string _defaultDevicePwd = "<DEVICE_PASSWORD>";
        private static bool _isAutoScreenShot = true;
        private static string _userDistinctId = "";
        /// <summary>
        /// Readonly and true, so at run time IsStartArpSearch follows _isStartArp alone.
        /// </summary>
        private static readonly bool _isEnableSfConfigGlobalCapabilityGate = true;

        /// <summary>
        /// 是否为OEM
        /// </summary>
        public static bool IsOEM => _isOEM;

        /// <summary>
        /// 是否关闭商店
        /// </summary>
        public static bool IsCloseAppStore => _isCloseAPPStore;

        /// <summary>
        /// 应用数据目录
        /// </summary>
        public static string DataFolderName => _DataFolderName;

        /// <summary>
        /// 获取应用程序名称
        /// </summary>
        public static string AppName => _appName;

        /// <summary>
        /// 获取版本名称
        /// </summary>
        public static string VersionName => _versionName;

        /// <summary>
        /// True only for a non-empty version name that contains neither "Beta" nor "Test" in any
        /// letter case; for example "V4.0.0" counts as a release and "V4.1.0beta" does not.
        /// </summary>
        public static bool IsReleaseVersion =>
            !string.IsNullOrEmpty(_versionName) &&
            !_versionName.Contains("Beta", StringComparison.OrdinalIgnoreCase) &&
            !_versionName.Contains("Test", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Removes every capital V and keeps the first three dot-separated parts: "V4.0.0.0101"
        /// gives "4.0.0", while a name with fewer than three parts, such as "V4.0", gives null.
        /// </summary>
        public static string GetLoginVersion()
        {
            var items = VersionName.Replace("V", "").Split('.');
            if (items != null && items.Length >= 3)
            {
                return $"{items[0]}.{items[1]}.{items[2]}";
            }

            return null;
        }

        /// <summary>
        /// 获取版本编号
        /// </summary>
        public static long VersionCode => _versionCode;

        public static long CtmCode => _ctmCode;

        /// <summary>
        ///  视频占位符
        /// </summary>
        public static string VideoPlaceHolderPath => CommonFolderHelper.GetMediaPath("video_placeholder.mp4");

        public static string DefaultMediaPicPath => CommonFolderHelper.GetStartupPath("MediaDefaultPic.png", "Images");

        public static LanguageType AppCurrentLanguage => _appCurrentLanguage;

        /// <summary>
        /// Handlers are settable delegate properties rather than events, so assigning with =
        /// replaces every existing subscriber while += adds one; all are invoked with a null
        /// sender.
        /// </summary>
        public static EventHandler<LanguageType>? AppLanguageChanged { get; set; }

        public static EventHandler<LanguageType>? BeforeAppLanguageChanged { get; set; }

        public static AppWorkModel AppCurrentWorkModel => _appCurrentWorkModel;

        public static EventHandler<AppWorkModel>? AppWorkModelChanged { get; set; }

        public static AppThemeType AppCurrentThemeType => _appCurrentThemeType;

        /// <summary>
        /// 友盟统计的用户唯一标识符，需要登录之后才能生效
        /// </summary>
        public static string UserDistinctId => _userDistinctId;

        public static EventHandler<AppThemeType>? AppThemeTypeChanged { get; set; }

        public static EventHandler<AppThemeType>? BeforeAppThemeTypeChanged { get; set; }

        public static EventHandler<AppThemeType>? AfterAppThemeTypeChanged { get; set; }

        public static string DefaultDevicePwd => _defaultDevicePwd;

        public static bool IsAutoScreenShot => _isAutoScreenShot;

        public static bool IsEnableSfConfigGlobalCapabilityGate => _isEnableSfConfigGlobalCapabilityGate;

        #endregion 基本信息

        #region Cloud账户

        /// <summary>
        /// Null-forgiving access: the value stays null until UpdateCurrentUserInfo stores a user,
        /// and IsCloudUserLogined reads it null-safely, yielding false in that case.
        /// </summary>
        public static CloudUserInfo CloudUserInfo => _cloudUserInfo!;

        private static CloudUserInfo? _cloudUserInfo = null;

        public static bool IsCloudUserLogined => CloudUserInfo?.IsUserTokenValid ?? false;

        public static EventHandler<CloudUserInfo>? CloudUserInfoChanged { get; set; }

        public static EventHandler<string>? UserDistinctIdChanged { get; set; }

        #endregion Cloud账户

        #region BindFlow

        /// <summary>
        /// 是否为OEM
        /// </summary>
        private static bool _isOEM = false;

        /// <summary>
        /// OEM是否开启关闭商店
        /// </summary>
        private static bool _isCloseAPPStore = false;

        /// <summary>
        /// OEM下的Ex客户端数据目录
        /// </summary>
        private static string _DataFolderName = "EXOEM";

        public static bool IsShowTestNode => _showTestNode;

        /// <summary>
        /// 测试模式
        ///  需要同步服务器和硬件保持一致
        /// </summary>
        private static bool _showTestNode = false;

        #endregion BindFlow

        #region Arp

        public static bool IsStartArp => _isStartArp;

        /// <summary>
        /// 自动搜索设备
        /// </summary>
        private static bool _isStartArp = true;

        /// <summary>
        /// Needs both the setting from UpdateIsStartArp and the capability gate; IsStartArp reports
        /// the setting alone.
        /// </summary>
        public static bool IsStartArpSearch => _isStartArp && _isEnableSfConfigGlobalCapabilityGate;

        #endregion Arp

        #region AI水印

        /// <summary>
        /// Shared by both AI watermark properties; each single get or set holds the lock, but a
        /// caller's read followed by a write is not one atomic step.
        /// </summary>
        private static readonly object _aiWatermarkLock = new object();

        public static bool AiWatermarkEnabled
        {
            get
            {
                lock (_aiWatermarkLock)
                {
                    return _aiWatermarkEnabled;
                }
            }
            set
            {
                lock (_aiWatermarkLock)
                {
                    _aiWatermarkEnabled = value;
                }
            }
        }

        public static int AiWatermarkPosition
        {
            get
            {
                lock (_aiWatermarkLock)
                {
                    return _aiWatermarkPosition;
                }
            }
            set
            {
                lock (_aiWatermarkLock)
                {
                    _aiWatermarkPosition = value;
                }
            }
        }

        #endregion AI水印

        /// <summary>
        /// Picks the data folder name in priority order: an OEM build uses the name passed to
        /// UpdateOEM; otherwise a CTM code up to 20000, including the default 0, uses the standard
        /// name, and a larger code such as 20001 uses the CTM name.
        /// </summary>
        private static string GetDefaultAppDataFolderName()
        {
            if (_isOEM)
            {
                return DataFolderName;
            }
            if (CtmCode <= 20000)
            {
                return _defaultAppDataFolderName;
            }
            return "ViPlexExpressCTM";
        }

        public static void SetAppName(string appName)
        {
            _appName = appName;
        }

        public static void SetIsShowTestNode(bool shoeTestNode)
        {
            _showTestNode = shoeTestNode;
        }

        public static void UpdateIsStartArp(bool isStartArp)
        {
            _isStartArp = isStartArp;
        }

        /// <summary>
        /// Parses by enum member name with the default case-sensitive Enum.TryParse; text that does
        /// not parse, including null, yields ZH.
        /// </summary>
        public static LanguageType GetLanguageByStr(string languageStr)
        {
            if (Enum.TryParse<LanguageType>(languageStr, out var result))
            {
                return result;
            }
            return LanguageType.ZH;
        }

        private static void UpdateCurrentLanguage(string languageStr)
        {
            UpdateCurrentLanguage(GetLanguageByStr(languageStr));
        }

        /// <summary>
        ///     要确保开始的时候调用一次
        /// </summary>
        /// <param name="languageType"></param>
        public static void UpdateCurrentLanguage(LanguageType languageType)
        {
            // 提示当前数据
            BeforeAppLanguageChanged?.Invoke(null, languageType);

            // Unlike work mode and theme there is no equality check, so both handlers fire even
            // when the language is unchanged; BeforeAppLanguageChanged runs while
            // AppCurrentLanguage still holds the old value.
            _appCurrentLanguage = languageType;
            AppLanguageChanged?.Invoke(null, languageType);
        }

        public static void UpdateCurrentWorkModel(AppWorkModel model)
        {
            if (_appCurrentWorkModel == model)
            {
                return;
            }
            _appCurrentWorkModel = model;
            AppWorkModelChanged?.Invoke(null, model);
        }

        /// <summary>
        /// Replaces name, code and CTM code together with no validation; IsReleaseVersion,
        /// GetLoginVersion and the data folder name see the new values on their next read.
        /// </summary>
        public static void UpdateVersion(string version, long versionCode, long ctmCode)
        {
            _versionName = version;
            _versionCode = versionCode;
            _ctmCode = ctmCode;
        }

        /// <summary>
        /// When isOEM is true, dataPath becomes DefaultAppDataFolderName, which CommonFolderHelper
        /// passes to Path.Combine after the local application data folder.
        /// </summary>
        public static void UpdateOEM(bool isOEM, bool isCloseAPPStore, string dataPath)
        {
            _isOEM = isOEM;
            _isCloseAPPStore = isCloseAPPStore;
            _DataFolderName = dataPath;
        }

        public static void UpdateCurrentThemeType(AppThemeType themeType)
        {
            if (_appCurrentThemeType == themeType)
            {
                return;
            }
            _appCurrentThemeType = themeType;
            AppThemeTypeChanged?.Invoke(null, themeType);
        }

        /// <summary>
        /// BeforeChanged and AfterChanged only raise their handlers; UpdateCurrentThemeType calls
        /// neither, so these handlers run only if a caller invokes them around the theme change.
        /// </summary>
        public static void BeforeChanged(AppThemeType themeType)
        {
            BeforeAppThemeTypeChanged?.Invoke(null, themeType);
        }

        public static void AfterChanged(AppThemeType themeType)
        {
            AfterAppThemeTypeChanged?.Invoke(null, themeType);
        }

        public static void UpdateAutoScreenShot(bool isAuto)
        {
            _isAutoScreenShot = isAuto;
        }

        public static void UpdateDistinctId(string newDistinctId)
        {
            // Null, empty or whitespace IDs are ignored, so once set the ID can be replaced but
            // not cleared through this method.
            if (string.IsNullOrWhiteSpace(newDistinctId ?? ""))
            {
                return;
            }

            // The comparison ignores case: going from "ab12" to "AB12" neither stores the new text
            // nor raises UserDistinctIdChanged.
            if (!string.Equals(_userDistinctId, newDistinctId, StringComparison.OrdinalIgnoreCase))
            {
                _userDistinctId = newDistinctId ?? "";
                UserDistinctIdChanged?.Invoke(null, _userDistinctId);
            }
        }

        /// <summary>
        /// Stores the user, optionally raises CloudUserInfoChanged, then syncs the distinct ID from
        /// cloudUser, which therefore has to be non-null; with notify false UserDistinctIdChanged
        /// can still fire.
        /// </summary>
        public static void UpdateCurrentUserInfo(CloudUserInfo cloudUser, bool notify = true)
        {
            _cloudUserInfo = cloudUser;
            if (notify)
            {
                CloudUserInfoChanged?.Invoke(null, cloudUser);
            }
            UpdateDistinctId(cloudUser.DistinctId);
        }
    }
}
