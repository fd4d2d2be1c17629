/*
 * String helpers for dotted IP text, three-part version comparison, reshaping a "CN"/"CTM" system
 * version string and lowering a first letter; FormatVersionSegment turns runs of digits into
 * dotted two-digit numbers for FormatSystemVersion.
 */
using System.Text;
using Brireria.Base.Log;

namespace Brireria.Base.Utils.Helper;

public static class StringHelper
{
    public static string FixIPAddressEmptySegments(string ipAddress)
    {
        if (string.IsNullOrWhiteSpace(ipAddress)) return ipAddress;
        var parts = ipAddress.Split('.');
        var fixedParts = new List<string>();

        foreach (var part in parts)
        {
            var trimmed = part.Trim();
            if (string.IsNullOrEmpty(trimmed))
                fixedParts.Add("0");
            else
                fixedParts.Add(trimmed);
        }

        while (fixedParts.Count < 4)
        {
            fixedParts.Add("0");
        }

        return string.Join(".", fixedParts);
    }

    /// <summary>
    /// 比较软件版本号
    /// </summary>
    /// <param name="version1">版本1</param>
    /// <param name="version2">版本2</param>
    public static bool IsVersionGreater(this string version1, string version2)
    {
        if (string.IsNullOrEmpty(version1) || string.IsNullOrEmpty(version2))
        {
            NLogHelper.LogError($"Invalid version version1={version1} version2={version2}");
            return false;
        }

        var v1Parts = version1.Split('.');
        var v2Parts = version2.Split('.');

        if (v1Parts.Length < 3 || v2Parts.Length < 3)
        {
            NLogHelper.LogError($"Invalid version version1={version1} version2={version2}");
            return false;
        }

        // Example: "1.10.0" against "1.9.5" stops at i=1 with 10 > 9 and returns true; equal
        // versions fall through to false.
        for (var i = 0; i < 3; i++)
        {
            var num1 = int.Parse(v1Parts[i]);
            var num2 = int.Parse(v2Parts[i]);

            if (num1 > num2) return true;
            if (num1 < num2) return false;
        }

        return false;
    }

    public static string FormatSystemVersion(string systemVersion)
    {
        if (string.IsNullOrEmpty(systemVersion))
            return systemVersion;

        if (!systemVersion.Contains("CN")) return systemVersion;
        try
        {
            // Example: "V0102CN5678CTM0304" gives vPart "V0102" and restPart "5678CTM0304";
            // version "0102" becomes "1.2", the first four rest characters "5678" are added, and
            // "0304" after CTM adds ".CTM3.4", giving "1.2.5678.CTM3.4".
            var parts = systemVersion.Split(["CN"], StringSplitOptions.None);
            var vPart = parts[0];
            var restPart = parts.Length > 1 ? parts[1] : string.Empty;

            // 提取V后面的部分
            var version = vPart.Split('V').LastOrDefault() ?? string.Empty;

            // 处理主版本号
            var mainVersion = restPart.Length >= 4 ? restPart[..4] : restPart;
            var formattedMainVersion = $"{FormatVersionSegment(version)}.{mainVersion}";

            // 处理CTM后的版本
            if (systemVersion.Contains("CTM"))
            {
                var ctmPart = systemVersion.Split(["CTM"], StringSplitOptions.None).LastOrDefault() ?? string.Empty;
                var ctmSegment = FormatVersionSegment(ctmPart);
                if (!string.IsNullOrEmpty(ctmSegment))
                {
                    formattedMainVersion += $".CTM{ctmSegment.TrimEnd('.')}";
                }
            }

            return formattedMainVersion;
        }
        catch (Exception)
        {
            return systemVersion;
        }
    }

    private static string FormatVersionSegment(string version)
    {
        if (string.IsNullOrEmpty(version))
            return string.Empty;

        var result = new StringBuilder();
        // Takes two characters at a time, and the last piece may be one: "123" gives "12.3"; a
        // piece that is not a number is dropped, so "1A23" gives "23".
        for (var i = 0; i < version.Length; i += 2)
        {
            var length = Math.Min(i + 2, version.Length);
            var segment = version.Substring(i, length - i);
            if (int.TryParse(segment, out var num))
            {
                result.Append($"{num}.");
            }
        }

        return result.ToString().TrimEnd('.');
    }

    /// <summary>
    /// 转换首字母小写
    /// </summary>
    public static string FirstCharToLower(this string input)
    {
        if (string.IsNullOrEmpty(input))
            return input;

        // char.ToLower uses the current culture.
        return char.ToLower(input[0]) + input.Substring(1);
    }
}
