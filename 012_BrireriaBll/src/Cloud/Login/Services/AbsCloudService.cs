/*
 * Finds the cloud server node for the signed-in user and keeps the stored user and token state in
 * step with the cloud. Node lists come from a config file. If that file holds English addresses it
 * is returned at once while a download refreshes it in the background; otherwise the download is
 * awaited and written back to the file. GetCurrentServerNodeAsync matches the stored node name
 * against those lists. The UpdateUserInfo overloads, RemoveCloudUserAuth and LogoutAsync read
 * CommonAppConfig.CloudUserInfo, change it and save it through UpdateCurrentUserInfo.
 */
using Config;
using Config.Models;
using Brireria.BLL.Cloud.Login.Models;
using Brireria.Base.Network.Http.Interface;
using Brireria.Base.Utils.Helper;
using Brireria.Base.Log;

namespace Brireria.BLL.Cloud.Login.Services
{
    public class AbsCloudService : ICloudService
    {
        /// <summary>
        /// Searches the list for the app language first, then the other list, for the first node
        /// whose Key equals nodeName (ordinal, case-sensitive). For example, with Vietnamese the
        /// English list is searched first; if the name is absent there or that list is null, the
        /// Chinese list is tried. Null is returned when neither list holds the name.
        /// </summary>
        internal static ServerNode? ResolveCurrentServerNode(
            ServerNodeCollection serverNodes,
            string nodeName,
            LanguageType currentLanguage)
        {
            IReadOnlyList<ServerNode>? primaryNodes = currentLanguage == LanguageType.ENGLISH || currentLanguage == LanguageType.VIETNAMESE
                ? serverNodes.CalranoConfig?.EnAddress
                : serverNodes.CalranoConfig?.ZhAddress;

            IReadOnlyList<ServerNode>? fallbackNodes = currentLanguage == LanguageType.ENGLISH || currentLanguage == LanguageType.VIETNAMESE
                ? serverNodes.CalranoConfig?.ZhAddress
                : serverNodes.CalranoConfig?.EnAddress;

            ServerNode? serverNode = primaryNodes?.FirstOrDefault(n => n.Key == nodeName);
            if (serverNode == null)
            {
                if (fallbackNodes == null)
                {
                    return null;
                }

                serverNode = fallbackNodes.FirstOrDefault(n => n.Key == nodeName);
            }

            return serverNode;
        }

        /// <summary>
        /// Returns null when no user is stored or the user has no node name, so callers skip their
        /// request.
        /// </summary>
        public async Task<ServerNode?> GetCurrentServerNodeAsync()
        {
            CloudUserInfo? cloudUserInfo = Config.CommonAppConfig.CloudUserInfo;
            if (cloudUserInfo is null || string.IsNullOrEmpty(cloudUserInfo.NodeName))
            {
                return null;
            }

            ServerNodeCollection serverNodes = await GetServerAddress();
            string nodeName = cloudUserInfo.NodeName;
            ServerNode? serverNode = ResolveCurrentServerNode(serverNodes, nodeName, Config.CommonAppConfig.AppCurrentLanguage);
            if (serverNode != null)
            {
                return serverNode;
            }

            // If the name matches no listed node, a node is built from the host and platform URL
            // saved with the user, with empty strings for missing values. A stored login thus
            // still resolves when the lists are empty or the download failed.
            return new ServerNode
            {
                Key = cloudUserInfo.NodeName,
                Node = cloudUserInfo.NodeHost ?? "",
                PlatformHost = cloudUserInfo.NodePlatformUrl ?? ""
            };
        }


        /// <summary>
        /// 获取NTP服务器节点
        /// </summary>   
        public async Task<ServerNodeCollection> GetServerAddress()
        {
            // The test-node flag picks which cache file is read and overwritten, so test and
            // production lists stay apart.
            string serverNodeFilePath = CommonFolderHelper.GetConfigPath(CommonAppConfig.IsShowTestNode ? "CloudServerNodeTest.cfg" : "CloudServerNode.cfg");

            ServerNodeCollection? serverNodeCollection = FileManager.ObjectFromFile<ServerNodeCollection>(serverNodeFilePath);
            // A cached list is used only if it has at least one English address. The refresh then
            // runs unawaited, so the file is updated for later calls.
            if (serverNodeCollection is not null && serverNodeCollection.CalranoConfig.EnAddress.Count > 0)
            {
                _ = FetchAndCacheServerNodes(serverNodeFilePath);
                return serverNodeCollection;
            }

            return await FetchAndCacheServerNodes(serverNodeFilePath);
        }

