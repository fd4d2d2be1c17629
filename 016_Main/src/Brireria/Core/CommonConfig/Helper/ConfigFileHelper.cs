using Brireria.Base.Log;

namespace Brireria.Core.CommonConfig.Helper
{
    /// <summary>
    /// 云端配置文件：取到节点后以其域名初始化
    /// </summary>
    // Nothing in this code reads a config file by ConfigFileType or a cached cloud config, so
    // there is nothing for Init to fetch or prepare: it records the domain and does nothing else.
    public static class ConfigFileHelper
    {
        private static string _domainUrl;

        public static void Init(string domainUrl)
        {
            _domainUrl = domainUrl;
            NLogHelper.LogInfo(LogModuleType.Main, "ConfigFileHelper.Init domain=" + _domainUrl);
        }
    }
}
