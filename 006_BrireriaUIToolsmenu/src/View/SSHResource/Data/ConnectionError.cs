namespace Brireria.UI.Toolsmenu.View.SSHResource.Data
{
    /// <summary>
    /// SSH 连接失败的种类
    /// </summary>
    public enum ConnectionError
    {
        /// <summary>账户或密码（密钥）被拒绝</summary>
        AuthenticationFailed,

        /// <summary>连不上主机或连接中断</summary>
        NetError,

        /// <summary>其他错误</summary>
        Unknown
    }
}
