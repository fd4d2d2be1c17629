/*
 * Signs the user in to the cloud platform and keeps the session going. The node in
 * _selectServerNode decides which host each CloudPlatformClient call of this class goes to; most
 * callers fill it lazily from the default node through CheckSelectServerNode. Password login
 * returns a LoginResult. Key-plus-token login picks a node from the key, renews the given token,
 * fetches the account and stores it as the cached user. Browser login opens the platform login
 * page on the chosen node. A 401 from the refresh or account calls logs the user out. The cached
 * user itself lives in CommonAppConfig, shared with AbsCloudService.
 */
using System.Net.Http;
using Brireria.Base.Utils.Helper;
using Config;
using Config.Models;
using Brireria.BLL.Cloud.Login.Models;
using Brireria.BLL.Cloud.Request;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Brireria.Base.Network.Http;
using Brireria.Base.Network.Http.Interface;
using Newtonsoft.Json;
using Brireria.Base.Log;

namespace Brireria.BLL.Cloud.Login.Services
{
    /// <summary>
    /// 云平台登录服务实现
    /// </summary>
    public class CloudLoginService : AbsCloudService, ILoginService
    {
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Stays null until UpdateSelectServerNode or CheckSelectServerNode sets it; LoginAsync
        /// uses it as it is, while the other requests call CheckSelectServerNode first.
        /// </summary>
        private ServerNode? _selectServerNode;

        // API 基础路径
        string apisBasePath => $"{_selectServerNode.PlatformHost}/apis"; 

        public CloudLoginService()
        {
            _httpClient = new HttpClient();
        }

        /// <summary>
        /// 更新选中的服务器节点
        /// </summary>
        /// <param name="serverNode">服务器节点信息</param>
        public void UpdateSelectServerNode(ServerNode serverNode)
        {
            // Setting the field makes every later CloudPlatformClient call of this instance go to
            // this node.
            this._selectServerNode = serverNode;
            // Also writes the node into the cached user, starting a new one when none is cached.
            UpdateUserInfo(null, null, serverNode.Key, serverNode.Node, serverNode.PlatformHost);
        }

        /// <summary>
        /// 登录
        /// </summary>
        /// <param name="request">登录请求</param>
        /// <returns>登录结果</returns>
        public async Task<LoginResult> LoginAsync(LoginRequest request)
        {
            try
            {
                // Posts request as the body to the password login endpoint of the selected node.
                var result = await CloudPlatformClient.ForNode(_selectServerNode).PostAsync<UserInfo>(
                    "v1/web-backend-service/authenticate/password/puzzle",
                    data: request);


                // Success needs a successful transport result with data, and then two error
                // layers: CloudErrorCode must be "0", and an Error object with a nonzero ErrorCode
                // also fails; CloudErrorCode "0" with ErrorCode 0 returns Success with the user
                // data.
                if (result.IsSuccess && result.Data != null)
                {
                    if (result.Data.CloudErrorCode != "0")
                    {
                        return LoginResult.Fail(result.Data.CloudErrorMsg ?? "", result.Data.CloudErrorCode);
                    }
                    if (result.Data.Error  != null && result.Data.ErrorCode!=0)
                    {
                        return LoginResult.Fail(result.Data.Error.Message ?? "", result.Data.Error.Code.ToString());
                    }
                    return LoginResult.Success(result.Data);
                }

                // A failed or empty result reports the client's message and code, prefixed as a
                // network error.
                return LoginResult.Fail($"网络错误: {result.Message}", result.Code.ToString());
            }
            catch (HttpRequestException ex)
            {
                // Connection exceptions report code "-1" and any other exception "-2", so callers
                // get a LoginResult instead of the exception.
                return LoginResult.Fail($"网络连接失败: {ex.Message}", "-1");
            }
            catch (Exception ex)
            {
                return LoginResult.Fail($"登录异常: {ex.Message}", "-2");
            }
        }
        
        /// <summary>
        /// 检查是否已登录
        /// </summary>
        /// <returns>是否已登录</returns>
        public bool IsLoggedIn()
        {
            return CommonAppConfig.IsCloudUserLogined;
        }



        /// <summary>
        /// 获取当前用户信息
        /// </summary>
        /// <returns>用户信息</returns>
        public CloudUserInfo? GetCurrentUser()
        {
            return CommonAppConfig.CloudUserInfo;
        }
        
