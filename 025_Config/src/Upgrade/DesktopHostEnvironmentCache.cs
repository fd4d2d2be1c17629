/*
 * Captures the Windows version, region and UI language into an immutable snapshot shared through a
 * lock-guarded singleton. Initialize builds a new snapshot and replaces the old one; if any step
 * throws, it logs the error and installs defaults with IsInitialized false. Reading Instance
 * before Initialize also yields those defaults, so IsInitialized tells real values from fallbacks.
 */
using Brireria.Base.Log;

namespace Config.Upgrade;

/// <summary>
/// 宿主环境缓存（单例，进程内只采集一次）。
/// </summary>
public sealed class DesktopHostEnvironmentCache
{
    private static readonly object Sync = new();
    private static DesktopHostEnvironmentCache? _instance;

    public static DesktopHostEnvironmentCache Instance
    {
        get
        {
            lock (Sync)
            {
                // Lazily creates the default snapshot on a first read without Initialize; a later
                // Initialize replaces it, but references already handed out keep the old object.
                return _instance ??= CreateSafeDefaults();
            }
        }
    }

    public string OsType { get; private init; } = "windows";

    public string OsVersion { get; private init; } = string.Empty;

    public long OsVersionCode { get; private init; }

    public string OsRegionCode { get; private init; } = string.Empty;

    public string OsLanguage { get; private init; } = string.Empty;

    public bool IsInitialized { get; private init; }

    private DesktopHostEnvironmentCache() { }

    /// <summary>
    /// 初始化宿主环境缓存（重复调用覆盖旧值）。
    /// </summary>
    public static void Initialize()
    {
        lock (Sync)
        {
            try
            {
                var osVersion = Environment.OSVersion.Version;
                // Region is a two-letter code such as "CN"; language is a culture name such as
                // "zh-CN".
                var region = System.Globalization.RegionInfo.CurrentRegion.TwoLetterISORegionName ?? string.Empty;
                var language = System.Globalization.CultureInfo.CurrentUICulture.Name;

                // Both the version code and the display string come from
                // DesktopOsVersionCodeCalculator using major, minor and build; the revision number
                // is not passed.
                var cachedVersionCode = DesktopOsVersionCodeCalculator.Calculate(osVersion.Major, osVersion.Minor, osVersion.Build);

                _instance = new DesktopHostEnvironmentCache
                {
                    OsType = "windows",
                    OsVersion = DesktopOsVersionCodeCalculator.FormatOsVersion(osVersion.Major, osVersion.Minor, osVersion.Build),
                    OsVersionCode = cachedVersionCode,
                    OsRegionCode = region,
                    OsLanguage = language,
                    IsInitialized = true,
                };

                NLogHelper.LogInfo(LogModuleType.Upgrade, $"宿主环境缓存初始化完成 osVersion={_instance.OsVersion} " +
                    $"osVersionCode={cachedVersionCode} 区域={region} 语言={language}");
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.Upgrade, "宿主环境缓存初始化失败", ex);

                // Falling back keeps Instance non-null after a failed Initialize, with
                // IsInitialized false.
                _instance = CreateSafeDefaults();
                NLogHelper.LogInfo(LogModuleType.Upgrade, "宿主环境缓存已回退为安全默认值");
            }
        }
    }

    private static DesktopHostEnvironmentCache CreateSafeDefaults()
    {
        return new DesktopHostEnvironmentCache
        {
            OsType = "windows",
            OsVersion = string.Empty,
            OsVersionCode = 0,
            OsRegionCode = string.Empty,
            OsLanguage = string.Empty,
            IsInitialized = false,
        };
    }
}
