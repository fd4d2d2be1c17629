/*
 * Decides whether text is a valid IPv4 address or a prefix of one while the user is typing.
 */
namespace Brireria.UI.Common.Component.Controls;

/// <summary>
/// IP 输入框允许的文本：输入过程中的 IPv4（最多 4 段，用点分隔，每段最多 3 位数字且不大于 255，段可为空）。
/// </summary>
public static class IpAddressInputRule
{
    public static bool IsPartialIpv4(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            // An empty box is allowed so the user can clear it.
            return true;
        }

        // Empty parts such as in "1..2" or "10." pass, because partial input must be accepted.
        var parts = text.Split('.');
        if (parts.Length > 4)
        {
            return false;
        }

        foreach (var part in parts)
        {
            if (part.Length > 3 || !part.All(char.IsAsciiDigit))
            {
                return false;
            }
            // The length check skips empty parts; Parse cannot fail because the part is at most
            // three ASCII digits.
            if (part.Length > 0 && int.Parse(part) > 255)
            {
                return false;
            }
        }

        return true;
    }
}
