/*
 * Exposes video-source settings for one selected device: resolutions, EDID and HDMI config, source
 * switching, video mode, policy, zoom and another mode switch. SetDeviceModel must run first with
 * a device tree node; it creates the IVideoSourceRepository that every other method forwards to.
 * Most calls pass the caller's callback straight through. The resolution and source-switch calls
 * instead wrap the repository result in a simpler ResultData before invoking the callback. Without
 * a repository, callback methods do nothing and GetVideoSouthModeAsync returns an error result.
 */
using brireria.Core.Device;
using brireria.Core.Device.Control.VideoSource;
using brireria.Core.Device.Control.VideoSource.Model;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;
using Brireria.Base.Log;
using Brireria.Bll.Model.Device;

namespace Brireria.Bll.Device.Control;

/// <summary>
///     视频源服务类
/// </summary>
public class VideoSourceService
{
    private static readonly VideoSourceService _instance = new();

    /// <summary>
    /// Null until a device node is set. Callback-based calls made while it is null never invoke
    /// their callback.
    /// </summary>
    private IVideoSourceRepository? _videoSourceRepository;

    private DeviceModel? _deviceModel;

    public static VideoSourceService Instance => _instance;

    private VideoSourceService()
    {
    }

    public void SetDeviceModel(TreeItemModel treeItemModel)
    {
        // Only device nodes are accepted. Any other tree item leaves the previous device and
        // repository in place.
        if (treeItemModel is TreeDeviceItemModel deviceModel)
        {
            NLogHelper.LogInfo($"设置设备的视频源参数：{deviceModel.Name}");
            _deviceModel = deviceModel.DeviceModel;
            // A fresh repository set is built per selection, replacing the earlier repository.
            var deviceControlRepositories = new DeviceControlRepositories(_deviceModel);
            _videoSourceRepository = deviceControlRepositories.VideoSourceRepository;
        }
    }

    public void GetSupportedResolution(Action<ResultData<List<string>>> onResult)
    {
        _videoSourceRepository?.GetSupportedResolution(result =>
        {
            // The wrapper keeps the repository's Code, OriginalMessage, OriginalData and Sn. Only
            // Data changes type.
            var resultData = new ResultData<List<string>>(result.Code, null, null, null, null)
            {
                OriginalMessage = result.OriginalMessage, OriginalData = result.OriginalData, Sn = result.Sn
            };
            // When the repository returns no data, Data stays as the constructor left it and the
            // callback still fires with the code.
            if (result.Data != null)
            {
                var resolutionList = new List<string>();
                // Flattens each resolution entry to its Resolution string, keeping the
                // repository's order.
                foreach (var resolution in result.Data.Resolutions) resolutionList.Add(resolution.Resolution);

                resultData.Data = resolutionList;
            }

            onResult?.Invoke(resultData);
        });
    }

    public void GetResolution(Action<ResultData<string>> onResult)
    {
        _videoSourceRepository?.GetResolution(result =>
        {
            var resultData = new ResultData<string>(result.Code, null, null, null, null)
            {
                OriginalMessage = result.OriginalMessage, OriginalData = result.OriginalData, Sn = result.Sn
            };
            // Only the resolution string is passed on from the repository's data object.
            if (result.Data != null) resultData.Data = result.Data.Resolution;

            onResult?.Invoke(resultData);
        });
    }

    public void GetEDIDConfig(Action<ResultData<EDIDConfig>> onResult)
    {
        _videoSourceRepository?.GetEDIDConfig(onResult);
    }

    public void GetHDMIConfig(Action<ResultData<VideoSourceConfigData>> onResult)
    {
        _videoSourceRepository?.GetHDMIConfig(onResult);
    }

    public void SetHDMIConfig(VideoSourceConfigData config, Action<ResultData<VideoSourceConfigData>> onResult)
    {
        _videoSourceRepository?.SetHDMIConfig(config, onResult);
    }

    public void SetResolution(ResulutionData resolutionData, Action<ResultData<ResulutionData>> onResult)
    {
        _videoSourceRepository?.SetResolution(resolutionData, onResult);
    }

    public void SetCustomResolution(CustomResolution resolutionData, Action<ResultData<CustomResolution>> onResult)
    {
        _videoSourceRepository?.SetCustomResolution(resolutionData, onResult);
    }

    public void SetRecCustomResolution(RecCustomResolution resolutionData, Action<ResultData<RecCustomResolution>> onResult)
    {
        _videoSourceRepository?.SetRecCustomResolution(resolutionData, onResult);
    }

    public void SetEDIDConfig(EDIDConfig model, Action<ResultData<EDIDConfig>> onResult)
    {
        _videoSourceRepository?.SetEDIDConfig(model, onResult);
    }

    public void GetALLVideoSourceInfo(Action<ResultData<AllVideoSourceInfo>> onResult)
    {
        _videoSourceRepository?.GetALLVideoSourceInfo(onResult);
    }

    public void SwitchSource(int currentSource, Action<ResultData<int>> onResult)
    {
        // The integer source index is wrapped in a CurrentSource request object.
        var source = new CurrentSource();
        source.Source = currentSource;
        _videoSourceRepository?.SwitchSource(source, result =>
        {
            // Data starts at 0 and is replaced only when the repository returns data. A 0
            // alongside a missing result therefore does not mean source 0 was selected.
            var resultData = new ResultData<int>(result.Code, 0, null, null, null)
            {
                OriginalMessage = result.OriginalMessage, OriginalData = result.OriginalData, Sn = result.Sn
            };
            if (result.Data != null) resultData.Data = result.Data.Source;

            onResult?.Invoke(resultData);
        });
    }

    public void GetVideoMode(Action<ResultData<VideoMode>> onResult)
    {
        _videoSourceRepository?.GetVideoMode(onResult);
    }

    public void SetVideoMode(VideoMode videoMode, Action<ResultData<VideoMode>> onResult)
    {
        _videoSourceRepository?.SetVideoMode(videoMode, onResult);
    }

    public void GetVideoPolicy(Action<ResultData<VideoConditions>> onResult)
    {
        _videoSourceRepository?.GetVideoPolicy(onResult);
    }

    public void SetVideoPolicy(VideoConditions conditions, Action<ResultData<VideoConditions>> onResult)
    {
        _videoSourceRepository?.SetVideoPolicy(conditions, onResult);
    }

    public void GetVideoZoom(Action<ResultData<int>> onResult)
    {
        _videoSourceRepository?.GetVideoZoom(onResult);
    }

    public void SetVideoZoom(int status, Action<ResultData<int>> onResult)
    {
        _videoSourceRepository?.SetVideoZoom(status, onResult);
    }

    public void SetVideoSouthMode(int switchType, Action<ResultData<int>> onResult)
    {
        _videoSourceRepository?.SetVideoSouthMode(switchType, onResult);
    }

    public Task<ResultData<int>> GetVideoSouthModeAsync()
    {
        // Unlike the callback methods, this always completes. With no repository, or a null task
        // from it, it returns a completed task holding ResultData<int>.Error(-2001).
        return _videoSourceRepository?.GetVideoSouthModeAsync()
               ?? Task.FromResult(ResultData<int>.Error(-2001));
    }
}