            /// <summary>
    /// 从token和key获取并更新云平台信息
    /// </summary>
    private async Task<CloudUserInfo?> GetAndUpdateUserInfo(UserTokenModel? userToken = null)
    {
        // Makes sure a node is selected, falling back to the default node, before the account
        // request.
        if (await CheckSelectServerNode() == false)
        {
            NLogHelper.LogInfo(LogModuleType.User, "GetUserInfo failed: select node is null");
            return null;
        }

        // The authorization header is added only for an explicitly given token; otherwise this
        // method sends no header.
        var header = new Dictionary<string, string>();
        if (userToken is not null)
        {
            header.Add("authorization", userToken.AccessToken);
        }
        var getUserInfoResult = await CloudPlatformClient.ForNode(_selectServerNode).GetAsync<UserInfo>("v1/web-backend-service/account/token", header);

        if (getUserInfoResult != null && getUserInfoResult.IsSuccess && getUserInfoResult.Data != null)
        {     
            // The account data is converted for the selected node. Both branches store it as the
            // whole cached user, because UpdateUserInfo returns right after taking a non-null
            // userInfo.
            var udpateToCacheInfo = getUserInfoResult.Data.ToCloudUserInfo(_selectServerNode);
            if (userToken is not null)
            {
                UpdateUserInfo( token:  userToken.AccessToken, expires: userToken.ExpiresIn,userInfo:udpateToCacheInfo);  
            }else
            {
                UpdateUserInfo( userInfo:udpateToCacheInfo);  
            }

            return udpateToCacheInfo;
        }
        if (getUserInfoResult.Code == 401)
        {
            LogoutAsync();
        }
        NLogHelper.LogInfo(LogModuleType.User, "GetUserInfo failed: userToken==null "+(userToken==null)+(getUserInfoResult.Code)+","+(getUserInfoResult.Message));
        return null;
    }
        
        /// <summary>
        /// 检查当前选中的服务器节点是否为空，为空则自动获取当前服务器节点
        /// </summary>
        private async Task<bool> CheckSelectServerNode()
        {
            // A node that is already selected is never replaced here; only a missing one is filled
            // from GetCurrentServerNodeAsync.
            if (_selectServerNode == null)
            {
               var serverNode = await GetCurrentServerNodeAsync();
               // Going through UpdateSelectServerNode also patches the key, node name and host of
               // any cached user.
               if (serverNode != null) this.UpdateSelectServerNode(serverNode);
            }
            return _selectServerNode!=null;
        }
    
    /// <summary>
    /// 刷新TOKEN
    /// </summary>
    private async Task<UserTokenModel?> UpdateExpressTokenAsync(string token)
    {
        if (await CheckSelectServerNode() == false)
        {
            NLogHelper.LogInfo(LogModuleType.User, "UpdateExpressTokenAsync failed: select node is null");
            return null;
        }
        NLogHelper.LogInfo(LogModuleType.User, $"Token will update");

        // The token to renew travels as the authorization header, so a token handed in from
        // outside can be renewed before any user is cached.
        var header = new Dictionary<string, string>();
        header.Add("authorization", token);
        var updateTokenResult = await CloudPlatformClient.ForNode(_selectServerNode).PostAsync<UserTokenModel>("v1/web-backend-service/authorize/refresh", header);
        // The new token is returned without being stored; the caller decides what to do with it.
        if (updateTokenResult.IsSuccess && updateTokenResult.Data != null)
        {
            return updateTokenResult.Data;
        }
        // A 401 answer logs the user out, while any other failure only logs a warning; both return
        // null.
        if (updateTokenResult.Code == 401)
        {
            LogoutAsync();
        }

        NLogHelper.LogWarn(LogModuleType.User,
            $"Token update failed ，code:{updateTokenResult.Code} ,msg:{updateTokenResult.Message}");
        return null;
    }

