/*
 * Keeps the cloud user cached in CommonAppConfig current. GetCurrentServerNodeAsync takes the
 * default node from the server address data. UpdateUserInfo either replaces the cached user or
 * patches single fields of it, and RemoveCloudUserAuth drops feature entries from it. All of these
 * act on the one shared CommonAppConfig.CloudUserInfo.
 */
using Config;
using Config.Models;
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Text.Json; // 添加JSON序列化引用

namespace Brireria.BLL.Cloud
{
    public partial class AbsCloudService
    {
        /// <summary>
        /// 获取当前选择的服务器节点
        /// </summary>
        protected async Task<Login.Models.ServerNode?> GetCurrentServerNodeAsync()
        {
            var serverAddressData = await GetServerAddress();
            return serverAddressData?.GetDefaultNode(); // 默认返回中国区节点
        }

        public static void UpdateUserInfo(string? token, int? expires, string? key, string? node,string? hostUrl, DateTime? lastRefreshTime = null, CloudUserInfo? userInfo = null)
        {
            // A non-null userInfo replaces the whole cached user, and every other argument is then
            // ignored.
            if (userInfo != null)
            {
                CommonAppConfig.CloudUserInfo = userInfo;
                return;
            }

            // Without a cached user there is nothing to patch, so the field updates below are
            // dropped.
            if (CommonAppConfig.CloudUserInfo == null)
            {
                return;
            }

            // A field is overwritten only by a non-empty string or a non-null value; null or empty
            // arguments keep the current value.
            if (!string.IsNullOrEmpty(token)) {
                CommonAppConfig.CloudUserInfo.UserToken.AccessToken = token;
            }
            if (expires != null)
            {
                CommonAppConfig.CloudUserInfo.UserToken.ExpiresIn = expires.Value;
            }

            if (!string.IsNullOrEmpty(key))
            {
                CommonAppConfig.CloudUserInfo.NodeKey = key;
                // The key is also kept separately as the last used node key.
                CommonAppConfig.UserLastNodeKey = key;
            }

            if (!string.IsNullOrEmpty(node))
            {
                CommonAppConfig.CloudUserInfo.NodeName = node;
            }
            if (!string.IsNullOrEmpty(hostUrl))
            {
                CommonAppConfig.CloudUserInfo.HostUrl = hostUrl;
            }
            if (lastRefreshTime != null)
            {
                CommonAppConfig.CloudUserInfo.UserToken.LastRefreshDate = DateTime.Today;
            }
        }

        /// <summary>
        /// 移除云平台用户存在的某个功能
        /// </summary>
        public static void RemoveCloudUserAuth(string authType)
        {
            if (CommonAppConfig.CloudUserInfo?.UserAuths == null)
            {
                return;
            }

            // Every entry whose FeatureType equals authType under case-sensitive ordinal
            // comparison is removed; a missing user or auth list makes this a no-op.
            CommonAppConfig.CloudUserInfo.UserAuths.RemoveAll(x => x.FeatureType == authType);
        }
        
        
    }
}