        private static async Task<ServerNodeCollection> FetchAndCacheServerNodes(string serverNodeFilePath)
        {
            HttpResponseData<object> responseData = await brireria.Core.Device.Protocol.HttpsProtocol.Instance.GetAsyncTask<object>(Config.CommonRequestUrl.ServerNodesUrl, null, null);
            // Only a 200 response with a body is parsed and written to the file. On any other
            // outcome the cached file is left as it was and an empty collection is returned.
            if (responseData.Code == 200 && responseData.Data is not null)
            {
                ServerNodeCollection? nodeCollection = iJsonConvert.DeserializeObject<ServerNodeCollection>(responseData.Data.ToString());
                nodeCollection ??= new ServerNodeCollection(); // 确保始终返回非 null 实例

                string nodeCollectionJson = iJsonConvert.SerializeObject(nodeCollection);
                FileManager.WriteToFile(serverNodeFilePath, nodeCollectionJson);

                return nodeCollection;
            }

            NLogHelper.LogError(LogModuleType.CommonLog, "GetCloudNTPServerList error");

            return new ServerNodeCollection(); // 返回空集合而非 null
        }

        /// <summary>
        /// The same update under the names the login service gives its arguments.
        /// </summary>
        protected static void UpdateUserInfo(string? token = null, int? expires = null, DateTime? lastRefreshTime = null, CloudUserInfo? userInfo = null)
        {
            // The named arguments match only the other overload's parameters, so this call
            // forwards to it rather than to itself; node fields stay unchanged.
            UpdateUserInfo(newToken: token, tokenExpiresIn: expires, newLastRefreshDate: lastRefreshTime, newCloudUserInfo: userInfo);
        }

        protected static void UpdateUserInfo(
            string? newToken = null,
            int? tokenExpiresIn = null,
            string? newNodeName = null,
            string? newNodeHost = null,
            string? newNodePlatformUrl = null,
            DateTime? newLastRefreshDate = null,
            CloudUserInfo? newCloudUserInfo = null)
        {
            // Only non-null arguments are applied, and the info is saved once, only if at least
            // one was applied. A call with no arguments writes nothing.
            bool changed = false;
            CloudUserInfo info = CommonAppConfig.CloudUserInfo ?? new CloudUserInfo();

            // ==================== 核心更新逻辑 ====================
            // 更新Token
            if (newToken != null)
            {
                info.UserToken ??= new UserTokenModel();
                info.UserToken.AccessToken = newToken;
                // Setting a token stamps the refresh time with now. An explicit newLastRefreshDate
                // is applied later and overrides this stamp.
                info.UserToken.LastRefreshDate = DateTime.Now;
                changed = true;
            }

            // 更新Token过期时间
            if (tokenExpiresIn.HasValue)
            {
                info.UserToken ??= new UserTokenModel();
                info.UserToken.UpdateExpiresDate(tokenExpiresIn ?? 1 * 24 * 60 * 60);
                changed = true;
            }

            // 更新节点信息
            if (newNodeName != null)
            {
                info.NodeName = newNodeName;
                changed = true;
            }
            if (newNodeHost != null)
            {
                info.NodeHost = newNodeHost;
                changed = true;
            }
            if (newNodePlatformUrl != null)
            {
                info.NodePlatformUrl = newNodePlatformUrl;
                changed = true;
            }

            // 更新刷新时间
            if (newLastRefreshDate.HasValue)
            {
                info.UserToken ??= new UserTokenModel();
                info.UserToken.LastRefreshDate = newLastRefreshDate.Value;
                changed = true;
            }

            // 更新云用户信息
            if (newCloudUserInfo != null)
            {
                // Copies the profile fields only; the stored token and node fields are kept.
                info.UserId = newCloudUserInfo.UserId;
                info.Email = newCloudUserInfo.Email;
                info.Oid = newCloudUserInfo.Oid;
                info.Username = newCloudUserInfo.Username;
                info.Name = newCloudUserInfo.Name;
                info.Mobile = newCloudUserInfo.Mobile;
                info.UserType = newCloudUserInfo.UserType;
                info.Wid = newCloudUserInfo.Wid;
                info.AuthList = newCloudUserInfo.AuthList;
                changed = true;
            }

            // 保存更改
            if (!changed) return;

            CommonAppConfig.UpdateCurrentUserInfo(info);
        }

        /// <summary>
        /// Returns true only when the permission was in the list and has been removed and saved.
        /// Blank names, a null list or an absent entry return false without saving.
        /// </summary>
        protected static bool RemoveCloudUserAuth(string authName)
        {
            if (string.IsNullOrWhiteSpace(authName))
            {
                return false;
            }

            bool changed = false;
            CloudUserInfo info = CommonAppConfig.CloudUserInfo ?? new CloudUserInfo();

            if (info.AuthList != null && info.AuthList.Contains(authName))
            {
                _ = info.AuthList.Remove(authName);
                changed = true;
            }

            if (!changed)
            {
                return false;
            }

            CommonAppConfig.UpdateCurrentUserInfo(info);
            return true;
        }

        /// <summary>
        /// Clears the token by setting it to an empty string with an expiry argument of 1. The
        /// update is handed to the UI dispatcher, and true is returned without waiting for it to
        /// run.
        /// </summary>
        public Task<bool> LogoutAsync()
        {
            TaskAsyncHelper.ToUiDispatcher(() =>
            {
                UpdateUserInfo(
                    newToken: "",
                    tokenExpiresIn: 1);
            });
            return Task.FromResult(true);
        }
    }
}