    /// <summary>
    /// 使用Key + Token登录（云端Express登录）
    /// </summary>
    /// <param name="key">节点KEY</param>
    /// <param name="token">登录Token</param>
    /// <returns>登录是否成功</returns>
    public async Task<bool> LoginByKeyAndTokenAsync(string key, string token)
    {
        try
        {
            // Whitespace around the key is removed; a null key stays null and skips the node
            // lookup.
            key = key?.Trim();
            if (string.IsNullOrEmpty(token))
            {
                NLogHelper.LogWarn(LogModuleType.User, "Token is null");
                return false;
            }
            var serverAddressData = await GetServerAddress();
            // 1. 根据KEY获取节点信息
            ServerNode? targetNode = null;
            if (!string.IsNullOrEmpty(key))
            {
                List<ServerNode>? serverNodeList = null;
                // A key equal to "cn", or containing "dev" or "sit", picks the ZhAddress list, and
                // any other key picks EnAddress; for example "us-dev" picks ZhAddress and "eu"
                // picks EnAddress.
                if (key.ToLowerInvariant() == "cn" || key.ToLowerInvariant().Contains("dev") || key.ToLower().Contains("sit") ||key.ToLowerInvariant()== "cn")
                {
                    serverNodeList = serverAddressData.CalranoConfig?.ZhAddress;
                }
                else
                {
                    serverNodeList = serverAddressData.CalranoConfig?.EnAddress;
                }
                
                NLogHelper.LogInfo(LogModuleType.User,$"LoginByKeyAndTokenAsync key: {key} serverNodeList:{serverNodeList?.Count}");
                if (serverNodeList != null)
                {
                    // An exact case-insensitive key match wins. Otherwise the first node whose key
                    // contains the given key is taken, so "eu" can match a node keyed "EU-West"
                    // when no "EU" node exists.
                    targetNode = serverNodeList.FirstOrDefault(n =>
                            string.Equals(n.Key, key, StringComparison.OrdinalIgnoreCase))
                        ?? serverNodeList.FirstOrDefault(n => !string.IsNullOrEmpty(n.Key) &&
                                                              n.Key.IndexOf(key, StringComparison.OrdinalIgnoreCase) >=
                                                              0);
                }
            }

            // 2. 当前使用的节点信息是否一致
            var currentNodeKey = CommonAppConfig.CloudUserInfo?.NodeName;
            // The selection changes only for a found node whose Key differs from the cached user's
            // NodeName; otherwise the node selected so far is kept.
            if (targetNode != null && targetNode.Key != currentNodeKey)
            {
                UpdateSelectServerNode(targetNode);
                NLogHelper.LogInfo(LogModuleType.User, "服务器节点已更新为: " + targetNode.Key);
            }
            else if (targetNode == null)
            {
                // With no match the login goes on with the current node, which may still be null
                // and is then filled with the default node by CheckSelectServerNode.
                NLogHelper.LogWarn(LogModuleType.User, "未找到匹配的服务器节点: " + key + " ,使用默认节点："+ _selectServerNode?.Key);
            }

            // 3. 更新tocken
            UserTokenModel? userToken = await UpdateExpressTokenAsync(token);
            // A null result and a token that is not valid both fail the login.
            if (userToken?.IsTokenValid != true)
            {
                NLogHelper.LogInfo(LogModuleType.User, "Key+Token 登录失败，token获取失败");
                return false;
            }

            NLogHelper.LogInfo(LogModuleType.User, "Key+Token 登录成功，即将获取信息");
            // 4. 使用token获取用户信息
            var userInfo = await GetAndUpdateUserInfo(userToken);
            // The renewed token is used to fetch the account, which becomes the cached user; null
            // means that fetch failed.
            if (userInfo == null)
            {
                NLogHelper.LogWarn(LogModuleType.User, "Key+Token 登录失败：无法获取信息");
                return false;
            }

            // The stored user is read back and its token checked, so login succeeds only when what
            // was cached holds a valid token.
            var saveUserInfo = GetCurrentUser();
            // 5. 检查token是否有效
            if (saveUserInfo is {IsUserTokenValid:true})
            {
                NLogHelper.LogInfo(LogModuleType.User,
                    $"Key+Token 登录成功");
                return true;
            }

            NLogHelper.LogWarn(LogModuleType.User, "Key+Token 登录失败：用户信息检查失败");
            return false;
        }
        catch (Exception ex)
        {
            NLogHelper.LogError(LogModuleType.User, "Key+Token 登录失败: " + ex.Message, ex);
            return false;
        }
    }

    /// <summary>
    /// 跳转浏览器登录验证
    /// </summary>
    /// <param name="serverNode">服务器节点信息</param>
    public void GotoBrowserLoginPage(ServerNode serverNode)
    {
        // Selecting the node first makes later token and account calls go to the same node the
        // user logs in at.
        UpdateSelectServerNode(serverNode);

        // 生成8位随机字符串作为rid，用于设备管理
        var randomSuffix = Guid.NewGuid().ToString("N").Substring(0, 8);

        // 登录成功后三端使用同一套域名，仅跳转路径携带rid
        var subPath = $"/#/viplex-login?source=brireria-pc&rId={randomSuffix}";
        // OpenBrowser joins this path to the node's domain and adds the language. The rId is the
        // first 8 of the 32 hex digits that a Guid prints in "N" format.
        OpenBrowser(serverNode ,subPath);
    }

    /// <summary>
    /// 刷新用户信息
    /// </summary>
    /// <param name="forceUpdate">是否强制更新</param>
    /// <returns>刷新是否成功</returns>
    public async Task<bool> RefreshUserInfoAsync(bool forceUpdate = false)
    {
        // No token is passed, so GetAndUpdateUserInfo adds no authorization header; true means the
        // account was fetched and cached.
        var userInfo = await GetAndUpdateUserInfo();
        
        return userInfo != null;
    }

