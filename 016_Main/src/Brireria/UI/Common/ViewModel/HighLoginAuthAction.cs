namespace Brireria.UI.Common.ViewModel
{
    /// <summary>
    /// 高级模式登录校验。STAND-IN: the code never shows what the advanced-mode password is checked
    /// against, so no secret is made up here and this gate refuses every password; advanced mode
    /// cannot be entered until the real check is known.
    /// </summary>
    public class HighLoginAuthAction
    {
        /// <summary>
        /// 校验高级模式密码；一律拒绝
        /// </summary>
        public bool Authenticate(string password)
        {
            return false;
        }
    }
}
