/*
 * Supplies a device's cloud-server settings with its list of candidate server nodes and runs the
 * two binding flows. Server nodes come from a remote host list, which is cached in a JSON file and
 * in memory. The list is filtered by the app's current language and then extended with user-added
 * entries stored in the local time-manager database. Both binding flows start by asking the
 * repository for a token with the user name and password. BindCare then forwards the request to
 * the device, while Bind checks the player name, fetches identifiers and sends a one-player list
 * through StartBinding. Network and repository work runs on a background task, and results and
 * progress are reported through callbacks.
 */
using Config;
using Newtonsoft.Json;
using Brireria.Base.Log;
using Brireria.Base.Network.Http.Interface;
using Brireria.Base.Threading;
using Brireria.Base.Utils.Helper;
using Brireria.Bll.Model.Control.ServerBind;
using brireria.Core.Device;
using Brireria.Core.Device.Control.ServerConfig;
using Brireria.Core.Device.Control.ServerConfig.Model;
using Brireria.Core.Device.Control.TimeManager.Model;
using brireria.Core.Device.DAL.DBModel;
using Brireria.Core.Device.DAL.DbAccess;
using brireria.Core.Device.Model.Device;
using Brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;
using brireria.Core.Device.Protocol;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Threading;

namespace Brireria.Bll.Device
{
    public class CloudServerConfigService
    {
        /// <summary>
        /// Used to build the repositories and in log lines. It is null when the service was built
        /// from a tree item that is not a device item.
        /// </summary>
        private readonly DeviceModel _deviceModel;
        /// <summary>
        /// Every call below goes through the null-conditional operator, so a missing repository
        /// gives null results instead of exceptions.
        /// </summary>
        private readonly IServerConfigRepository _serverConfigRepository;

        /// <summary>
        /// In-memory copy of the host list. Once it is set, LoadFromCache no longer reads the file,
        /// and a successful HTTP fetch replaces it.
        /// </summary>
        private ServerAddressList _cachedServerAddressList;
        /// <summary>
        /// Static, so every instance reads and writes the same cache file.
        /// </summary>
        private static readonly string _cacheFilePath = CommonFolderHelper.GetConfigPath("BindServerNode.json", "JsonFile");

        public CloudServerConfigService(Model.Device.TreeItemModel treeItemModel)
        {
            // Any other kind of tree item leaves _deviceModel null, and the repositories are still
            // created with that null.
            if (treeItemModel is Model.Device.TreeDeviceItemModel deviceItemModel)
            {
                _deviceModel = deviceItemModel.DeviceModel;
            }
            DeviceControlRepositories deviceControlRepositories = new DeviceControlRepositories(_deviceModel);
            _serverConfigRepository = deviceControlRepositories.ServerConfigRepository;
        }

        public CloudServerConfigService(DeviceModel model)
        {
            _deviceModel = model;
            DeviceControlRepositories deviceControlRepositories = new DeviceControlRepositories(_deviceModel);
            _serverConfigRepository = deviceControlRepositories.ServerConfigRepository;
        }

        public void DeletedCareServers(ServerAddress server, Action<bool> action)
        {
            // The entity is built from the server URL, the current time and the TCloud service
            // type. The boolean result of the delete goes straight to the callback.
            action(TimeManagerDBAccess.Instance.DeleteServices(new CustomServerEntity(server.Url, DateTime.Now, null, NTPServiceType.TCloud)));
        }

