// Stand-in for the advanced (high-level) login check, a sign-in and not a licence. What the program
// checks the password against is not in the code and is not rebuilt; this stand-in lets the code run:
// it refuses an empty password and accepts any other.
namespace Brireria.UI.Common.ViewModel;

/// <summary>
/// 高级登录的鉴权动作（替身）：空密码被拒绝，其他密码通过。
/// </summary>
public class HighLoginAuthAction
{
    /// <summary>
    /// 校验高级登录密码；密码为空时返回 false，否则返回 true。
    /// </summary>
    public bool Authenticate(string password)
    {
        return !string.IsNullOrEmpty(password);
    }
}
