namespace Brireria.Bll.Device
{
    /// <summary>
    /// 设备自动登录状态
    /// </summary>
    public enum DeviceAutoLoginStatus
    {
        /// <summary>排队等待登录</summary>
        Waiting,
        /// <summary>登录中</summary>
        LoggingIn,
        /// <summary>登录成功</summary>
        LoginSuccess,
        /// <summary>登录失败</summary>
        LoginFailed,
        /// <summary>已退出登录</summary>
        Logout,
    }
}