        public void GetBoosServers(Action<List<ServerAddress>> onResult)
        {
            // Loading the cache first lets the cached list be reported below without waiting for
            // the network.
            LoadFromCache();

            HttpsProtocol.Instance.GetAsync<ServerAddressList>(new HttpResponseCallback<ServerAddressList>(resultData =>
                    {
                        var nodes = new List<ServerAddress>();
                        // Only code 200 with data counts as success. It rewrites the cache file
                        // and replaces the in-memory list before the language filter runs, and a
                        // null language list becomes an empty one.
                        if (resultData.Code == 200 && resultData.Data != null)
                        {
                            FileManager.WriteToFile(_cacheFilePath, iJsonConvert.SerializeObject(resultData.Data, Formatting.None));
                            _cachedServerAddressList = resultData.Data;

                            // 按用户当前语言选取对应节点列表
                            nodes = GetServerListForCurrentLanguage(resultData.Data) ?? new List<ServerAddress>();

                            NLogHelper.LogInfo($"屏老板：从host.json获取服务器节点成功，当前语言：{CommonAppConfig.AppCurrentLanguage}，节点数量：{nodes.Count}");
                        }
                        else
                        {
                            NLogHelper.LogWarn($"屏老板：从host.json获取服务器节点失败，Code：{resultData.Code}，尝试从缓存读取");
                            // On failure the in-memory list is used, which may have been loaded
                            // from the file above. If that gives null, nodes stays empty and only
                            // the database entries are returned.
                            var cacheNodes = GetServerListForCurrentLanguage();
                            if (cacheNodes != null)
                            {
                                nodes = cacheNodes;
                                NLogHelper.LogInfo($"屏老板：从缓存文件读取服务器节点成功，节点数量：{nodes.Count}");
                            }
                        }
                        // User-added database entries are appended after the host-list nodes on
                        // both the success and the failure path.
                        nodes = nodes.Concat(GetServerListFromDB()).ToList();
                        onResult?.Invoke(nodes);
                    }), "https://download.cloud.example/api_host/host.json", null, null, null);


            // The cached nodes are reported here as well as from the HTTP callback, so onResult
            // may be called twice: once with cached data and once with the fetched data.
            if (_cachedServerAddressList != null)
            {
                var nodes = GetServerListForCurrentLanguage();
                // If the language list is null, nothing is reported here and only the HTTP
                // callback can deliver a result.
                if (nodes != null)
                {
                    var newNodes = new List<ServerAddress>(nodes);
                    newNodes.AddRange(GetServerListFromDB());
                    // 优先返回当前语言列表，没有则返回缓存中的英文列表
                    onResult?.Invoke(newNodes);
                }
                return;
            }
        }

        /// <summary>
        /// Works only from the cache file and the database and never touches the network. With no
        /// cache, it returns just the database entries.
        /// </summary>
        public List<ServerAddress> GetBoosCacheCustomServers()
        {
            LoadFromCache();
            List<ServerAddress> nodes = new List<ServerAddress>();

            var cacheNodes = GetServerListForCurrentLanguage();
            if (cacheNodes != null)
            {
                nodes = new List<ServerAddress>(cacheNodes);
            }
            nodes.AddRange(GetServerListFromDB());
            return nodes;
        }

        /// <summary>
        /// Each TCloud database entry becomes an enabled, user-defined node whose display name is
        /// its address. The entries keep the oldest-first order that QueryCustomServer produces.
        /// </summary>
        public List<ServerAddress> GetServerListFromDB()
        {
            List<ServerAddress> serverList = new List<ServerAddress>();
            List<CustomServerModel> customServers = QueryCustomServer();
            foreach (var model in customServers)
            {
                bool addedByUserType = true;
                string displayName = model.address;

                serverList.Add(new ServerAddress
                {
                    Name = displayName,
                    Url = model.address,
                    IsUserDefined = addedByUserType,
                    IsEnabled = true,
                    DeviceSN = model.DeviceSN
                });
            }

            return serverList;
        }

        /// <summary>
        /// A null, failed or empty repository result is replaced by a new default model, so callers
        /// always get an object.
        /// </summary>
        public CalranoConfigModel GetBindStatus()
        {
            var result = _serverConfigRepository?.GetBindStatus();
            if (result != null && result.IsSuccess && result.Data != null)
            {
                return result.Data;
            }

            return new CalranoConfigModel();
        }

        /// <summary>
        /// Logs the raw repository outcome first. A null, failed or empty result is then replaced
        /// by a new default CareConfigInfo.
        /// </summary>
        public CareConfigInfo GetCareBindStatus()
        {
            var result = _serverConfigRepository?.GetCareBindStatus();
            NLogHelper.LogInfo($"屏老板：GetCareBindStatus仓储返回，sn={_deviceModel?.Sn}，isSuccess={result?.IsSuccess}，code={result?.Code}，msg={result?.OriginalMessage}");
            if (result == null || !result.IsSuccess || result.Data == null)
            {
                return new CareConfigInfo();
            }

            return result.Data;
        }

