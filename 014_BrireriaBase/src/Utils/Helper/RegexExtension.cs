/*
 * Lets a ready Regex be tested without throwing: any exception from IsMatch, such as a null input
 * or a timeout, is logged and read as no match.
 */
using System.Text.RegularExpressions;
using Brireria.Base.Log;

namespace Brireria.Base.Utils.Helper;

public static class RegexExtension
{
    /// <summary>
    /// 正则匹配 看规则写的是否是正确的
    /// </summary>
    public static bool IsTryMatch(this Regex regex, string str)
    {
        try
        {
            return regex.IsMatch(str);
        }
        catch (Exception e)
        {
            NLogHelper.LogError("RegexExtension IsTryMatch", e);
            return false;
        }
    }
}
