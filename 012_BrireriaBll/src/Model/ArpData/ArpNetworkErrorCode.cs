namespace Brireria.Bll.Model.ArpData
{
    /// <summary>
    /// 网络设置错误码
    /// </summary>
    public static class ArpNetworkErrorCode
    {
        /// <summary>
        /// 设置成功
        /// </summary>
        public const int Success = 0;
        /// <summary>
        /// 一般故障，默认错误码
        /// </summary>
        public const int GeneralFailure = 5;
        /// <summary>
        /// 设备已锁定
        /// </summary>
        public const int Locked = 10;
        /// <summary>
        /// 输入密码为空
        /// </summary>
        public const int MissingPassword = 11;
        /// <summary>
        /// 输入密码不正确
        /// </summary>
        public const int PasswordError = 12;
    }
}