        /// <summary> 
        /// 设备绑定 屏老板 到 云服务器：
        /// ①  调用GetToken 接口 获取验证 Token；②、 调动设备绑定接口
        /// </summary>
        public void BindCare(CareBindRequest careBindRequest, Action<ResultData<CareBindResponse>> onResult)
        {
            // The token request runs off the UI thread. The second lambda receives its result and
            // decides whether to stop or to pass the device's binding result to onResult.
            TaskAsyncHelper.Run<ResultData<string>>(() =>
            {
                // 先获取 Token，确保云服务器认证通过（参考屏精灵 CalranoBind.Bind 流程，认证失败直接返回 Error，不调用 HomeBind）
                return GetPlayerTokenSameAsCalranoBind(careBindRequest.Url, careBindRequest.UserName, careBindRequest.authPassword);
            }, getTokenResult =>
            {
                // 认证通过，才下发绑定请求给设备
                if (getTokenResult?.IsSuccess == true && !string.IsNullOrEmpty(getTokenResult.Data))
                {
                    NLogHelper.LogInfo($"屏老板：GetToken 成功，下发绑定请求");
                    _serverConfigRepository?.BindCareServer(careBindRequest, info =>
                    {
                        onResult.Invoke(info);
                    });
                    return;
                }

                // 认证失败，直接返回错误（与屏精灵一致：codeStatus == -1003 时 showErrorMsg + return，不进入设备绑定）
                if (getTokenResult?.Code == IServerConfigRepository.RequestFail_PwdFail)
                {
                    NLogHelper.LogError($"屏老板：GetToken 认证失败，Code：{getTokenResult.Code}（与屏精灵 GetToken 一致）");
                    onResult.Invoke(ResultData<CareBindResponse>.Error(IServerConfigRepository.RequestFail_PwdFail, "用户名与密码校验失败"));
                    return;
                }

                // Any other outcome, such as a null result or the -1 returned for empty
                // parameters, still goes on to the device binding.
                NLogHelper.LogInfo($"屏老板：GetToken 未成功（Code：{getTokenResult?.Code}），交由设备绑定流程处理（与屏精灵一致）");
                _serverConfigRepository?.BindCareServer(careBindRequest, info =>
                {
                    onResult.Invoke(info);
                });

            }, false, DispatcherPriority.Normal);
        }

        /// <summary>
        /// 与屏精灵 CalranoBind.GetToken 一致：使用 baseUrl、用户名、密码先获取 Token，不依赖设备绑定状态
        /// </summary>
        private ResultData<string> GetPlayerTokenSameAsCalranoBind(string baseUrl, string userName, string password)
        {
            // Empty inputs are rejected with code -1 before any request is sent.
            if (string.IsNullOrEmpty(baseUrl) || string.IsNullOrEmpty(userName) || string.IsNullOrEmpty(password))
            {
                NLogHelper.LogError("GetToken：参数不能为空");
                return ResultData<string>.Error(-1, "参数不能为空");
            }
            var configModel = new CalranoConfigModel
            {
                BaseUrl = baseUrl,
                UserName = userName,
                Password = password
            };
            var info = new GetPlayerInfo(userName, password, 2);
            return UpdateToken(ref configModel, info);
        }

