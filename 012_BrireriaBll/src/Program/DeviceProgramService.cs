/*
 * Holds one selected device and the program repository built for it, and forwards program-list,
 * count, delete, media-cleanup and play-state requests to that repository. The class derives from
 * NormalSingleton, and callers use its shared Instance, so one SetDeviceModel call from anywhere
 * replaces the device for every user. One of the SetDeviceModel overloads must run before the
 * other calls. Until a repository exists, the list and play-state calls answer with error code -1,
 * the count call returns without a callback and the delete calls do nothing. Program-list results
 * have their thumbnail URLs completed before they reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Brireria.Bll.Model.Device;
using brireria.Core.Device;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;
using brireria.Core.Device.Model.Publish;
using Brireria.Base.Log;
using Brireria.Base.Utils.Models;
using Brireria.Core.Device.Program;
using Brireria.Core.Device.Program.Model;


namespace Brireria.Bll.Program
{
    public class DeviceProgramService : NormalSingleton<DeviceProgramService>
    {
        /// <summary>
        /// Repository created from the current device. It stays null until a SetDeviceModel call
        /// has run, and the public methods check it before use.
        /// </summary>
        private IDeviceProgramRepository _deviceProgram;
        /// <summary>
        /// Current device, also used by CheckThumbnailUrl to build image URLs and in log messages.
        /// </summary>
        private DeviceModel _deviceModel;
        /// <summary>
        /// Only a TreeDeviceItemModel changes the state; any other tree item leaves the previous
        /// device and repository in place.
        /// </summary>
        public void SetDeviceModel(TreeItemModel treeItemModel)
        {
            if (treeItemModel is TreeDeviceItemModel deviceItemModel)
            {
                NLogHelper.LogInfo("ProgramDownloadService 设置设备：" + deviceItemModel.Name);
                _deviceModel = deviceItemModel.DeviceModel;
                DeviceControlRepositories controlRepository = new DeviceControlRepositories(_deviceModel);
                _deviceProgram = controlRepository.DeviceProgramRepository;
            }
        }

        /// <summary>
        /// Unlike the tree overload, no type check is made: the given device is stored as it is and
        /// a new DeviceControlRepositories is built from it.
        /// </summary>
        public void SetDeviceModel(DeviceModel deviceModel)
        {
            NLogHelper.LogInfo("ProgramDownloadService 设置设备：" + deviceModel?.Sn);
            _deviceModel = deviceModel;
            DeviceControlRepositories controlRepository = new DeviceControlRepositories(_deviceModel);
            _deviceProgram = controlRepository.DeviceProgramRepository;
        }
   
        /// <summary>
        ///老项目参数:
        /// paramInfo[NetConstantProtocol. page] = "1";
        /// paramInfo[NetConstantProtocol. pageSize] = "30";
        /// paramInfo[NetConstantProtocol. sourceList] = "0, 1, 3, 4, 5, 6, 7";
        /// paramInfo[NetConstantProtocol. sortType] = "0"; // 排序方式：（0修改时间1创建时间）
        /// paramInfo[NetConstantProtocol.sortOrder] = "DESC"; // ASC升序// DESC降序
        /// </summary>
        public void GetDeviceProgramList(Action<ResultData<DevicePlayListData>> onResult,
            Dictionary<string, string> paramInfo)
        {
            if (_deviceProgram == null)
            {
                NLogHelper.LogInfo("ProgramDownloadService 获取设备节目列表信息");
                onResult.Invoke(ResultData<DevicePlayListData>.Error(-1, "deviceProgram is null"));
                return;
            }
            // On Code 0, each ProgramInfo in the page has its thumbnail URL rewritten in place
            // before onResult sees the result. A null Data or programInfos list is treated as
            // empty, and any other code is passed on untouched.
            _deviceProgram.GetDeviceProgramList((result =>
            {
                if (result.Code == 0)
                {
                    foreach (var program in result.Data?.programInfos ?? new List<ProgramInfo>())
                    {
                        CheckThumbnailUrl(program);
                    }
                }
                onResult.Invoke(result);
            }), paramInfo);
        }

        /// <summary>
        /// 处理缩略图 URL 完整性，若不是完整链接则通过 helper 拼接
        /// </summary>
        private void CheckThumbnailUrl(ProgramInfo program)
        {
            string url = program.thumbnailUrl ?? "";
            if (string.IsNullOrEmpty(url)) return;

            // 如果不是一个完整的链接(只检查是否是 https 开头即可)，则调用 helper 拼接
            if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                program.thumbnailUrl = _deviceModel?.GetImageUrl(url) ?? url;
            }
        }
        
        public void GetDeviceProgramCounts(Action<ResultData<ProgramCountInfo>> onResult,DeviceProgramCountRequest request)
        {
            // When no repository is set this returns without invoking onResult.
            if (_deviceProgram == null)
            {
                return;
            }
            _deviceProgram.GetDeviceProgramCounts(onResult.Invoke, request);
        }
        
        /// <summary>
        /// 传入节目id列表,删除列表里的节目
        /// </summary>
        public void Delete(SolutionListData solutionListData,Action<ResultData<object>> onSuccess)
        {
            _deviceProgram?.Delete(solutionListData,onSuccess);
        }
        /// <summary>
        /// 删除设备本机媒体资源
        /// </summary>
        public void DeleteAllMedia(Action<ResultData<object>> onSuccess)
        {
            _deviceProgram?.DeleteAllMedia(onSuccess);
        }
        
        
        /// <summary>
        /// 删除设备上本地的所有图片，和视频，但节目中保留的则不删除
        /// </summary>
        public void DeleteDeviceAllMediaNotContainPlay(Action<ResultData<object>> onSuccess)
        {
            _deviceProgram?.DeleteAllMediaNotContainPlay(onSuccess);
        }

        /// <summary>
        /// Returns a task rather than using a callback. With no repository it returns an already
        /// completed task holding error code -1, so awaiting callers always get a result object.
        /// </summary>
        public Task<ResultData<ProgramInfo>> GetPlayState()
        {
            if (_deviceProgram != null)
            {
                NLogHelper.LogDebug("节目协议：调用GetPlayState获取播放状态，设备SN: " + _deviceModel?.Sn, "GetPlayState");
                return _deviceProgram.GetPlayState();
            }
            else
            {
                NLogHelper.LogWarn("节目协议：GetPlayState失败，deviceProgram为null，设备SN: " + _deviceModel?.Sn, "GetPlayState");
                return Task.FromResult(ResultData<ProgramInfo>.Error(-1, "deviceProgram is null"));
            }
        }



        Dictionary<string, string> _deviceProgramListParamInfo = new Dictionary<string, string>
        {
            { "page", "1" },
            { "pageSize", "30" },
            { "sourceList", "0,1,3,4,5,6,7" },
            { "sortType", "0" },   // 排序方式：（0修改时间1创建时间）
            { "sortOrder", "DESC" } // ASC升序// DESC降序
        };
    }
}
