/*
 * Loads WPF pages from relative pack URIs through Application.LoadComponent and caches them in a
 * per-instance dictionary, so repeated requests for the same key return the same Page object.
 * GetPageNoCreate reads only that cache and never loads.
 */
using System.Windows;
using System.Windows.Controls;
using Brireria.Base.Log;

namespace Brireria.UI.Common.Helper
{
    /// <summary>
    /// 按 pack 路径加载页面并缓存：同一个 key 只创建一次页面，key 为空时用路径作 key
    /// </summary>
    public class WpfPageHelper
    {
        private readonly Dictionary<string, Page> _pages = new Dictionary<string, Page>();

        /// <summary>
        /// 取缓存的页面，没有时从 path（如 "/UI.Schedule;component/View/SchedulePage.xaml"）加载；加载失败返回 null
        /// </summary>
        public Page GetPage(string path, string key = "")
        {
            // With an empty key the path itself becomes the cache key, so GetPageNoCreate must
            // then be given the path.
            var cacheKey = string.IsNullOrEmpty(key) ? path : key;
            if (_pages.TryGetValue(cacheKey, out var cached))
            {
                return cached;
            }

            try
            {
                // A component that loads but is not a Page is logged and not cached, so a later
                // call loads it again. Load failures likewise return null and are retried on the
                // next call.
                if (Application.LoadComponent(new Uri(path, UriKind.Relative)) is Page page)
                {
                    _pages[cacheKey] = page;
                    return page;
                }

                NLogHelper.LogWarn(LogModuleType.UI, $"WpfPageHelper {path} 不是页面");
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.UI, $"WpfPageHelper 加载页面失败 {path}", ex);
            }

            return null;
        }

        /// <summary>
        /// 只取缓存的页面，不加载
        /// </summary>
        public bool GetPageNoCreate(string key, out Page page)
        {
            return _pages.TryGetValue(key, out page);
        }
    }
}