        /// <summary>
        /// 绑定设备【绑定屏老板网站】：未使用 云服务的设备。
        /// ①获取 Token；②检测 Player；③获取 Player 标识并下发绑定
        /// </summary>
        public void Bind(CalranoConfigModel configModel, Action<ServerBindingStatusCode, ServerBindingState> onBinding)
        {
            // Init is reported synchronously on the caller's thread. Every later progress step is
            // raised from the background task and so goes through UiDispatcherProvider.
            onBinding(ServerBindingStatusCode.Success, ServerBindingState.Init);
            TaskAsyncHelper.Run(() =>
            {
                var info = new GetPlayerInfo(configModel.UserName, configModel.Password, 2);
                UiDispatcherProvider.Invoke(() => onBinding(ServerBindingStatusCode.Success, ServerBindingState.GetToken), UiDispatchPriority.Normal);
                var tokenResultData = UpdateToken(ref configModel, info);
                if (tokenResultData?.IsSuccess == true && !string.IsNullOrEmpty(tokenResultData.Data))
                {
                    // The token is stored on configModel.DataModel, where CheckPlayerExit, the
                    // identifier request and StartBinding read it.
                    configModel.DataModel.Token = tokenResultData.Data;

                    UiDispatcherProvider.Invoke(() => onBinding(ServerBindingStatusCode.Success, ServerBindingState.CheckPlayerName), UiDispatchPriority.Normal);
                    // A taken or unverifiable player name stops the flow. Returning null makes the
                    // result callback only log, because the error has already been reported here.
                    if (!CheckPlayerExit(configModel).IsSuccess)
                    {
                        UiDispatcherProvider.Invoke(() => onBinding(ServerBindingStatusCode.Error, ServerBindingState.CheckPlayerName), UiDispatchPriority.Normal);
                        return null;
                    }

                    UiDispatcherProvider.Invoke(() => onBinding(ServerBindingStatusCode.Success, ServerBindingState.GetSN), UiDispatchPriority.Normal);
                    var identifierResult = _serverConfigRepository?.GetPlayerIdentifierList(configModel.BaseUrl.Trim(), configModel.DataModel.Token, 1);
                    // A failed call, a null identifier list or an empty one ends the flow with a
                    // GetSN error.
                    if (identifierResult?.IsSuccess != true || identifierResult?.Data?.Data?.IdentifierList == null || identifierResult?.Data?.Data?.IdentifierList.Count == 0)
                    {
                        UiDispatcherProvider.Invoke(() => onBinding(ServerBindingStatusCode.Error, ServerBindingState.GetSN), UiDispatchPriority.Normal);
                        return null;
                    }
                    UiDispatcherProvider.Invoke(() => onBinding(ServerBindingStatusCode.Success, ServerBindingState.CheckSupportTcard), UiDispatchPriority.Normal);
                    // StartBinding uses only the first identifier of this list.
                    return StartBinding(configModel, identifierResult.Data.Data.IdentifierList);
                }
                // A password failure ends the flow. Any other token failure still attempts
                // binding, but with no identifiers, so the player's identifier fields are left
                // unset.
                if (tokenResultData?.Code == IServerConfigRepository.RequestFail_PwdFail)
                {
                    UiDispatcherProvider.Invoke(() => onBinding(ServerBindingStatusCode.Error, ServerBindingState.GetToken), UiDispatchPriority.Normal);
                    return null;
                }
                return StartBinding(configModel, null);

            }, new Action<ResultData<MessData.PlayerListData>>(result =>
            {
                // Null means an earlier step returned without a result, usually after already
                // reporting its own error, so only a log line is written here.
                if (result == null)
                {
                    NLogHelper.LogInfo("bind fail on pc");
                    return;
                }
                if (result.IsSuccess && result.Data != null)
                {
                    // Success requires a non-empty player list in the returned data. An empty list
                    // is reported as a Bind error.
                    if (result.Data.playerList.Count != 0)
                    {
                        onBinding(ServerBindingStatusCode.Success, ServerBindingState.Bind);
                    }
                    else
                    {
                        onBinding(ServerBindingStatusCode.Error, ServerBindingState.Bind);
                    }
                    return;
                }

                // Code -1004 maps to the Timeout status. Any other failure is logged with its raw
                // data and message and reported as an error.
                if (result.Code == -1004)
                    onBinding(ServerBindingStatusCode.Timeout, ServerBindingState.Bind);
                else
                {
                    NLogHelper.LogInfo($"{_deviceModel.Sn} bind error code：{result.Code}，data:{result.OriginalData},msg:{result.OriginalMessage} ");
                    onBinding(ServerBindingStatusCode.Error, ServerBindingState.Bind);
                }

            }), false, DispatcherPriority.Normal);
        }

