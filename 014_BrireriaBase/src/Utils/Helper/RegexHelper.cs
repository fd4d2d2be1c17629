/*
 * Static match and replace that never throw: each call uses a one-second match timeout, and a bad
 * pattern, a null argument or a timeout is logged instead.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;
using Brireria.Base.Log;

namespace Brireria.Base.Utils.Helper;

public static class RegexHelper
{
    public static bool IsTryMatch(string str, [StringSyntax("Regex", "options")] string pattern,
        RegexOptions options = RegexOptions.None)
    {
        try
        {
            return Regex.IsMatch(str, pattern, options, TimeSpan.FromSeconds(1));
        }
        catch (Exception e)
        {
            NLogHelper.LogError("RegexHelper IsTryMatch", e);
            // A failed match reads as false, the same as a clean non-match.
            return false;
        }
    }

    public static string TryReplace(string input, [StringSyntax("Regex", "options")] string pattern,
        string replacement, RegexOptions options = RegexOptions.None)
    {
        try
        {
            return Regex.Replace(input, pattern, replacement, options, TimeSpan.FromSeconds(1));
        }
        catch (Exception e)
        {
            NLogHelper.LogError("RegexHelper TryReplace", e);
            // On failure the input comes back unchanged, like a replace that found nothing.
            return input;
        }
    }
}
