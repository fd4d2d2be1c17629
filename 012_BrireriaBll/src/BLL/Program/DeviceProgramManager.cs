/*
 * Serves device program lists from a per-process cache. Results are keyed by device serial number,
 * request name and the sorted request parameters, and one DeviceProgramService per serial number
 * does the actual fetching. GetDeviceProgramList answers from the cache when it can. Otherwise it
 * joins a request already in flight for the same key, or starts one, and hands the result to every
 * waiting callback. UpdateDeviceProgramList always refetches and only refreshes the cache. The two
 * clear methods drop cached results, and the first also drops the services.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using Brireria.Bll.Program;
using brireria.Core.Device.Model.Protocol;
using Brireria.Core.Device.Program.Model;
using brireria.Core.Device.Model.Device;
using Brireria.Base.Utils.Models;
using Brireria.Base.Log;

namespace BLL.Program
{
    /// <summary>
    /// 设备节目API管理器，包含具体的API调用方法
    /// </summary>
    public class DeviceProgramManager : NormalSingleton<DeviceProgramManager>
    {
        /// <summary>
        /// Callbacks waiting on an in-flight request, keyed like _cacheData. A key is present only
        /// between the start of a fetch and the delivery of its result, so its presence means a
        /// request for those parameters is already running.
        /// </summary>
        private readonly ConcurrentDictionary<string, List<Action<ResultData<DevicePlayListData>>>> _deviceRequestingCallbacks = new ConcurrentDictionary<string, List<Action<ResultData<DevicePlayListData>>>>();

        // 缓存请求数据实体（以sn+url为key）
        private Dictionary<string, object> _cacheData = new Dictionary<string, object>();

        //Providers字典 缓存Providers（以sn为key）
        private Dictionary<string, DeviceProgramService> _cacheService = new Dictionary<string, DeviceProgramService>();

        // 默认请求参数
        private Dictionary<string, string> defaultParamInfo = new Dictionary<string, string>
        {
            {"page","1"},
            {"pageSize","20"},
            {"sortType","0"},
            {"sortOrder","DESC"},
            {"sourceList","0,1,2,3,4,5,6,7"},
            { "programType","all"},
            {"isCompleteInfo","false"}, // 默认不获取详情
        };
        //查询详情与列表
        public Dictionary<string, string> GetCompleteParamInfoReq = new Dictionary<string, string>
        {
            {"page","1"},
            {"pageSize","20"},
            {"sortType","0"},
            {"sortOrder","DESC"},
            {"sourceList","0,1,2,3,4,5,6,7"},
            { "programType","all"},
            {"isCompleteInfo","true"},
        };

        /// <summary>
        /// 获取设备节目列表
        /// </summary>
        /// <param name="deviceModel">设备模型</param>
        /// <param name="paramInfo">请求参数，为空使用默认参数</param>
        /// <param name="onResult">结果回调</param>
        public void GetDeviceProgramList(Action<ResultData<DevicePlayListData>> onResult, DeviceModel deviceModel, Dictionary<string, string> paramInfo = null)
        {
            NLogHelper.LogInfo($"Sn=" + deviceModel.Sn + " GetDeviceProgramList");
            // A null paramInfo falls back to the shared default dictionary instance, which asks
            // for page 1 of 20 without complete info. That same instance is then passed on to the
            // service.
            if (paramInfo == null) paramInfo = defaultParamInfo;
            //获取key
            var dataKey = this.GetCacheKey(deviceModel.Sn, "GetDeviceProgramList", paramInfo);
            //如果_cacheService中不存在(deviceModel.Sn)的服务，则创建一个新的服务
            if (!_cacheService.TryGetValue(deviceModel.Sn, out var service))
            {
                // A service is created once per serial number and bound to the model passed on
                // that first call. Later calls for the same Sn reuse it, even with a different
                // DeviceModel instance, until ClearDeviceProgramListCache drops it.
                service = new DeviceProgramService();
                service.SetDeviceModel(deviceModel);
                _cacheService.TryAdd(deviceModel.Sn, service);
            }

            // 如果缓存中已存在该key
            if (_cacheData.ContainsKey(dataKey))
            {
                // Only successful results are ever stored, so a hit replays a success. A failed
                // fetch leaves no entry, and the next call fetches again.
                var cachedResult = _cacheData[dataKey] as ResultData<DevicePlayListData>;
                if (cachedResult != null)
                {
                    NLogHelper.LogInfo($"Sn={deviceModel.Sn} GetDeviceProgramList 缓存命中 {cachedResult.Data?.programInfos?.Count}");
                    onResult(cachedResult);
                    return;
                }
            }
            else
            {
                NLogHelper.LogInfo($"Sn=" + deviceModel.Sn + " GetDeviceProgramList 未缓存命中 获取新数据");
                //重复状态 请求中直接返回
                if (_deviceRequestingCallbacks.TryGetValue(dataKey, out var callbacks))
                {
                    bool added = false;
                    // The list is locked and checked to still be the registered one. The
                    // completion handler removes the list before invoking it, so a list just taken
                    // from the dictionary may already have been delivered and must not receive new
                    // callbacks.
                    lock (callbacks)
                    {
                        if (_deviceRequestingCallbacks.TryGetValue(dataKey, out var current) && current == callbacks)
                        {
                            callbacks.Add(onResult);
                            added = true;
                        }
                    }
                    if (!added)
                    {
                        // The in-flight request finished in between. Calling again now finds the
                        // cached result or, if that fetch failed, starts a new one.
                        GetDeviceProgramList(onResult, deviceModel, paramInfo);
                        return;
                    }
                    NLogHelper.LogInfo($"Sn={deviceModel.Sn} GetDeviceProgramList 复用已有请求，当前等待回调数: {callbacks.Count}");
                    return;
                }
                var callbackList = new List<Action<ResultData<DevicePlayListData>>> { onResult };
                // TryAdd settles the race between callers that missed both the cache and the
                // in-flight check. Only the winner starts the fetch, and a loser goes to the
                // recursive call below and joins the winner's list.
                if (_deviceRequestingCallbacks.TryAdd(dataKey, callbackList))
                {
                    service?.GetDeviceProgramList(result =>
                    {
                        // 处理结果
                        if (result.IsSuccess)
                        {
                            // The cache is written before the waiters are removed and called. A
                            // caller arriving after the removal therefore hits the cache instead
                            // of starting a duplicate request.
                            if (_cacheData.ContainsKey(dataKey))
                            {
                                _cacheData[dataKey] = result;
                            }
                            else
                            {
                                _cacheData.TryAdd(dataKey, result);
                            }
                        }

                        // 触发等待Sn的回调
                        if (_deviceRequestingCallbacks.TryRemove(dataKey, out var cbs))
                        {
                            // This takes the same lock as the join path, so a callback added just
                            // before removal is still delivered, and none can be added once the
                            // loop runs. Waiters receive failed results too, not only successes.
                            lock (cbs)
                            {
                                foreach (var cb in cbs)
                                {
                                    cb(result);
                                }
                            }
                        }
                    },paramInfo);
                }
                else
                {
                    GetDeviceProgramList(onResult, deviceModel, paramInfo);
                }
            }
        }

        //重新请求设备节目列表并更新缓存
        public async Task UpdateDeviceProgramList(DeviceModel deviceModel, Dictionary<string, string> paramInfo = null)
        {
            NLogHelper.LogInfo($"Sn=" + deviceModel.Sn + " UpdateDeviceProgramList更新缓存");
            if (paramInfo == null) paramInfo = defaultParamInfo;
            // Same key as GetDeviceProgramList, so a refresh overwrites exactly the entry that
            // method serves.
            var dataKey = this.GetCacheKey(deviceModel.Sn, "GetDeviceProgramList", paramInfo);

            // 如果不存在，则创建一个新的服务
            if (!_cacheService.TryGetValue(deviceModel.Sn, out var service))
            {
                service = new DeviceProgramService();
                service.SetDeviceModel(deviceModel);
                _cacheService.TryAdd(deviceModel.Sn, service);
            }
            // The service reports through a callback, and the TaskCompletionSource makes that
            // awaitable. This path skips both the cache lookup and the in-flight sharing, so it
            // always issues a new request. A failed result leaves the previous cache entry in
            // place.
            var tcs = new TaskCompletionSource<bool>();
            service?.GetDeviceProgramList(result =>
            {
                // 处理结果
                if (result.IsSuccess)
                {
                    if (_cacheData.ContainsKey(dataKey))
                    {
                        _cacheData[dataKey] = result;
                    }
                    else
                    {
                        _cacheData.TryAdd(dataKey, result);
                    }
                }
                // 完成
                tcs.TrySetResult(true);
            }, paramInfo);
            await tcs.Task; // 等待这次请求真正回来
        }

        /// <summary>
        /// 清除所有节目列表缓存
        /// </summary>
        public void ClearDeviceProgramListCache()
        {
            _cacheData?.Clear();
            // Dropping the services as well means the next request for a device creates a fresh
            // service bound to the DeviceModel passed then.
            _cacheService?.Clear();
        }

        /// <summary>
        /// 清除指定设备（Sn）的节目列表缓存
        /// 键格式与 GetCacheKey 一致：sn:url:排序后的参数
        /// </summary>
        /// <param name="sn">设备唯一标识（全局唯一）</param>
        public void ClearDeviceProgramListCacheBySn(string sn)
        {
            if (string.IsNullOrEmpty(sn))
            {
                return;
            }

            // This matches the prefix GetCacheKey builds for this request name. For Sn "A1", every
            // entry starting with "A1:GetDeviceProgramList:" is removed whatever its parameters,
            // while the device's service stays cached.
            var prefix = sn + ":GetDeviceProgramList:";

            // Keys are copied into a list first, because removing from a Dictionary while
            // enumerating its Keys throws.
            var keysToRemove = _cacheData.Keys
                .Where(k => k.StartsWith(prefix))
                .ToList();

            foreach (var key in keysToRemove)
            {
                _cacheData.Remove(key);
            }
        }

        /// <summary>
        /// Parameters are ordered by key, so dictionaries with equal contents but different
        /// insertion order give the same key. Example: Sn "A1" with {page=1, isCompleteInfo=false}
        /// gives "A1:GetDeviceProgramList:isCompleteInfo=false&amp;page=1".
        /// </summary>
        private string GetCacheKey(string sn, string url, Dictionary<string, string> param)
        {
            var sortedParams = string.Join("&", param
                .OrderBy(kvp => kvp.Key)
                .Select(kvp => $"{kvp.Key}={kvp.Value}"));
            return $"{sn}:{url}:{sortedParams}";
        }
    }
}
