using System.Text;
using Brireria.Base.Log;
using Config;

namespace Main
{
    /// <summary>
    /// 版本号解析（AboutConfig.ini 的 VersionCode：前导数字为版本号，"CTM" 之后为定制号）
    /// </summary>
    internal static class VersionCodeParser
    {
        /// <summary>
        /// Takes digits up to the first non-digit, for example "123456789CTM42" gives "123456789".
        /// Null or empty input gives "0". Input starting with a non-digit gives "", which fails
        /// TryParse and leaves VersionCodeInt unset.
        /// </summary>
        internal static string ExtractLeadingNumberString(string input)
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

        internal static void Parse(SoftVersion softVersion)
        {
            var leadingNumber = ExtractLeadingNumberString(softVersion.VersionCode);
            // A code shorter than 9 leading digits is only logged. Startup continues with
            // whatever value parses.
            if (string.IsNullOrEmpty(softVersion.VersionCode) || leadingNumber.Length < 9)
            {
                NLogHelper.LogError("App Version Code is error " + softVersion.VersionCode);
            }

            if (long.TryParse(leadingNumber, out var versionCode))
            {
                softVersion.VersionCodeInt = versionCode;
            }

            // With "123456789CTM42" the second part is "42", so CTMCodeInt becomes 42. Any
            // trailing non-digit after CTM makes TryParse fail and leaves it unset.
            var codeParts = softVersion.VersionCode?.Split("CTM", StringSplitOptions.None) ?? Array.Empty<string>();
            if (codeParts.Length > 1 && long.TryParse(codeParts[1], out var ctmCode))
            {
                softVersion.CTMCodeInt = ctmCode;
            }
        }
    }
}
