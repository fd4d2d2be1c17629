namespace Config
{
    /// <summary>
    ///  通用接口请求链接
    /// </summary>
    public static class CommonRequestUrl
    {
        #region 请求域名

        /// <summary>
        /// 绑定域名获取服务器地址
        /// </summary>
        public const string BindCalranoServerUrl = "https://download.signage.example/api_host/host.json";

        /// <summary>
        ///  绑定域名获取时间同步服务器地址
        /// </summary>
        public const string NtpCalranoServerUrl = "https://download.signage.example/api_host/ntp.json";

        /// <summary>
        /// 通过服务器获取到的请求域名地址
        /// </summary>
        public static string ServerNodesUrl
        {
            get
            {
                // Re-evaluated on every read, so SetIsShowTestNode changes the URL for later
                // callers; values already read are not updated.
                return ServerNodesUrlSetting ?? (CommonAppConfig.IsShowTestNode ? _serverTestNodesUrl : _serverNodesUrl);
            }
        }

        /// <summary>
        /// Setting (Config/ServerNodesUrl.json beside the program) naming the server that lists the cloud
        /// nodes; null keeps the built-in addresses.
        /// </summary>
        public static string ServerNodesUrlSetting { get; set; }

        #region Private

        /// <summary>
        /// 生产域名绑定域名
        /// </summary>
        public const string ServiceNodesUrl = "http://care.signage.example/api/service/nodes";

        private const string _serverTestNodesUrl = "https://download.signage.example/api_host/nodes_test.json";

        /// <summary>
        /// Used while IsShowTestNode is false, which is the default.
        /// </summary>
        private const string _serverNodesUrl = "https://download.signage.example/api_host/nodes.json";

        #endregion Private

        #endregion 请求域名
    }
}