        #region PrivateMothed
        private List<CustomServerModel> QueryCustomServer()
        {
            List<CustomServerModel> customServers = new List<CustomServerModel>();
            // Only TCloud entries are taken. The type is fixed at 0, and UpdateTime comes from the
            // entry's creation time.
            var nodes = TimeManagerDBAccess.Instance.Select(x => x.ServiceType == NTPServiceType.TCloud);
            if (nodes != null)
            {
                foreach (var item in nodes)
                {
                    customServers.Add(new CustomServerModel
                    {
                        address = item.Address,
                        UpdateTime = item.CreatedTime,
                        type = 0,
                        ServiceType = item.ServiceType,
                        DeviceSN = item.DeviceSN
                    });
                }
            }

            // The sort is ascending, so the oldest entry comes first.
            return customServers.OrderBy(model => model.UpdateTime).ToList();
        }


        /// <summary>
        /// Only the first status value is checked. The player-name-exists code gives an error
        /// carrying that code, and the OK code gives success. Anything else, including a missing or
        /// empty status list, gives -1 with a localized message.
        /// </summary>
        private ResultData<bool> CheckPlayerExit(CalranoConfigModel model)
        {

            var data = _serverConfigRepository?.GetPlayerExist(model.BaseUrl, model.ServerPlayerName, model.DataModel.Token);
            if (data == null || data.Data == null)
            {
                return ResultData<bool>.Error(-1, "check player failed");
            }

            StandardStatus response = data.Data;
            if (response == null || response.Status == null || response.Status.Count == 0)
            {
                return ResultData<bool>.Error(-1, ResourceDictionaryManager.GetResource("SC_CheckPlayerNameError"));
            }
            if (response.Status[0] == IServerConfigRepository.RequestFail_PlayerNameExsit)
            {
                return ResultData<bool>.Error(IServerConfigRepository.RequestFail_PlayerNameExsit, ResourceDictionaryManager.GetResource("SC_PlayerNameExist"));
            }
            else if (response.Status[0] == IServerConfigRepository.RequestOk)
            {
                return ResultData<bool>.Success(true);
            }

            return ResultData<bool>.Error(-1, ResourceDictionaryManager.GetResource("SC_CheckPlayerNameError"));
        }

        private ResultData<string> UpdateToken(ref CalranoConfigModel model,
            GetPlayerInfo info)
        {
            // BaseUrl is trimmed before the request. The model passed by ref is not modified here,
            // and a missing repository yields null.
            return _serverConfigRepository?.GetPlayerToken(model.BaseUrl.Trim(), info);
        }

        /// <summary>
        /// Copies the server info into the MessData shape that the repository sends, turning a
        /// missing token into an empty string. Any exception, for example from a null ServerMessage
        /// or player list, is logged and becomes null, which StartBinding reports as error -1.
        /// </summary>
        private MessData TransferData(ServerInfo serverMess)
        {
            var list = new List<MessData.PlayerData>();
            try
            {
                foreach (PlayerInfo playerInfo in serverMess.ServerMessage.PlayerList)
                {
                    var playerData = new MessData.PlayerData();
                    playerData.identifier = playerInfo.Identifier;
                    playerData.isUsed = playerInfo.IsUsed;
                    playerData.name = playerInfo.Name;
                    playerData.playerIdentifier = playerInfo.PlayerIdentifier;

                    list.Add(playerData);
                }

                var data = new MessData.PlayerListData();
                data.token = serverMess.ServerMessage?.Token ?? "";
                data.playerList = list;
                var messData = new MessData()
                {
                    baseUrl = serverMess.BaseUrl,
                    data = data,
                    password = serverMess.Password,
                    username = serverMess.Username
                };

                return messData;
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(" Cloud server bind TransferData error:", ex);
                return null;
            }
        }

