/*
 * A lazily created singleton that hands out the WPF pack paths of the static IP notice page and
 * the IP address confirmation page, writing a debug log entry on each request.
 */
using Brireria.Base.Log;

namespace Brireria.UI.Device.Service
{
    /// <summary>
    /// 静态IP配置页面服务 - 提供页面路径配置和获取
    /// </summary>
    public class StaticIPPageService
    {
        #region 页面路径
        /// <summary>
        /// 静态IP提示页面路径
        /// </summary>
        public const string StaticIPNoticePagePath = "/UI.Device;component/View/StaticIPNoticeView.xaml";

        /// <summary>
        /// IP地址确认页面路径
        /// </summary>
        public const string IPAddressConfirmPagePath = "/UI.Device;component/View/IPAddressConfirmView.xaml";
        #endregion

        #region 单例模式
        /// <summary>
        /// Created on first access to Instance, not at type load.
        /// </summary>
        private static StaticIPPageService _instance;
        private static readonly object _lock = new object();

        /// <summary>
        /// 单例实例
        /// </summary>
        public static StaticIPPageService Instance
        {
            get
            {
                // Double-checked locking: the outer check skips the lock once the instance exists,
                // and the inner check stops two threads that both passed the outer check from each
                // creating one.
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                        {
                            _instance = new StaticIPPageService();
                        }
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Private so Instance is the only way to obtain the service.
        /// </summary>
        private StaticIPPageService()
        {
        }
        #endregion
        #region 页面路径获取

        /// <summary>
        /// 获取静态IP提示页面路径
        /// </summary>
        public string GetStaticIPNoticePagePath()
        {
            // Each call logs, then returns the same constant that callers could also read
            // directly.
            NLogHelper.LogDebug("获取静态IP提示页面路径");
            return StaticIPNoticePagePath;
        }

        /// <summary>
        /// 获取IP地址确认页面路径
        /// </summary>
        public string GetIPAddressConfirmPagePath()
        {
            NLogHelper.LogDebug("获取IP地址确认页面路径");
            return IPAddressConfirmPagePath;
        }

        #endregion

    }
}
