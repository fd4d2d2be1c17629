/*
 * Exposes device tool operations: ADB debugging, the 485 serial port, the play-control service,
 * and listing, running, stopping and uninstalling software. Every call is forwarded to an
 * IToolsRepository that SetDeviceModel creates from a DeviceModel. Results arrive through the
 * caller's callback. Until SetDeviceModel has been called, each operation does nothing and its
 * callback never fires.
 */
using brireria.Core.Device;
using Brireria.Base.Log;
using brireria.Core.Device.Control.Tools;
using Brireria.Core.Device.Control.Tools.Model;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;

namespace Brireria.Bll.Device.Control;

/// <summary>
/// 工具服务类（单例模式）
/// </summary>
public class ToolsService
{
    /// <summary>
    /// 设备模型实例
    /// </summary>
    private DeviceModel? _deviceModel;
    /// <summary>
    /// Null until SetDeviceModel runs. Each forwarding method uses ?. on it, so calls made before
    /// that are silently dropped.
    /// </summary>
    private IToolsRepository? _repository;

    #region 单例定义
    /// <summary>
    /// 私有静态实例
    /// </summary>
    private static readonly ToolsService _instance = new ToolsService();
    
    /// <summary>
    /// 全局访问实例
    /// </summary>
    public static ToolsService Instance => _instance;

    /// <summary>
    /// 构造函数
    /// </summary>
    public ToolsService()
    {
    }
    #endregion

    /// <summary>
    /// 设置设备模型（单例下需显式调用，确保设备模型唯一）
    /// </summary>
    /// <param name="deviceModel">设备模型实例</param>
    public void SetDeviceModel(DeviceModel deviceModel)
    {
        // deviceModel must be non-null, because its AliasName is read before anything is stored.
        NLogHelper.LogInfo($"设置工具服务设备模型：{deviceModel.AliasName}");
        _deviceModel = deviceModel;
        // Each call builds a new repository set and replaces the previous tools repository. Later
        // calls then go to the newly set device.
        var deviceControlRepositories = new DeviceControlRepositories(_deviceModel);
        _repository = deviceControlRepositories.ToolsRepository;
    }

    /// <summary>
    /// 获取ADB调试信息
    /// </summary>
    /// <param name="onResult">获取结果回调（解析为ADBModel）</param>
    public void GetADBStateInfo(Action<ResultData<Core.Device.Control.Tools.Model.ADBModel>> onResult)
    {
        _repository?.GetADBStateInfo(onResult);
    }

    /// <summary>
    /// 设置Android调试
    /// </summary>
    /// <param name="reqData">设置Android调试参数</param>
    /// <param name="onResult">设置Android调试回调</param>
    public void SetADBStateInfo(Core.Device.Control.Tools.Model.ADBModel reqData, Action<ResultData<Core.Device.Control.Tools.Model.ADBModel>> onResult)
    {
        _repository?.SetADBStateInfo(reqData, onResult);
    }


    /// <summary>
    /// 获取485远控串口状态
    /// </summary>
    public void GetSerial485StateInfo(Action<ResultData<Core.Device.Control.Tools.Model.Serial485Model>> onResult)
    {
        _repository?.GetSerial485StateInfo(onResult);
    }
    
    /// <summary>
    ///  设置485远控串口信息
    /// </summary>
    public void SetSerial485StateInfo(Core.Device.Control.Tools.Model.Serial485Model reqData, Action<ResultData<Core.Device.Control.Tools.Model.Serial485Model>> onResult)
    {
        _repository?.SetSerial485StateInfo(reqData, onResult);
    }
    
    /// <summary>
    /// 获取播控服务状态
    /// </summary>
    public void GetPlayServiceStateInfo(Action<ResultData<PlayServiceListModel>> onResult)
    {
        // The service-list query on the repository backs this state request.
        _repository?.GetPlayServiceListInfo(onResult);
    }
    
    /// <summary>
    /// 启动播控服务
    /// </summary>
    public void StartPlayServiceStateInfo(PlayServiceSetModel reqData, Action<ResultData<PlayServiceSetModel>> onResult)
    {
        _repository?.StartPlayServiceInfo(reqData, onResult);
    }
    
    /// <summary>
    /// 停止播控服务
    /// </summary>
    public void StopPlayServiceStateInfo(PlayServiceSetModel reqData, Action<ResultData<PlayServiceSetModel>> onResult)
    {
        _repository?.StopPlayServiceInfo(reqData, onResult);
    }
    
    /// <summary>
    /// 获取已安装软件信息
    /// </summary>
    public void GetInstalledSoftwareInfo(Action<ResultData<InstalledAppInfoList>> onResult)
    {
        _repository?.GetInstalledSoftwareInfo(onResult);
    }
    
    /// <summary>
    /// 获取运行中软件信息
    /// </summary>
    public void GetRunningSoftwareInfo(Action<ResultData<InstalledAppInfoList>> onResult)
    {
        _repository?.GetRunningSoftwareInfo(onResult);
    }
    
    /// <summary>
    /// 运行软件 
    /// </summary>
    public void RunSoftware(RunSoftwareRequest reqData, Action<ResultData<object>> onResult)
    {
        // Run, stop and uninstall all take the same RunSoftwareRequest shape and report an untyped
        // ResultData<object>.
        _repository?.RunSoftware(reqData, onResult);
    }
    
    /// <summary>
    /// 关闭软件
    /// </summary>
    public void StopSoftware(RunSoftwareRequest reqData, Action<ResultData<object>> onResult)
    {
        _repository?.StopSoftware(reqData, onResult);
    }
    
    /// <summary>
    /// 卸载软件
    /// </summary>
    public void UninstallSoftware(RunSoftwareRequest reqData, Action<ResultData<object>> onResult)
    {
        _repository?.UninstallSoftware(reqData, onResult);
    }
}