        private ResultData<MessData.PlayerListData> StartBinding(CalranoConfigModel model, List<string> identifyList)
        {
            try
            {
                var playerInfo = new PlayerInfo();
                // With identifiers, both identifier fields get the first identifier and the
                // URL-encoded player name, joined by ##. For example, identifier abc and name Hall
                // 1 give abc##Hall+1.
                if (identifyList != null && identifyList.Count > 0)
                {
                    string playerIdentifier = $"{identifyList[0]}##{System.Web.HttpUtility.UrlEncode(model.ServerPlayerName)}";
                    playerInfo.PlayerIdentifier = playerIdentifier;
                    playerInfo.Identifier = playerIdentifier;
                }

                // The single player sent is always marked unused and is named after
                // ServerPlayerName.
                playerInfo.IsUsed = false;
                playerInfo.Name = model.ServerPlayerName;

                var serverMess = new ServerInfo();
                serverMess.BaseUrl = model.BaseUrl;
                serverMess.Username = model.UserName;
                serverMess.Password = model.Password;
                serverMess.ServerMessage = new ServerPlayerList();
                serverMess.ServerMessage.Token = model.DataModel.Token;
                serverMess.ServerMessage.PlayerList = new List<PlayerInfo>();
                serverMess.ServerMessage.PlayerList.Add(playerInfo);
                var messData = TransferData(serverMess);
                if (messData == null)
                {
                    return ResultData<MessData.PlayerListData>.Error(-1, "Cloud server bind TransferData error");
                }

                // The repository result is returned unchanged. Exceptions thrown while building
                // the request become error -1.
                return _serverConfigRepository?.BindServer(messData);
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(ex.Message, ex);
                return ResultData<MessData.PlayerListData>.Error(-1, "Cloud server bind error");
            }
        }

        private void LoadFromCache()
        {
            // The file is read at most once per instance: after a successful load or HTTP fetch,
            // the memory copy is kept.
            if (_cachedServerAddressList != null) return;
            try
            {
                if (!File.Exists(_cacheFilePath))
                {
                    NLogHelper.LogInfo("屏老板：缓存文件不存在: " + _cacheFilePath);
                    return;
                }

                // The content is read as text only to detect an empty file; it is then
                // deserialized in a separate read.
                string jsonStr = FileManager.StringFromFile(_cacheFilePath);
                if (string.IsNullOrEmpty(jsonStr))
                {
                    NLogHelper.LogInfo("屏老板：缓存文件内容为空: " + _cacheFilePath);
                    return;
                }

                var model = FileManager.ObjectFromFile<ServerAddressList>(_cacheFilePath);
                if (model != null)
                {
                    _cachedServerAddressList = model;
                    NLogHelper.LogInfo("屏老板：从缓存文件 BindServerNode.json 加载服务节点列表成功");
                }
                else
                {
                    NLogHelper.LogInfo("屏老板：反序列化结果为空: " + _cacheFilePath);
                }
            }
            catch (Exception ex)
            {
                // Any exception is logged and swallowed, leaving the cache null so callers fall
                // back to database entries only.
                NLogHelper.LogError("屏老板：读取服务节点缓存文件失败: " + _cacheFilePath, ex);
            }
        }

        /// <summary>
        /// 根据当前语言获取对应的云服务节点列表
        /// </summary>
        public List<ServerAddress> GetServerListForCurrentLanguage()
        {
            // Null means no host list has been loaded or fetched. Both list builders then add only
            // database entries.
            if (_cachedServerAddressList == null)
                return null;
            return GetServerListForCurrentLanguage(_cachedServerAddressList);
        }

        private List<ServerAddress> GetServerListForCurrentLanguage(ServerAddressList cloudServerList)
        {
            // ZH maps to the Chinese list with no fallback, so it can be null. JP, ES, FR and KR
            // fall back to the English list when their own list is null.
            var nodes = new Dictionary<string, List<ServerAddress>>
            {
                ["ZH"] = cloudServerList.CnAddressList,
                ["JP"] = cloudServerList.JPAddressList ?? cloudServerList.EnAddressList,
                ["ES"] = cloudServerList.ESAddressList ?? cloudServerList.EnAddressList,
                ["FR"] = cloudServerList.FRAddressList ?? cloudServerList.EnAddressList,
                ["KR"] = cloudServerList.KRAddressList ?? cloudServerList.EnAddressList,
            };
            // The key is matched against the string form of the current language. Any language
            // without an entry, for example DE, gets the English list.
            if (!nodes.TryGetValue(CommonAppConfig.AppCurrentLanguage.ToString(), out var serverAddress))
            {
                return cloudServerList.EnAddressList;
            }
            return serverAddress;
        }
        #endregion
    }
}