    /// <summary>
    /// 打开浏览器
    /// </summary>
    /// <param name="serverNode">服务器节点信息</param>
    /// <param name="subPathParam">子路径参数</param>
    private void OpenBrowser(ServerNode serverNode,string subPathParam)
    {
        var domainUrl = "https://" + serverNode?.Node;
        var languageTag = LanguageHelper.GetCurrentCloudLanguageTag();
        // Exactly one slash joins domain and path: "/#/viplex-login?..." is appended as is, while
        // a path without a leading slash gets one added.
        var subPah = subPathParam.StartsWith("/") ? domainUrl + subPathParam : domainUrl + "/" + subPathParam;
        var subLanguagePath = $"lang=" + languageTag;
        var browerUrl = "";
        // The language is appended with "&" after an existing query, or starts a query with "?".
        // For example "/#/viplex-login?source=brireria-pc&rId=1a2b3c4d" gets "&lang=" plus the
        // tag.
        if (subPah.Contains("?"))
        {
            browerUrl = subPah + "&" + subLanguagePath;
        }else
        {
            browerUrl = subPah + "?" + subLanguagePath;
        }
        NLogHelper.LogInfo(LogModuleType.User, "login action go to browser " + browerUrl);
        // UseShellExecute lets the operating system open the URL with the default browser instead
        // of starting it as a program.
        var psi = new ProcessStartInfo(browerUrl)
        {
            UseShellExecute = true
        };
        Process.Start(psi);
    }
    
    /// <summary>
        /// 刷新云端token
        /// </summary>
        /// <param name="forceUpdate">是否强制更新，默认false。当为true时，会更新为今天的日期（即使今天已经刷新过）</param>
        /// <returns>刷新是否成功</returns>
        public async Task<bool> RefreshTokenIfNeededAsync(bool forceUpdate = false)
        {
            // 检查是否已登录
            if (!IsLoggedIn())
            {
                NLogHelper.LogWarn(LogModuleType.User, "刷新Token失败：用户未登录");
                return false;
            }

            var cachedUser = this.GetCurrentUser();
            // Being logged in is not enough on its own; the cached user must also hold a valid
            // token.
            if (cachedUser is not {IsUserTokenValid: true})
            {
                NLogHelper.LogWarn(LogModuleType.User, "刷新Token失败：Token无效");
                return false;
            }

            if (forceUpdate == false)
            {
                // Only an explicit false blocks the refresh; a missing UserToken gives null and
                // lets the refresh go ahead.
                if (cachedUser.UserToken?.CanRefreshToken == false)
                {
                    NLogHelper.LogWarn(LogModuleType.User, "刷新Token失败：非强制刷新且今日已刷新或刷新间隔不足1小时");
                    return false;
                }
            }

            NLogHelper.LogInfo(LogModuleType.User, $"刷新Token：强制刷新{forceUpdate},是否可以刷新{cachedUser.UserToken?.CanRefreshToken}");

            try
            {
                // 调用刷新Token的API
                if (await CheckSelectServerNode() == false)
                {
                    NLogHelper.LogInfo(LogModuleType.User, "Token刷新失败 节点检查失败");
                    return true;
                }

                // This refresh request passes no header of its own, unlike
                // UpdateExpressTokenAsync, which sends the given token.
                var result = await CloudPlatformClient.ForNode(_selectServerNode).PostAsync<UserTokenModel>("v1/web-backend-service/authorize/refresh");

                if (result.IsSuccess && result.Data != null)
                {
                    // Stores the new token and expiry and marks today as the last refresh date.
                    UpdateUserInfo(token: result.Data.AccessToken,expires: result.Data.ExpiresIn,lastRefreshTime: DateTime.Today);
                    NLogHelper.LogInfo(LogModuleType.User, "Token刷新成功");
                    return true;
                }else if (result.Code == 401)
                {
                    // A 401 logs the user out and fails; other failures only log a warning.
                    LogoutAsync();
                    NLogHelper.LogWarn(LogModuleType.User, $"Token刷新失败 token 失效：{result.Message}");
                    return false;
                }

                NLogHelper.LogWarn(LogModuleType.User, $"Token刷新失败：{result.Message}");
                return false;
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.User, "Token刷新异常：" + ex.Message, ex);
                return false;
            }
        }


    }

    /// <summary>
    /// 刷新Token请求实体
    /// </summary>
    internal class RefreshTokenRequest
    {
        [JsonProperty("refreshToken")]
        public string RefreshToken { get; set; } = string.Empty;
    }

    /// <summary>
    /// 刷新Token响应实体
    /// </summary>
    internal class RefreshTokenResponse
    {
        [JsonProperty("code")]
        public int Code { get; set; }

        [JsonProperty("message")]
        public string? Message { get; set; }

        [JsonProperty("data")]
        public UserInfo? Data { get; set; }
    }
}
