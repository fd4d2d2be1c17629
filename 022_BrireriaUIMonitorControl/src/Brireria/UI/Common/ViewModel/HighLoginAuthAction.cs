// Stand-in for the advanced (high-level) login check. The check the program makes (what the
// password is compared with) is not in the code and is not rebuilt; this stand-in refuses every
// attempt, so advanced login and the pages that require it stay closed.
namespace Brireria.UI.Common.ViewModel;

/// <summary>
/// 高级登录的鉴权动作（替身）：任何密码都被拒绝。
/// </summary>
public class HighLoginAuthAction
{
    /// <summary>
    /// 校验高级登录密码；总是返回 false。
    /// </summary>
    public bool Authenticate(string password)
    {
        return false;
    }
}
