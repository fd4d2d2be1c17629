namespace Config.Upgrade;

/// <summary>
/// 操作系统版本号换算：major.minor.build → 可比较的整数版本码。
/// </summary>
public static class DesktopOsVersionCodeCalculator
{
    /// <summary>
    /// 版本码 = major * 10^8 + minor * 10^5 + build（minor 小于 1000，build 小于 100000）。
    /// </summary>
    public static long Calculate(int major, int minor, int build)
    {
        return major * 100_000_000L + minor * 100_000L + build;
    }

    public static string FormatOsVersion(int major, int minor, int build)
    {
        return $"{major}.{minor}.{build}";
    }
}
